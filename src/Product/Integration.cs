/*
 * Connects the product to one CRM organization. CrmIdentifier derives from a web URL the
 * organization service address, a Web API address chosen by version, and an auth mode judged by
 * host name. The proxy interfaces for the organization, metadata and discovery services all hang
 * off that identifier. A user identification mode tells a proxy whose identity it acts under.
 * CrmWhoAmI carries the resolved user, with roles and teams filled in afterwards only when
 * requested. Logging shortcuts and license counts complete the set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Renlerio.Common;
using Renlerio.Common.Utility;
using Renlerio.MPC.Common.Integration.Query;
using Renlerio.MSCrm.Core;
using Renlerio.MSCrm.Core.Types;

namespace Renlerio.MPC.Common.Integration.MSCrm
{
    /// <summary>
    /// The numbers follow major versions, and CrmWebApiUrl compares with &gt;=, so the declaration
    /// order must stay ascending.
    /// </summary>
    public enum MSCrmVersion
    {
        Crm2011 = 5,
        CrmXrm7Plus = 7,
        CRM2016 = 8,
        Preview = 9
    }

    public enum MSCrmAuthMode
    {
        Windows,
        OnPremise,
        Online
    }

    public interface ICrmIdentifier : ICloneable
    {
        MSCrmVersion CrmVersion { get; }
        string CrmWebUrl { get; }
        string CrmWebApiUrl { get; }
        string CrmServiceUrl { get; }
        MSCrmAuthMode CrmAuthMode { get; }
        string OAuthHeader { get; }
        NetworkCredential ProxyServerCredentials { get; }
        NetworkCredential CrmServiceCredentials { get; }
    }

    /// <summary>Points a proxy at one CRM organization, given by its web address.</summary>
    public sealed class CrmIdentifier : ICrmIdentifier
    {
        /// <summary>
        /// Matched case-insensitively against the end of the host only, never against the path or
        /// port.
        /// </summary>
        private const string OnlineDomain = ".dynamics.com";

        /// <summary>
        /// crmWebUrl must parse as an absolute URI, because GetCrmAuthMode builds a Uri from the
        /// URL as given; a relative or malformed string throws UriFormatException here.
        /// </summary>
        public CrmIdentifier(string crmWebUrl, MSCrmVersion crmVersion)
        {
            CrmWebUrl = crmWebUrl.TrimSlash();
            CrmVersion = crmVersion;
            CrmAuthMode = GetCrmAuthMode(crmWebUrl);
        }

        public MSCrmVersion CrmVersion { get; }
        public string CrmWebUrl { get; }
        public string CrmServiceUrl => CrmWebUrl + "/XRMServices/2011/Organization.svc";
        public string CrmWebApiUrl => CrmVersion >= MSCrmVersion.CRM2016 ? $"{CrmWebUrl}/api/data/{(CrmVersion == MSCrmVersion.CRM2016 ? "v8.0" : "v9.2")}/" : null;
        /// <summary>
        /// The constructor sets only Online or OnPremise, so Windows is reached only by assigning
        /// it here.
        /// </summary>
        public MSCrmAuthMode CrmAuthMode { get; set; }
        public string OAuthHeader { get; set; }
        public NetworkCredential ProxyServerCredentials { get; set; }
        public NetworkCredential CrmServiceCredentials { get; set; }

        /// <summary>
        /// MemberwiseClone is shallow: the clone shares the same NetworkCredential instances as the
        /// original.
        /// </summary>
        public object Clone() => MemberwiseClone();

        public static MSCrmAuthMode GetCrmAuthMode(string url)
            => new Uri(url).Host.EndsWith(OnlineDomain, StringComparison.OrdinalIgnoreCase) ? MSCrmAuthMode.Online : MSCrmAuthMode.OnPremise;

        /// <summary>The discovery service of the online region that hosts <paramref name="url"/>.</summary>
        public static string GetDefaultDiscoveryUrl(MSCrmVersion version, string url)
        {
            var host = new Uri(url).Host;
            var region = host.Substring(host.IndexOf('.') + 1);
            return $"https://disco.{region}/XRMServices/2011/Discovery.svc";
        }

        public static MSCrmVersion GetCrmVersionFromString(string version)
        {
            // Only the text before the first dot is parsed, with the invariant culture; a
            // non-numeric start throws FormatException. "8.2.0" gives CRM2016, "7.1" gives
            // CrmXrm7Plus, "9.1" or "10.0" give Preview, and "6.0" gives Crm2011.
            var major = int.Parse(version.Split('.')[0], CultureInfo.InvariantCulture);
            return major >= 9 ? MSCrmVersion.Preview
                : major == 8 ? MSCrmVersion.CRM2016
                : major == 7 ? MSCrmVersion.CrmXrm7Plus
                : MSCrmVersion.Crm2011;
        }
    }

    public interface ICrmProxyBase : IDisposable
    {
        MSCrmVersion CrmVersion { get; }
        ICrmIdentifier CrmIdentifier { get; }
        Uri ServiceUri { get; }
    }

    /// <summary>
    /// Per-call options passed through the proxy overloads that take a call context; LogOnError
    /// starts as true.
    /// </summary>
    public sealed class CrmServiceProxyCallContext
    {
        public LoggingLevel DiagnosticLoggingLevel { get; set; }
        public bool LogOnError { get; set; } = true;
    }

    public interface ICrmServiceProxy : ICrmProxyBase
    {
        Guid UserId { get; }
        ICrmServiceProxy WebApiProxy { get; }
        ICrmServiceProxyHelper Helper { get; }

        CrmEntity Retrieve(CrmEntityIdentifier entityIdentifier, string[] columns);
        CrmEntity Retrieve(CrmEntityIdentifier entityIdentifier, string[] columns, CrmServiceProxyCallContext callContext);
        CrmEntity Retrieve(CrmName entityName, Guid entityId, string[] columns);
        CrmEntity Retrieve(CrmName entityName, Guid entityId, string[] columns, CrmServiceProxyCallContext callContext);
        /// <summary>
        /// Returns whether the record was found, and hands it back through entity.
        /// </summary>
        bool Exists(CrmEntityIdentifier entityIdentifier, out CrmEntity entity);
        bool Exists(CrmName entityName, Guid entityId, out CrmEntity entity);

        Guid Save(CrmEntity entity);
        Guid Save(CrmEntity entity, CrmServiceProxyCallContext callContext);
        Task<Guid> SaveAsync(CrmEntity entity, CancellationToken cancellationToken = default(CancellationToken));
        Task<Guid> SaveAsync(CrmEntity entity, CrmServiceProxyCallContext callContext, CancellationToken cancellationToken = default(CancellationToken));
        Guid SaveNative(object entity);
        Guid SaveNative(object entity, CrmServiceProxyCallContext callContext);
        Task<Guid> SaveNativeAsync(object entity, CancellationToken cancellationToken = default(CancellationToken));
        Task<Guid> SaveNativeAsync(object entity, CrmServiceProxyCallContext callContext, CancellationToken cancellationToken = default(CancellationToken));

        void Delete(CrmEntityIdentifier entityIdentifier);
        void Delete(CrmEntityIdentifier entityIdentifier, CrmServiceProxyCallContext callContext);
        void Delete(CrmName entityName, Guid entityId);
        void Delete(CrmName entityName, Guid entityId, CrmServiceProxyCallContext callContext);
        Task DeleteAsync(CrmEntityIdentifier entityIdentifier, CancellationToken cancellationToken = default(CancellationToken));
        Task DeleteAsync(CrmEntityIdentifier entityIdentifier, CrmServiceProxyCallContext callContext, CancellationToken cancellationToken = default(CancellationToken));
        Task DeleteAsync(CrmName entityName, Guid entityId, CancellationToken cancellationToken = default(CancellationToken));
        Task DeleteAsync(CrmName entityName, Guid entityId, CrmServiceProxyCallContext callContext, CancellationToken cancellationToken = default(CancellationToken));

        CrmEntity[] Query(object query);
        string QueryFetch(string fetchXml);
        object QueryNative(object query);
        CrmEntityPage QueryPaged(object query);
        CrmEntityPage QueryPaged(SimpleQuery query);

        CrmResponse Execute(object request);
        CrmResponse Execute(object request, CrmServiceProxyCallContext callContext);
        object ExecuteNative(object request);
        object ExecuteNative(object request, CrmServiceProxyCallContext callContext);
        CrmResponse ExecuteMultiple(IEnumerable<object> requests, CrmExecuteMultipleSettings settings);
        CrmResponse ExecuteMultiple(IEnumerable<object> requests, CrmExecuteMultipleSettings settings, CrmServiceProxyCallContext callContext);
        CrmResponse ExecuteTransaction(IEnumerable<object> requests);
        CrmResponse ExecuteTransaction(IEnumerable<object> requests, CrmServiceProxyCallContext callContext);

        void RecalculatePrice(CrmEntity entity, CrmServiceProxyCallContext callContext);
        Task RecalculatePriceAsync(CrmEntity entity, CrmServiceProxyCallContext callContext, CancellationToken cancellationToken = default(CancellationToken));
    }

    public interface ICrmServiceProxyCallerImpersonator
    {
        void SetCallerId(Guid callerId);
        void RestoreCallerId();
    }

    public interface ICrmServiceProxyHelper
    {
        LicenseInfo GetLicense();
        CrmWhoAmI WhoAmI(CrmWhoAmIFlags flags = CrmWhoAmIFlags.None);
        CrmWhoAmI WhoAmI(string userName, CrmWhoAmIFlags flags = CrmWhoAmIFlags.None);
        CrmWhoAmI WhoAmI(Guid systemuserid, CrmWhoAmIFlags flags = CrmWhoAmIFlags.None);
        int RetrieveFirstAggregateValue(string fetchXml);
        object BuildNativeQueryExpressionFromSimpleQuery(SimpleQuery query);
    }

    /// <summary>
    /// Keeps the proxy supplied at construction so that derived helpers can run their lookups
    /// through it.
    /// </summary>
    public abstract class CrmServiceProxyHelperBase : ICrmServiceProxyHelper
    {
        protected CrmServiceProxyHelperBase(ICrmServiceProxy proxy)
        {
            Proxy = proxy;
        }

        protected ICrmServiceProxy Proxy { get; }

        public abstract LicenseInfo GetLicense();
        public abstract CrmWhoAmI WhoAmI(CrmWhoAmIFlags flags = CrmWhoAmIFlags.None);
        public abstract CrmWhoAmI WhoAmI(string userName, CrmWhoAmIFlags flags = CrmWhoAmIFlags.None);
        public abstract CrmWhoAmI WhoAmI(Guid systemuserid, CrmWhoAmIFlags flags = CrmWhoAmIFlags.None);
        public abstract int RetrieveFirstAggregateValue(string fetchXml);
        public abstract object BuildNativeQueryExpressionFromSimpleQuery(SimpleQuery query);
    }

    public interface ICrmMetadataServiceProxy : ICrmProxyBase
    {
        object Execute(object request);
        CrmEntityMetadata GetEntityMetadata(CrmName name, CrmMetadataItems metadataItems);
        IEnumerable<CrmEntityMetadata> GetEntityMetadata(IEnumerable<CrmName> names, CrmMetadataItems metadataItems);
        IEnumerable<CrmEntityMetadata> GetAllEntitiesMetadata();
        CrmOptionSetMetadata GetOptionSetMetadata(CrmName entityName, string attributeName);
        CrmRelationshipMetadataBase GetRelationshipMetadata(string relationshipName);
    }

    public interface ICrmDiscoveryServiceProxy : ICrmProxyBase
    {
        IEnumerable<CrmOrganizationDetail> GetOrganizations();
        CrmOrganizationDetail GetOrganization(string organizationName);
    }

    /// <summary>How a proxy finds the CRM user it acts for.</summary>
    public abstract class CrmUserIdentificationMode
    {
    }

    /// <summary>The user the connection signs in as (WhoAmI).</summary>
    public sealed class WhoAmIUserMode : CrmUserIdentificationMode
    {
    }

    /// <summary>The CRM user whose domain name is the current Windows account's.</summary>
    public sealed class LookupUserMode : CrmUserIdentificationMode
    {
    }

    /// <summary>
    /// Carries a fixed user id. The example passes Guid.Empty for the proxy used only to call
    /// WhoAmI, then the resolved id for the working proxy.
    /// </summary>
    public sealed class ExplicitUserMode : CrmUserIdentificationMode
    {
        public ExplicitUserMode(Guid userId)
        {
            UserId = userId;
        }

        public Guid UserId { get; }
    }

    public enum CrmAccessMode
    {
        ReadWrite = 0,
        Administrative = 1,
        Read = 2,
        SupportUser = 3,
        NonInteractive = 4,
        DelegatedAdmin = 5
    }

    /// <summary>
    /// RoleIdentifiers is the same bit as Roles, so combining the two adds nothing. DomainName |
    /// Teams, for example, is 5.
    /// </summary>
    [Flags]
    public enum CrmWhoAmIFlags
    {
        None = 0,
        DomainName = 1,
        Roles = 2,
        RoleIdentifiers = Roles,
        Teams = 4,
        UserSettings = 8
    }

    public sealed class CrmWhoAmI
    {
        /// <summary>
        /// Holds empty ids, null names and null Roles, so HasRoleInformation is false for it.
        /// </summary>
        public static readonly CrmWhoAmI Unspecified = new CrmWhoAmI(Guid.Empty, CrmAccessMode.ReadWrite, Guid.Empty, CrmEntityIdentifier.Null, false,
            CrmEntityIdentifier.Null, CrmEntityIdentifier.Null, null, null);

        public CrmWhoAmI(Guid userId, CrmAccessMode accessMode, Guid organizationId, CrmEntityIdentifier businessUnit, bool isDisabled,
            CrmEntityIdentifier site, CrmEntityIdentifier territory, string domainName, string fullName)
        {
            UserId = userId;
            AccessMode = accessMode;
            OrganizationId = organizationId;
            BusinessUnit = businessUnit;
            IsDisabled = isDisabled;
            Site = site;
            Territory = territory;
            DomainName = domainName;
            FullName = fullName;
        }

        public Guid UserId { get; }
        public CrmAccessMode AccessMode { get; }
        public Guid OrganizationId { get; }
        public CrmEntityIdentifier BusinessUnit { get; }
        public bool IsDisabled { get; }
        public CrmEntityIdentifier Site { get; }
        public CrmEntityIdentifier Territory { get; }
        public string DomainName { get; }
        public string FullName { get; }
        /// <summary>
        /// Roles and Teams stay null until SetRoles or SetTeams is called; HasRoleInformation
        /// reports which state holds.
        /// </summary>
        public IReadOnlyList<CrmRole> Roles { get; private set; }
        public IReadOnlyList<TypedSecurableId> Teams { get; private set; }
        public CrmUserSettings UserSettings { get; set; }
        public bool HasRoleInformation => Roles != null;

        /// <summary>
        /// Matches a role whose own id or ParentRootRoleId equals roleId. If Roles was never set,
        /// Any throws ArgumentNullException, so check HasRoleInformation first.
        /// </summary>
        public bool HasRole(Guid roleId) => Roles.Any(r => r.RoleId == roleId || r.ParentRootRoleId == roleId);

        /// <summary>
        /// ToList copies the sequence at call time, so later changes to the source are not seen; a
        /// null argument throws.
        /// </summary>
        public void SetRoles(IEnumerable<CrmRole> roles) => Roles = roles.ToList();

        public void SetTeams(IEnumerable<TypedSecurableId> teams) => Teams = teams.ToList();

        public sealed class CrmRole
        {
            public CrmRole(Guid roleId, Guid parentRootRoleId, string name)
            {
                RoleId = roleId;
                ParentRootRoleId = parentRootRoleId;
                Name = name;
            }

            public Guid RoleId { get; }
            public Guid ParentRootRoleId { get; }
            public string Name { get; }
        }

        public sealed class CrmUserSettings
        {
            public CrmUserSettings(CrmEntity settings, TimeZoneInfo timeZone, CultureInfo culture, CultureInfo uiCulture)
            {
                Settings = settings;
                TimeZone = timeZone;
                Culture = culture;
                UICulture = uiCulture;
            }

            public CrmEntity Settings { get; }
            public TimeZoneInfo TimeZone { get; }
            public CultureInfo Culture { get; }
            public CultureInfo UICulture { get; }
        }
    }

    public static class CrmLog
    {
        /// <summary>
        /// A non-null extendedInfo is appended after a CRLF; an empty string still adds the line
        /// break.
        /// </summary>
        public static void LogException(Exception ex, string message, string extendedInfo = null)
            => Log.WriteException(ex, extendedInfo == null ? message : message + "\r\n" + extendedInfo);

        /// <summary>
        /// Text goes out at warning level.
        /// </summary>
        public static void LogText(string message) => Log.WriteWarning(message);
    }
}

namespace Renlerio.Common
{
    public sealed class LicenseInfo
    {
        /// <summary>
        /// Unlimited grants and leaves available int.MaxValue with no users counted; Unlicensed is
        /// all zeros.
        /// </summary>
        public static readonly LicenseInfo Unlimited = new LicenseInfo(int.MaxValue, 0, int.MaxValue);
        public static readonly LicenseInfo Unlicensed = new LicenseInfo(0, 0, 0);

        public LicenseInfo(int grantedLicenseCount, int renlerioUserCount, int availableCount)
        {
            GrantedLicenseCount = grantedLicenseCount;
            RenlerioUserCount = renlerioUserCount;
            AvailableCount = availableCount;
        }

        public int GrantedLicenseCount { get; }
        public int RenlerioUserCount { get; }
        public int AvailableCount { get; }
    }

    public enum SecurableTypeId
    {
        User,
        Team
    }

    public sealed class TypedSecurableId
    {
        public TypedSecurableId(SecurableTypeId typeId, string id, string name)
        {
            TypeId = typeId;
            Id = id;
            Name = name;
        }

        public SecurableTypeId TypeId { get; }
        public string Id { get; }
        public string Name { get; }
    }
}
