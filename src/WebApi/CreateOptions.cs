/*
 * Describes a record creation: a POST to the entity set named by the entity's plural name, with
 * the entity as body and an opt-in duplicate-detection flag.
 */
using Renlerio.MPC.Common.Network.WebClients;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;

namespace Renlerio.MSCrm.Core.Sdk.CrmPreview.WebApi
{
    public sealed class CreateOptions : XrmExecutionOptions<CrmEntity>,
        IDuplicateDetectionOption
    {
        public bool EnableDuplicateDetection { get; set; }
        protected internal override HttpMethod Method => HttpMethod.Post;

        // Request URI
        // https://{org url}/api/data/v9.2/accounts
        protected internal override FluentUri Uri => CreateCollectionUri(Content);

        public CreateOptions(CrmEntity entity)
        {
            // A null entity is rejected at once, because both Uri and the request body read
            // Content.
            Content = entity ?? throw new ArgumentNullException(nameof(entity));
        }
    }
}
