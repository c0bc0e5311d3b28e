/*
 * Authenticates requests with a token supplied by the caller. Each executed plan gets an
 * Authorization header holding the stored string, and UpdateBearerToken can replace that string
 * later. Initialization has nothing to fetch and completes with true, and no HTTP handler is
 * supplied.
 */
using Renlerio.Common.Threading;
using Renlerio.MPC.Common.Network.WebClients;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Net.Http;
using System.Threading.Tasks;

namespace Renlerio.MSCrm.Core.Sdk.CrmPreview.WebApi
{
    public sealed class BearerTokenAuthStrategy : IAuthenticationStrategy
    {
        private string _bearerToken;

        /// <summary>
        /// Each read builds a new lazy that just yields true.
        /// </summary>
        public AsyncLazy<bool> AuthInitialization => new AsyncLazy<bool>(() => { return true; });

        public BearerTokenAuthStrategy(string bearerToken)
        {
            _bearerToken = bearerToken ?? throw new ArgumentNullException(nameof(bearerToken));
        }

        public Task OnExecuteAsync(ExecutionPlanBase plan)
        {
            // The string is added unchanged and no scheme prefix is put in front of it, so the
            // stored value must already hold the full header value.
            plan.Headers.Add(("Authorization", _bearerToken));
            return Task.CompletedTask;
        }

        public void UpdateBearerToken(string bearerToken)
        {
            // Later plans pick up the new token because OnExecuteAsync reads the field on every
            // call.
            _bearerToken = bearerToken ?? throw new ArgumentNullException(nameof(bearerToken));
        }

        public Task OnUnauthorizedAsync()
        {
            // unable to obtain new token without a user-based login
            return Task.CompletedTask;
        }

        public HttpClientHandler GetHttpClientHandler() => null;
    }
}
