/*
 * Gets access tokens through the ADAL username-password flow for the given client app id and
 * attaches them as Bearer headers. AuthInitialization must finish before OnExecuteAsync runs. It
 * discovers the authority and resource from the API root URI and creates the authentication
 * context that token requests go through. Tokens live in a private cache. An unauthorized response
 * clears that cache, so the next request has to obtain a fresh token.
 */
using Renlerio.Common.Threading;
using Renlerio.MPC.Common.Network.WebClients;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Renlerio.MSCrm.Core.Sdk.CrmPreview.WebApi
{
    public class FederatedUserAuthStrategy : IAuthenticationStrategy
    {
        private readonly UserPasswordCredential _credential;
        private readonly string _renlerioIntegrationAppId;
        /// <summary>
        /// Passed to the context created in AuthInitialization, so clearing it here affects that
        /// context's token reuse.
        /// </summary>
        private readonly TokenCache _tokenCache = new TokenCache();

        /// <summary>
        /// Both stay null until AuthInitialization has run, and OnExecuteAsync dereferences them.
        /// </summary>
        private AuthenticationParameters _authParams;
        private AuthenticationContext _authContext;

        public AsyncLazy<bool> AuthInitialization { get; }

        public FederatedUserAuthStrategy(NetworkCredential credential, WebApiClientOptions options, string renlerioIntegrationAppId)
        {
            if (credential == null)
                throw new ArgumentNullException(nameof(credential));

            // Null and empty app ids are both rejected, and the exception message is only the
            // parameter name.
            if (string.IsNullOrEmpty(renlerioIntegrationAppId))
                throw new ArgumentException(nameof(renlerioIntegrationAppId));

            _renlerioIntegrationAppId = renlerioIntegrationAppId;

            // Uses the plain-string password when it is non-null; otherwise it passes the
            // SecurePassword.
            _credential = credential.Password != null ?
                new UserPasswordCredential(credential.UserName, credential.Password) :
                new UserPasswordCredential(credential.UserName, credential.SecurePassword);

            // Deferred so that the discovery call happens on the first await, not in the
            // constructor; options is captured for that call.
            AuthInitialization = new AsyncLazy<bool>(async () =>
            {
                _authParams = await AuthenticationParameters.CreateFromResourceUrlAsync(options.RootApiUri);
                _authContext = new AuthenticationContext(_authParams.Authority, _tokenCache);
                return true;
            });
        }

        public HttpClientHandler GetHttpClientHandler() => null;

        public async Task OnExecuteAsync(ExecutionPlanBase plan)
        {
            // The shared token cache lets repeated calls reuse a token that is still valid.
            var authResult = await _authContext.AcquireTokenAsync(_authParams.Resource, _renlerioIntegrationAppId, _credential);

            plan.Headers.Add(("Authorization", $"Bearer {authResult.AccessToken}"));
        }

        public Task OnUnauthorizedAsync()
        {
            // Only the cache is cleared; any retry is left to the caller.
            _tokenCache.Clear();
            return Task.CompletedTask;
        }
    }
}
