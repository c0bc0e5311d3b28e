/*
 * Plain data holders for Dynamics CRM metadata and organization details, in the product's own
 * shapes. Entity metadata holds attribute and relationship arrays, and the relationship classes
 * share one base for id, schema name and customization flags. CrmMetadataItems converts implicitly
 * to and from the SDK's EntityFilters, so either can be passed where the other is expected.
 * CrmOrganizationDetail is immutable and filled through its constructor. Every other class is a
 * mutable set of properties with no checks.
 */
using System;
using Microsoft.Xrm.Sdk.Metadata;
using Renlerio.MPC.Common.Integration.MSCrm;

namespace Renlerio.MSCrm.Core.Types
{
    /// <summary>Which parts of an entity's metadata to retrieve; the SDK's entity filters.</summary>
    public struct CrmMetadataItems
    {
        /// <summary>
        /// This is the only state. A default value of this struct converts to (EntityFilters)0, not
        /// to any filter set that the constructor was given.
        /// </summary>
        private readonly EntityFilters _filters;

        public CrmMetadataItems(EntityFilters filters)
        {
            _filters = filters;
        }

        /// <summary>
        /// Both conversions are implicit. EntityFilters.Attributes | EntityFilters.Relationships
        /// therefore passes into a CrmMetadataItems parameter and comes back out unchanged.
        /// </summary>
        public static implicit operator EntityFilters(CrmMetadataItems items) => items._filters;

        public static implicit operator CrmMetadataItems(EntityFilters filters) => new CrmMetadataItems(filters);
    }

    public sealed class CrmEntityMetadata
    {
        /// <summary>
        /// This is a CrmName rather than the plain strings used for the display names below.
        /// </summary>
        public CrmName LogicalName { get; set; }
        public int ObjectTypeCode { get; set; }
        public string EntityName { get; set; }
        public string PluralEntityName { get; set; }
        public Guid MetadataId { get; set; }
        /// <summary>
        /// The arrays may be null; nothing in this class fills them or checks them.
        /// </summary>
        public CrmAttributeMetadata[] Attributes { get; set; }
        public CrmManyToManyRelationshipMetadata[] ManyToManyRelationships { get; set; }
        /// <summary>
        /// This is typed as one-to-many metadata, as in the SDK, where a many-to-one relationship
        /// is the same relationship seen from the referencing entity.
        /// </summary>
        public CrmOneToManyRelationshipMetadata[] ManyToOneRelationships { get; set; }
        public CrmOneToManyRelationshipMetadata[] OneToManyRelationships { get; set; }
    }

    public class CrmAttributeMetadata
    {
        public string LogicalName { get; set; }
        /// <summary>
        /// This is nullable. DataTypeName and AttributeTypeName are separate text fields, and this
        /// class does not keep them in step with it.
        /// </summary>
        public AttributeTypeCode? DataType { get; set; }
        public string DataTypeName { get; set; }
        public string AttributeTypeName { get; set; }
        public bool IsCustomField { get; set; }
        public string Description { get; set; }
        public string DisplayName { get; set; }
        public bool IsValidForCreate { get; set; }
        public bool IsValidForRead { get; set; }
        public bool IsValidForUpdate { get; set; }
        public string AttributeOf { get; set; }
        public string CalculationOf { get; set; }
        public string AggregateOf { get; set; }
        /// <summary>
        /// This is null where no length is set; nothing here checks it against the data type.
        /// </summary>
        public int? MaxLength { get; set; }
        public Guid MetadataId { get; set; }
    }

    public sealed class CrmLookupAttributeMetadata : CrmAttributeMetadata
    {
        /// <summary>
        /// These are plain strings, unlike the CrmName used for entity names elsewhere.
        /// </summary>
        public string[] Targets { get; set; }
    }

    public sealed class CrmOption
    {
        public string Label { get; set; }
        public int Value { get; set; }
        /// <summary>
        /// This is nullable, so an option without a state leaves it null.
        /// </summary>
        public int? State { get; set; }
    }

    public sealed class CrmOptionSetMetadata
    {
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public bool IsCustomizable { get; set; }
        public bool IsGlobal { get; set; }
        public Guid MetadataId { get; set; }
        public string Name { get; set; }
        public CrmOption[] Options { get; set; }
    }

    /// <summary>
    /// This is abstract, so only a derived class, such as the two below, can be created.
    /// </summary>
    public abstract class CrmRelationshipMetadataBase
    {
        public Guid MetadataId { get; set; }
        public bool IsCustomizable { get; set; }
        public bool IsCustomRelationship { get; set; }
        public bool IsManaged { get; set; }
        public string SchemaName { get; set; }
    }

    public sealed class CrmManyToManyRelationshipMetadata : CrmRelationshipMetadataBase
    {
        public CrmName Entity1LogicalName { get; set; }
        public string Entity1IntersectAttribute { get; set; }
        public CrmName Entity2LogicalName { get; set; }
        public string Entity2IntersectAttribute { get; set; }
        public CrmName IntersectEntityName { get; set; }
    }

    /// <summary>
    /// It holds one CascadeType per action; the SDK enum defines what each value means.
    /// </summary>
    public sealed class CrmCascadeConfiguration
    {
        public CascadeType Assign { get; set; }
        public CascadeType Delete { get; set; }
        public CascadeType Merge { get; set; }
        public CascadeType Reparent { get; set; }
        public CascadeType Share { get; set; }
        public CascadeType Unshare { get; set; }
    }

    /// <summary>
    /// It serves both the OneToMany and the ManyToOne arrays of CrmEntityMetadata. Referenced is
    /// the "one" side; Referencing is the side that holds ReferencingAttribute.
    /// </summary>
    public sealed class CrmOneToManyRelationshipMetadata : CrmRelationshipMetadataBase
    {
        public CrmName ReferencedEntity { get; set; }
        public string ReferencedAttribute { get; set; }
        public CrmName ReferencingEntity { get; set; }
        public string ReferencingAttribute { get; set; }
        public CrmCascadeConfiguration CascadeConfiguration { get; set; }
    }

    /// <summary>
    /// It is immutable: every property is get-only and is set once by the constructor.
    /// </summary>
    public sealed class CrmOrganizationDetail
    {
        /// <summary>
        /// The ten arguments include several adjacent strings, so the compiler will not catch two
        /// URLs or two names passed in swapped order.
        /// </summary>
        public CrmOrganizationDetail(MSCrmVersion version, string organizationDataServiceUrl, string webApplicationUrl, string crmWebUrl,
            string discoveryServiceUrl, Guid organizationId, string urlName, string friendlyName, string uniqueName, string organizationVersion)
        {
            Version = version;
            OrganizationDataServiceUrl = organizationDataServiceUrl;
            WebApplicationUrl = webApplicationUrl;
            CrmWebUrl = crmWebUrl;
            DiscoveryServiceUrl = discoveryServiceUrl;
            OrganizationId = organizationId;
            UrlName = urlName;
            FriendlyName = friendlyName;
            UniqueName = uniqueName;
            OrganizationVersion = organizationVersion;
        }

        public MSCrmVersion Version { get; }
        public string OrganizationDataServiceUrl { get; }
        public string WebApplicationUrl { get; }
        public string CrmWebUrl { get; }
        public string DiscoveryServiceUrl { get; }
        public Guid OrganizationId { get; }
        public string UrlName { get; }
        public string FriendlyName { get; }
        public string UniqueName { get; }
        /// <summary>
        /// OrganizationVersion is raw text kept apart from the typed Version, and the class does
        /// not check that the two agree.
        /// </summary>
        public string OrganizationVersion { get; }
    }
}
