/*
 * Describes an upsert: a PATCH to the record address built from the entity's plural name and Id,
 * with the entity as body, plus a restriction and a duplicate-detection flag for the plans to
 * read.
 */
using Renlerio.MPC.Common.Network.WebClients;
using System;
using System.Net.Http;

namespace Renlerio.MSCrm.Core.Sdk.CrmPreview.WebApi
{
    public sealed class UpsertOptions : XrmExecutionOptions<CrmEntity>,
        IDuplicateDetectionOption
    {
        public bool EnableDuplicateDetection { get; set; }
        public UpsertRestriction Restriction { get; set; }

        protected internal override HttpMethod Method => Constants.HttpMethodPatch;

        // Request URI
        // https://{org url}/api/data/v9.2/accounts(00000000-0000-0000-0000-000000000001)
        protected internal override FluentUri Uri => CreateReferenceUri(Content);

        public UpsertOptions(CrmEntity entity)
        {
            // Null is rejected because Uri reads Content's Name and Id.
            Content = entity ?? throw new ArgumentNullException(nameof(entity));
        }
    }
}
