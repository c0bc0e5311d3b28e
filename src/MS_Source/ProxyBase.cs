/*
 * Builds authenticated connections to a CRM server: a discovery service proxy, an organization
 * service proxy, or an OAuth web client. Both service proxies follow the same path. The endpoint's
 * management object reports which authentication type the server uses, getCredentials shapes the
 * supplied NetworkCredential for that type, and getProxy either passes client credentials straight
 * to the proxy constructor or first authenticates to obtain a security token. Proxy server
 * credentials, when present, are installed as the process-wide default web proxy before any
 * connection is made.
 */
using System;
using System.Net;
using System.Reflection;
using System.ServiceModel.Description;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Discovery;
using Microsoft.Xrm.Sdk.WebServiceClient;
using Renlerio.Common.Network;
using Renlerio.Common.Utility;
using Renlerio.MPC.Common.Integration.MSCrm;

namespace Renlerio.MSCrm.Core.Sdk.CrmPreview
{
  public abstract class ProxyBase
  {
    protected DiscoveryServiceProxy GetDiscoveryServiceProxy(
      Uri serviceUri,
      NetworkCredential serviceCredentials,
      NetworkCredential proxyCredentials)
    {
      if (proxyCredentials != null)
      {
        // WebRequest.DefaultWebProxy is static, so this setting also applies to every later web
        // request in the application domain, not only to this proxy.
        WebRequest.DefaultWebProxy = NetworkHelper.GetProxyServer(proxyCredentials);
      }
      var discUrl = default(string);
      var authoritySchemeType = CrmIdentifier.GetCrmAuthMode(serviceUri.AbsoluteUri);

      if (authoritySchemeType == MSCrmAuthMode.OnPremise)
      {
        var pathAddinToXrmService =
          (StringExt.EndsWith(serviceUri.AbsoluteUri, "/XRMServices"))
            ? "/2011/Discovery.svc"
            : (StringExt.EndsWith(serviceUri.AbsoluteUri, "/Discovery.svc"))
              ? string.Empty
              : "/XRMServices/2011/Discovery.svc";
        discUrl = serviceUri.AbsoluteUri.TrimSlash() + pathAddinToXrmService;
      }
      else
      {
        discUrl = CrmIdentifier.GetDefaultDiscoveryUrl(MSCrmVersion.CrmXrm7Plus, serviceUri.AbsoluteUri);
      }

      // The management object is read first because its AuthenticationType decides how
      // getCredentials fills the credentials and how getProxy builds the proxy.
      var discSvcMgt = ServiceConfigurationFactory.CreateManagement<IDiscoveryService>(new Uri(discUrl));
      var authenType = discSvcMgt.AuthenticationType;
      var authenCreds = this.getCredentials(authenType, serviceCredentials);

      return this.getProxy<IDiscoveryService, DiscoveryServiceProxy>(discSvcMgt, authenCreds);
    }

    protected OrganizationServiceProxy GetOrganizationServiceProxy(
      ICrmIdentifier crmIdentifier,
      NetworkCredential serviceCredentials)
    {
      if (crmIdentifier.ProxyServerCredentials != null)
      {
        WebRequest.DefaultWebProxy = NetworkHelper.GetProxyServer(crmIdentifier.ProxyServerCredentials);
      }

      var orgSvcMgt = ServiceConfigurationFactory.CreateManagement<IOrganizationService>(
        new Uri(crmIdentifier.CrmServiceUrl));
      var authenType = orgSvcMgt.AuthenticationType;
      // Credentials passed in explicitly take precedence; the identifier's stored credentials are
      // used only when none are given.
      var authenCreds = this.getCredentials(
        authenType,
        serviceCredentials ?? crmIdentifier.CrmServiceCredentials);

      return this.getProxy<IOrganizationService, OrganizationServiceProxy>(orgSvcMgt, authenCreds);
    }

