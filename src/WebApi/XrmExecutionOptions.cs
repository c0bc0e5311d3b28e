/*
 * Base for request descriptions: each subclass supplies the HTTP method and relative URI. The
 * helpers build those URIs from the plural entity-set name, either alone or followed by the Id in
 * parentheses.
 */
using Renlerio.MPC.Common.Network.WebClients;
using System;
using System.Net.Http;

namespace Renlerio.MSCrm.Core.Sdk.CrmPreview.WebApi
{
    public abstract class XrmExecutionOptions
    {
        /// <summary>
        /// When set, every plan base adds the MSCRMCallerID header with this value.
        /// </summary>
        public Guid? ImpersonatedUser { get; set; }

        protected internal abstract HttpMethod Method { get; }
        protected internal abstract FluentUri Uri { get; }

        protected static FluentUri CreateCollectionUri(CrmEntity entity) => new FluentUri(entity.Name.PluralValue);

        /// <summary>
        /// For an account, this yields accounts(00000000-0000-0000-0000-000000000001).
        /// </summary>
        protected static FluentUri CreateReferenceUri(CrmEntity entity) => new FluentUri($"{entity.Name.PluralValue}({entity.Id})");

        protected static FluentUri CreateReferenceUri(CrmEntityIdentifier entityReference) => new FluentUri($"{entityReference.LogicalName.PluralValue}({entityReference.Id})");
    }
}
