/*
 * Translates SDK organization-service metadata into the program's own Crm* metadata types. The
 * class keeps a Clone of the caller's identifier and one OrganizationServiceProxy for its
 * lifetime. Each public method sends one SDK request through that proxy, casts the response and
 * maps it with private static helpers: getAttribute for attributes, getOptionSet for picklist,
 * state and status option sets, getOneToManyRelationship and getManyToManyRelationship for
 * relationships, and getLabelValue for every display text. Execute is the exception: it passes any
 * OrganizationRequest through unchanged, logging failures before rethrowing them.
 */
namespace Renlerio.MSCrm.Core.Sdk.CrmPreview
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using Renlerio.MPC.Common.Integration.MSCrm;
    using Renlerio.MSCrm.Core.Types;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Client;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Metadata;
    using MXRM = Microsoft.Xrm.Sdk.Metadata;

    public sealed class CrmMetadataServiceProxyImpl : ProxyBase, ICrmMetadataServiceProxy
    {
        private readonly ICrmIdentifier _crmId;
        private readonly OrganizationServiceProxy _svc;

        public CrmMetadataServiceProxyImpl(ICrmIdentifier crmIdentifier, NetworkCredential credentials)
        {
            // The stored identifier is a Clone, but the proxy on the next line is built from the
            // caller's original.
            _crmId = (ICrmIdentifier)crmIdentifier.Clone();
            _svc = this.GetOrganizationServiceProxy(crmIdentifier, credentials);
        }

        public void Dispose()
        {
            _svc?.Dispose();
        }

        MSCrmVersion ICrmProxyBase.CrmVersion
        {
            get { return _crmId.CrmVersion; }
        }

        ICrmIdentifier ICrmProxyBase.CrmIdentifier
        {
            // Returns a fresh Clone on every read, so callers never receive the instance held in
            // _crmId.
            get { return (ICrmIdentifier)_crmId.Clone(); }
        }

        Uri ICrmProxyBase.ServiceUri
        {
            get { return _svc.ServiceConfiguration.CurrentServiceEndpoint.Address.Uri; }
        }

        object ICrmMetadataServiceProxy.Execute(object request)
        {
            // Any request that is not an OrganizationRequest, including null, fails with
            // ArgumentException before the service is called.
            var req = request as OrganizationRequest;
            if (req == null)
            {
                throw new ArgumentException(
                    "Invalid request for metadata service. OrganizationRequest expected.");
            }

            OrganizationResponse result = null;
            try
            {
                result = _svc.Execute(req);
            }
            catch (Exception ex)
            {
                // The request's type name is logged with the exception, and the bare throw
                // rethrows it with its original stack trace.
                CrmLog.LogException(ex, "Unable to execute the metadata service request in MSCRM", request.GetType().FullName);
                throw;
            }

            return result;
        }

        CrmEntityMetadata ICrmMetadataServiceProxy.GetEntityMetadata(CrmName name, CrmMetadataItems metadataItems)
        {
            // RetrieveAsIfPublished true makes the service include unpublished customizations in
            // the result.
            var request = new RetrieveEntityRequest
            {
                LogicalName = (string)name,
                RetrieveAsIfPublished = true,
                EntityFilters = metadataItems
            };

            // The cast throws InvalidCastException if the service returns a different response
            // type.
            var schemaEntity = ((RetrieveEntityResponse)_svc.Execute(request)).EntityMetadata;

            // Absent SDK values get fixed defaults: ObjectTypeCode becomes 0, MetadataId becomes
            // Guid.Empty, and null collections become empty arrays. Many-to-one relationships come
            // back as OneToManyRelationshipMetadata, so they share the one-to-many mapper.
            var entityMetadata = new CrmEntityMetadata
            {
                LogicalName = new CrmName(schemaEntity.LogicalName),
                ObjectTypeCode = schemaEntity.ObjectTypeCode ?? 0,
                EntityName = getLabelValue(schemaEntity.DisplayName),
                PluralEntityName = getLabelValue(schemaEntity.DisplayCollectionName),
                MetadataId = schemaEntity.MetadataId ?? Guid.Empty,
                Attributes = schemaEntity.Attributes != null
                    ? schemaEntity.Attributes.Select(getAttribute).ToArray()
                    : new CrmAttributeMetadata[] { },
                ManyToManyRelationships = schemaEntity.ManyToManyRelationships != null
                    ? schemaEntity.ManyToManyRelationships.Select(getManyToManyRelationship).ToArray()
                    : new CrmManyToManyRelationshipMetadata[] { },
                ManyToOneRelationships = schemaEntity.ManyToOneRelationships != null
                    ? schemaEntity.ManyToOneRelationships.Select(getOneToManyRelationship).ToArray()
                    : new CrmOneToManyRelationshipMetadata[] { },
                OneToManyRelationships = schemaEntity.OneToManyRelationships != null
                    ? schemaEntity.OneToManyRelationships.Select(getOneToManyRelationship).ToArray()
                    : new CrmOneToManyRelationshipMetadata[] { }
            };
            return entityMetadata;
        }

        IEnumerable<CrmEntityMetadata> ICrmMetadataServiceProxy.GetEntityMetadata(IEnumerable<CrmName> names, CrmMetadataItems metadataItems)
        {
            // The sequence is lazy, and each enumeration sends one RetrieveEntityRequest per name.
            // A name listed twice is fetched twice.
            return names.Select(name => ((ICrmMetadataServiceProxy)this).GetEntityMetadata(name, metadataItems));
        }

        IEnumerable<CrmEntityMetadata> ICrmMetadataServiceProxy.GetAllEntitiesMetadata()
        {
            // With EntityFilters.Entity the service returns entity-level properties only, so the
            // attribute and relationship arrays normally come out empty.
            var request = new RetrieveAllEntitiesRequest
            {
                RetrieveAsIfPublished = true,
                EntityFilters = MXRM.EntityFilters.Entity
            };

            var entities = ((RetrieveAllEntitiesResponse)_svc.Execute(request)).EntityMetadata;
            // The request has already run above, but the Select is deferred, so the mapping is
            // redone on every enumeration.
            return entities.Select(e => new CrmEntityMetadata
            {
                LogicalName = new CrmName(e.LogicalName),
                ObjectTypeCode = e.ObjectTypeCode ?? 0,
                EntityName = getLabelValue(e.DisplayName),
                PluralEntityName = getLabelValue(e.DisplayCollectionName),
                MetadataId = e.MetadataId ?? Guid.Empty,
                Attributes = e.Attributes != null
                    ? e.Attributes.Select(getAttribute).ToArray()
                    : new CrmAttributeMetadata[] { },
                ManyToManyRelationships = e.ManyToManyRelationships != null
                    ? e.ManyToManyRelationships.Select(getManyToManyRelationship).ToArray()
                    : new CrmManyToManyRelationshipMetadata[] { },
                ManyToOneRelationships = e.ManyToOneRelationships != null
                    ? e.ManyToOneRelationships.Select(getOneToManyRelationship).ToArray()
                    : new CrmOneToManyRelationshipMetadata[] { },
                OneToManyRelationships = e.OneToManyRelationships != null
                    ? e.OneToManyRelationships.Select(getOneToManyRelationship).ToArray()
                    : new CrmOneToManyRelationshipMetadata[] { }
            });
        }

        CrmOptionSetMetadata ICrmMetadataServiceProxy.GetOptionSetMetadata(CrmName entityName, string attributeName)
        {
            var retrieveAttrRequest = new RetrieveAttributeRequest { EntityLogicalName = (string)entityName, LogicalName = attributeName };
            var attrResponse = (RetrieveAttributeResponse)_svc.Execute(retrieveAttrRequest);

            // Picklist, state and status attributes all derive from EnumAttributeMetadata. Any
            // other attribute type fails the cast and reaches the exception below.
            var enumAttrMetaData = attrResponse.AttributeMetadata as EnumAttributeMetadata;
            if (enumAttrMetaData == null)
            {
                throw new Exception("Attribute '" + attrResponse.AttributeMetadata.LogicalName +
                                    "' does not represent an enumerable set of value; must be a picklist, state, or status field.");
            }

            return getOptionSet(enumAttrMetaData);
        }

        public CrmRelationshipMetadataBase GetRelationshipMetadata(string relationshipName)
        {
            var request = new RetrieveRelationshipRequest {Name = relationshipName};
            var response = (RetrieveRelationshipResponse)_svc.Execute(request);

            // Any relationship type other than OneToManyRelationship is mapped as many-to-many.
            if (response.RelationshipMetadata.RelationshipType == Microsoft.Xrm.Sdk.Metadata.RelationshipType.OneToManyRelationship)
            {
                return getOneToManyRelationship(response.RelationshipMetadata as OneToManyRelationshipMetadata);
            }

            return getManyToManyRelationship(response.RelationshipMetadata as ManyToManyRelationshipMetadata);
        }

        /// <summary>
        /// Lookup attributes become CrmLookupAttributeMetadata carrying their Targets array. Every
        /// other attribute becomes the base CrmAttributeMetadata, and both are then filled by the
        /// same assignments.
        /// </summary>
        private static CrmAttributeMetadata getAttribute(AttributeMetadata a)
        {
            CrmAttributeMetadata attrMetadata;

            var lookupAttributeMetaData = a as LookupAttributeMetadata;

            if (lookupAttributeMetaData != null)
            {
                attrMetadata = new CrmLookupAttributeMetadata
                {
                    Targets = lookupAttributeMetaData.Targets
                };
            }
            else
            {
                attrMetadata = new CrmAttributeMetadata();
            }

            attrMetadata.LogicalName = a.LogicalName;
            attrMetadata.DataType = a.AttributeType;
            // AttributeType, IsCustomAttribute and the three IsValidFor flags are read with
            // .Value, so a null in any of them throws InvalidOperationException.
            attrMetadata.DataTypeName = a.AttributeType.Value.ToString();
            attrMetadata.AttributeTypeName = a.AttributeTypeName?.Value;
            attrMetadata.IsCustomField = a.IsCustomAttribute.Value;
            attrMetadata.Description = getLabelValue(a.Description);
            attrMetadata.DisplayName = getLabelValue(a.DisplayName);
            attrMetadata.IsValidForCreate = a.IsValidForCreate.Value;
            attrMetadata.IsValidForRead = a.IsValidForRead.Value;
            attrMetadata.IsValidForUpdate = a.IsValidForUpdate.Value;
            attrMetadata.AttributeOf = a.AttributeOf;
            // CalculationOf and AggregateOf are always null in this mapping.
            attrMetadata.CalculationOf = null;
            attrMetadata.AggregateOf = null;
            // Only StringAttributeMetadata has a length. For example, a string attribute with
            // MaxLength 100 yields 100, while an integer attribute yields null.
            attrMetadata.MaxLength = getMaxLength(a);
            attrMetadata.MetadataId = a.MetadataId ?? Guid.Empty;

            return attrMetadata;
        }

        /// <summary>
        /// MetadataId and Name come from the attribute rather than the option set, and
        /// MetadataId.Value throws when the attribute has none.
        /// </summary>
        private static CrmOptionSetMetadata getOptionSet(EnumAttributeMetadata a)
        {
            var optionSet = a.OptionSet;

            return new CrmOptionSetMetadata
            {
                DisplayName = getLabelValue(optionSet.DisplayName),
                Description = getLabelValue(optionSet.Description),
                IsCustomizable = optionSet.IsCustomizable.Value,
                IsGlobal = optionSet.IsGlobal.Value,
                MetadataId = a.MetadataId.Value,
                Name = a.LogicalName,
                Options = optionSet.Options.Select(o => new CrmOption
                {
                    Label = getLabelValue(o.Label),
                    Value = o.Value.Value,
                    State = o is StatusOptionMetadata ? ((StatusOptionMetadata)o).State : null

                }).ToArray()
            };
        }

        private static CrmManyToManyRelationshipMetadata getManyToManyRelationship(ManyToManyRelationshipMetadata r)
        {
            var metadata = new CrmManyToManyRelationshipMetadata();
            // Missing values default quietly here: MetadataId becomes Guid.Empty, and
            // IsCustomRelationship and IsManaged become false.
            metadata.MetadataId = r.MetadataId.GetValueOrDefault();
            metadata.IsCustomizable = r.IsCustomizable.Value;
            metadata.IsCustomRelationship = r.IsCustomRelationship.GetValueOrDefault(false);
            metadata.IsManaged = r.IsManaged.GetValueOrDefault(false);
            metadata.SchemaName = r.SchemaName;
            metadata.Entity1LogicalName = new CrmName(r.Entity1LogicalName);
            metadata.Entity1IntersectAttribute = r.Entity1IntersectAttribute;
            metadata.Entity2LogicalName = new CrmName(r.Entity2LogicalName);
            metadata.Entity2IntersectAttribute = r.Entity2IntersectAttribute;
            metadata.IntersectEntityName = new CrmName(r.IntersectEntityName);
            return metadata;
        }

        private static CrmOneToManyRelationshipMetadata getOneToManyRelationship(OneToManyRelationshipMetadata r)
        {
            var metadata = new CrmOneToManyRelationshipMetadata();
            metadata.MetadataId = r.MetadataId.GetValueOrDefault();
            metadata.IsCustomizable = r.IsCustomizable.Value;
            metadata.IsCustomRelationship = r.IsCustomRelationship.GetValueOrDefault(false);
            metadata.IsManaged = r.IsManaged.GetValueOrDefault(false);
            metadata.SchemaName = r.SchemaName;
            metadata.ReferencedEntity = new CrmName(r.ReferencedEntity);
            metadata.ReferencedAttribute = r.ReferencedAttribute;
            metadata.ReferencingEntity = new CrmName(r.ReferencingEntity);
            metadata.ReferencingAttribute = r.ReferencingAttribute;
            // Each cascade action the SDK leaves unset defaults to CascadeType.NoCascade.
            // CascadeConfiguration itself is dereferenced without a check.
            metadata.CascadeConfiguration = new CrmCascadeConfiguration
            {
                Assign = r.CascadeConfiguration.Assign.GetValueOrDefault(CascadeType.NoCascade)
                , Delete = r.CascadeConfiguration.Delete.GetValueOrDefault(CascadeType.NoCascade)
                , Merge = r.CascadeConfiguration.Merge.GetValueOrDefault(CascadeType.NoCascade)
                , Reparent = r.CascadeConfiguration.Reparent.GetValueOrDefault(CascadeType.NoCascade)
                , Share = r.CascadeConfiguration.Share.GetValueOrDefault(CascadeType.NoCascade)
                , Unshare = r.CascadeConfiguration.Unshare.GetValueOrDefault(CascadeType.NoCascade)
            };
            return metadata;
        }

        private static int? getMaxLength(AttributeMetadata attributeMetadata)
        {
            var stringAttr = attributeMetadata as StringAttributeMetadata;
            // MaxLength is already nullable on the SDK type, so a string attribute with no length
            // set also yields null.
            return stringAttr == null ? (int?)null : stringAttr.MaxLength;
        }

        /// <summary>
        /// Only the label in the user's language is used; the other LocalizedLabels are ignored.
        /// The result is null when the label or its UserLocalizedLabel is missing, and these nulls
        /// flow into display names and descriptions.
        /// </summary>
        private static string getLabelValue(Label label)
        {
            return label == null || label.UserLocalizedLabel == null
                ? null
                : label.UserLocalizedLabel.Label;
        }
    }
}