    protected OrganizationWebProxyClient GetOrganizationWebProxy(ICrmIdentifier crmIdentifier)
    {
      // The web client targets the service URL with "/web" appended. It uses the bearer token with
      // every "Bearer " occurrence removed, and reports the version of the SDK assembly that
      // defines OrganizationWebProxyClient.
      var webProxy = new OrganizationWebProxyClient(new Uri($"{crmIdentifier.CrmServiceUrl}/web"), false);
      webProxy.HeaderToken = crmIdentifier.OAuthHeader.Replace("Bearer ", "");
      var assemblyVersion =
        Assembly.GetAssembly(
          typeof(OrganizationWebProxyClient)).GetName().Version;
      webProxy.SdkClientVersion = assemblyVersion.ToString();
      return webProxy;
    }

    /// <summary>
    /// None and ActiveDirectory endpoints get Windows credentials. LiveId gets username and
    /// password plus device credentials as supporting credentials. Every other type gets username
    /// and password only.
    /// </summary>
    private AuthenticationCredentials getCredentials(
      AuthenticationProviderType endpointType,
      NetworkCredential serviceCredentials)
    {
      var authCredentials = new AuthenticationCredentials();
      switch (endpointType)
      {
        case AuthenticationProviderType.None:
        case AuthenticationProviderType.ActiveDirectory:
          authCredentials.ClientCredentials.Windows.ClientCredential = serviceCredentials;
          break;
        case AuthenticationProviderType.LiveId:
          authCredentials.ClientCredentials.UserName.UserName = serviceCredentials.UserName;
          authCredentials.ClientCredentials.UserName.Password = serviceCredentials.Password;
          authCredentials.SupportingCredentials = new AuthenticationCredentials()
          {
            ClientCredentials = this.getDeviceCreds()
          };
          break;
        default:
          authCredentials.ClientCredentials.UserName.UserName = serviceCredentials.UserName;
          authCredentials.ClientCredentials.UserName.Password = serviceCredentials.Password;
          break;
      }
      return authCredentials;
    }

    /// <summary>
    /// Creates TProxy through reflection, picking the constructor by authentication type. If that
    /// constructor is missing, the error is logged and null is returned, so callers receive null
    /// instead of an exception.
    /// </summary>
    private TProxy getProxy<TService, TProxy>(
      IServiceManagement<TService> serviceManagement,
      AuthenticationCredentials authCredentials)
      where TService : class
      where TProxy : ServiceProxy<TService>
    {
      Log.WriteDiagIf(
        1,
        () =>
          $"CRM proxy creation.\r\nService type:        {typeof(TService).FullName}\r\nAuthentication type: {serviceManagement.AuthenticationType}");

      TProxy serviceProxy;

      switch (serviceManagement.AuthenticationType)
      {
        case AuthenticationProviderType.None:
        case AuthenticationProviderType.ActiveDirectory:
          serviceProxy = typeof(TProxy).GetConstructor(new Type[] { typeof(IServiceManagement<TService>), typeof(ClientCredentials) })
                        ?.Invoke(new object[] { serviceManagement, authCredentials.ClientCredentials }) as TProxy;
          break;
        default:
          // Non-Windows endpoints are authenticated here first, and the resulting security token
          // is handed to the proxy in place of raw credentials.
          var authResponse = serviceManagement.Authenticate(authCredentials);
          var securityTokenResponse = authResponse.SecurityTokenResponse;

          serviceProxy = typeof(TProxy).GetConstructor(
            new Type[] { typeof(IServiceManagement<TService>), typeof(SecurityTokenResponse) })
                        ?.Invoke(new object[] { serviceManagement, securityTokenResponse }) as TProxy;
          break;
      }

      if (serviceProxy == null)
      {
        Log.WriteError($"Unable to resolve .ctor; {serviceManagement.AuthenticationType}");
      }

      return serviceProxy;
    }

    /// <summary>
    /// The device registration's Id and Password serve as the username and password of the device
    /// credential that LiveId sign-in requires.
    /// </summary>
    private ClientCredentials getDeviceCreds()
    {
      var deviceInfo = MS_Source.DeviceRegistration.GetRegistrationInformation();

      var deviceCredential = new ClientCredentials();
      deviceCredential.UserName.UserName = deviceInfo.Id;
      deviceCredential.UserName.Password = deviceInfo.Password;

      return deviceCredential;
    }
  }
}
