/*
 * Sends the RecalculatePrice action with the record identifier as the body. Only 204 No Content
 * counts as success, and no result value is produced.
 */
using Renlerio.MPC.Common.Network.WebClients;
using System.Net;

namespace Renlerio.MSCrm.Core.Sdk.CrmPreview.WebApi
{
    public sealed class RecalculatePriceExecutionPlan :
        XrmExecutionPlanWithContent<ApiEntityIdentifier>
    {
        private static readonly HttpStatusCode[] _recalculatePriceResponseCodes =
            new[] { HttpStatusCode.NoContent };

        public RecalculatePriceExecutionPlan(RecalculatePriceOptions options) : base(options)
        {
            ExpectedCodes = _recalculatePriceResponseCodes;
        }
    }
}
