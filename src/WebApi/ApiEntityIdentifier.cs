/*
 * Wraps a record reference in a serializable body with the keys entityLogicalName and entityId,
 * and builds it from a CrmEntityIdentifier for action calls such as price recalculation.
 */
using System.Runtime.Serialization;

namespace Renlerio.MSCrm.Core.Sdk.CrmPreview.WebApi
{
    [DataContract]
    public class ApiEntityIdentifier
    {
        [DataMember(Name = "entityLogicalName")]
        public string EntityLocalName { get; set; }

        [DataMember(Name = "entityId")]
        public string EntityId { get; set; }

        public static ApiEntityIdentifier FromCrmEntityIdentifier(CrmEntityIdentifier entityReference)
        {
            return new ApiEntityIdentifier
            {
                EntityLocalName = entityReference.LogicalName.Value,
                EntityId = entityReference.Id.ToString("D")
            };
        }
    }
}
