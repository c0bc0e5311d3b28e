/*
 * Sends an upsert PATCH that can be limited to update-only or create-only through conditional
 * headers; only 204 No Content is accepted.
 */
using Renlerio.MPC.Common.Network.WebClients;
using System.Net;

namespace Renlerio.MSCrm.Core.Sdk.CrmPreview.WebApi
{
    public sealed class UpsertExecutionPlan : XrmExecutionPlanWithContent<CrmEntity>
    {
        private static readonly HttpStatusCode[] _updateResponseCodes =
            new[] { HttpStatusCode.NoContent };

        public UpsertExecutionPlan(UpsertOptions options) : base(options)
        {
            ExpectedCodes = _updateResponseCodes;

            // If-Match: * matches only an existing record, so creation is blocked. If-None-Match:
            // * matches only when none exists, so updates are blocked. Any other value adds
            // neither header.
            switch (options.Restriction)
            {
                case UpsertRestriction.PreventCreate:
                    Headers.Add((Constants.ODataHeaderIfMatch, Constants.Any));
                    break;
                case UpsertRestriction.PreventUpdate:
                    Headers.Add((Constants.ODataHeaderIfNoneMatch, Constants.Any));
                    break;
            }
        }
    }
}
