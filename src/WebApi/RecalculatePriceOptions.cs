/*
 * Describes a call to the RecalculatePrice action: a POST to that fixed relative path, with a body
 * naming the target record, given directly or converted from a CrmEntityIdentifier.
 */
using Renlerio.MPC.Common.Network.WebClients;
using System;
using System.Net.Http;

namespace Renlerio.MSCrm.Core.Sdk.CrmPreview.WebApi
{
    public sealed class RecalculatePriceOptions : XrmExecutionOptions<ApiEntityIdentifier>
    {
        protected internal override HttpMethod Method => HttpMethod.Post;
        protected internal override FluentUri Uri => new FluentUri("RecalculatePrice");

        /// <summary>
        /// Converts to the serializable name/id pair first, then goes through the other
        /// constructor's null check.
        /// </summary>
        public RecalculatePriceOptions(CrmEntityIdentifier entityReference) : this(ApiEntityIdentifier.FromCrmEntityIdentifier(entityReference))
        {
        }

        public RecalculatePriceOptions(ApiEntityIdentifier entityReference)
        {
            Content = entityReference ?? throw new ArgumentNullException(nameof(entityReference));
        }
    }
}
