/*
 * Authenticates through the HTTP handler instead of headers. The handler it builds carries the
 * given network credential and pre-authenticates, the per-request and unauthorized hooks do
 * nothing, and initialization completes with true.
 */
using Renlerio.Common.Threading;
using Renlerio.MPC.Common.Network.WebClients;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Renlerio.MSCrm.Core.Sdk.CrmPreview.WebApi
{
    public sealed class WindowsAuthStrategy : IAuthenticationStrategy
    {
        private readonly NetworkCredential _credential;

        public AsyncLazy<bool> AuthInitialization => new AsyncLazy<bool>(() => { return true; });

        public WindowsAuthStrategy(NetworkCredential credential)
        {
            _credential = credential ?? throw new ArgumentNullException(nameof(credential));
        }

        public Task OnExecuteAsync(ExecutionPlanBase plan) => Task.CompletedTask;

        public Task OnUnauthorizedAsync() => Task.CompletedTask;

        public HttpClientHandler GetHttpClientHandler()
        {
            // A new handler is built on each call. With PreAuthenticate, later requests to the
            // same URI send credentials without first waiting for a 401.
            return new HttpClientHandler
            {
                PreAuthenticate = true,
                Credentials = _credential
            };
        }
    }
}
