/*
 * Starts one CrmServer on a free loopback port, then builds the CrmIdentifier and the proxies that
 * reach it. xUnit creates a single instance for every class in the "crm" collection and disposes
 * it once they finish, which stops the server.
 */
using System;
using CrmStandIn;
using Renlerio.MPC.Common.Integration.MSCrm;
using Xunit;

namespace Renlerio.MSCrm.Core.Sdk.CrmPreview.Tests
{
    /// <summary>The stand-in CRM on a free loopback port, and a proxy joined to it as a caller joins it.</summary>
    public sealed class CrmFixture : IDisposable
    {
        public CrmFixture()
        {
            Server = new CrmServer(CrmServer.FreePort());
            Server.Start();
            // The identifier wants the base address, so the organization service path is cut from
            // the server's URL.
            Identifier = new CrmIdentifier(Server.OrganizationServiceUrl.Replace("/XRMServices/2011/Organization.svc", ""), MSCrmVersion.Preview)
            {
                OAuthHeader = "Bearer test-token"
            };
        }

        public CrmServer Server { get; }
        public CrmIdentifier Identifier { get; }

        public CrmServiceProxyImpl NewProxy() => new CrmServiceProxyImpl(Identifier, null, new ExplicitUserMode(Server.UserId));

        public void Dispose() => Server.Dispose();
    }

    [CollectionDefinition("crm")]
    public sealed class CrmCollection : ICollectionFixture<CrmFixture>
    {
    }
}
