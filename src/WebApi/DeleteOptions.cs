/*
 * Describes a record deletion: a DELETE to the record address, which is the plural entity name
 * followed by the Guid in parentheses, taken from a required identifier.
 */
using Renlerio.MPC.Common.Network.WebClients;
using System;
using System.Net.Http;

namespace Renlerio.MSCrm.Core.Sdk.CrmPreview.WebApi
{
    public sealed class DeleteOptions : XrmExecutionOptions
    {
        private readonly CrmEntityIdentifier _entityReference;

        protected internal override HttpMethod Method => HttpMethod.Delete;

        // Request URI
        // https://{org url}/api/data/v9.2/accounts(00000000-0000-0000-0000-000000000001)
        protected internal override FluentUri Uri => CreateReferenceUri(_entityReference);

        public DeleteOptions(CrmEntityIdentifier entityReference)
        {
            // Stored once, and Uri is recomputed from it on each read.
            _entityReference = entityReference ?? throw new ArgumentNullException(nameof(entityReference));
        }
    }
}
