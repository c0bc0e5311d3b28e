/*
 * Lists the organizations of a preview CRM deployment through an SDK discovery service proxy and
 * converts each one into a CrmOrganizationDetail. The constructor creates the proxy once, and
 * every call shares it until Dispose. GetOrganizations and GetOrganization both read the lazy
 * iterator getOrganizationsImpl, which sends one RetrieveOrganizationsRequest each time it is
 * enumerated and throws if it meets an organization whose version is not Preview.
 */
namespace Renlerio.MSCrm.Core.Sdk.CrmPreview
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using Renlerio.Common.Utility;
    using Renlerio.MPC.Common.Integration.MSCrm;
    using Renlerio.MSCrm.Core.Types;
    using Microsoft.Xrm.Sdk.Client;
    using Microsoft.Xrm.Sdk.Discovery;

    public sealed class CrmDiscoveryServiceProxyImpl : ProxyBase, ICrmDiscoveryServiceProxy
    {
        private readonly DiscoveryServiceProxy _svc;

        public CrmDiscoveryServiceProxyImpl(Uri uri, NetworkCredential credentials, NetworkCredential proxyCredentials)
        {
            _svc = this.GetDiscoveryServiceProxy(uri, credentials, proxyCredentials);
        }

        public void Dispose()
        {
            _svc?.Dispose();
        }

        public MSCrmVersion CrmVersion
        {
            get { return MSCrmVersion.Preview; }
        }

        ICrmIdentifier ICrmProxyBase.CrmIdentifier
        {
            // No identifier is held for a discovery proxy, so this always returns null.
            get { return null; }
        }

        Uri ICrmProxyBase.ServiceUri
        {
            get { return _svc.ServiceConfiguration.CurrentServiceEndpoint.Address.Uri; }
        }

        IEnumerable<CrmOrganizationDetail> ICrmDiscoveryServiceProxy.GetOrganizations()
        {
            return getOrganizationsImpl();
        }

        CrmOrganizationDetail ICrmDiscoveryServiceProxy.GetOrganization(string organizationName)
        {
            // Enumeration stops at the first detail whose UrlName matches, so details after it are
            // not converted or version-checked. The result is null when none match.
            return getOrganizationsImpl().FirstOrDefault(org => org.UrlName.AreEqual(organizationName));
        }

        /// <summary>
        /// This is an iterator, so the request runs only when enumeration starts, and it runs again
        /// on every new enumeration.
        /// </summary>
        private IEnumerable<CrmOrganizationDetail> getOrganizationsImpl()
        {
            var request = new RetrieveOrganizationsRequest();
            var response = (RetrieveOrganizationsResponse)_svc.Execute(request);

            foreach (var detail in response.Details)
            {
                var version = CrmIdentifier.GetCrmVersionFromString(detail.OrganizationVersion);
                if (version != MSCrmVersion.Preview)
                {
                    // The exception is thrown in the middle of enumeration, after any earlier
                    // organizations have already been yielded.
                    throw new Exception("Renlerio is configured for Crm Preview, but a non preview version of CRM was detected.");
                }

                // First throws InvalidOperationException when an endpoint type is missing. The
                // WebApplication endpoint fills two consecutive arguments, and the discovery
                // service's own URI is passed along with the organization.
                yield return new CrmOrganizationDetail(
                    version,
                    detail.Endpoints.First(ep => ep.Key == EndpointType.OrganizationDataService).Value,
                    detail.Endpoints.First(ep => ep.Key == EndpointType.WebApplication).Value,
                    detail.Endpoints.First(ep => ep.Key == EndpointType.WebApplication).Value,
                    ((ICrmProxyBase)this).ServiceUri.AbsoluteUri,
                    detail.OrganizationId,
                    detail.UrlName,
                    detail.FriendlyName,
                    detail.UniqueName,
                    detail.OrganizationVersion);
            }
        }
    }
}
