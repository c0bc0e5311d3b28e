/*
 * Sends a DELETE built from DeleteOptions, with no body or result value, and accepts only 204 No
 * Content.
 */
using Renlerio.MPC.Common.Network.WebClients;
using System.Net;

namespace Renlerio.MSCrm.Core.Sdk.CrmPreview.WebApi
{
    public sealed class DeleteExecutionPlan : XrmExecutionPlan
    {
        private static readonly HttpStatusCode[] _deleteResponseCodes =
            new[] { HttpStatusCode.NoContent };

        public DeleteExecutionPlan(DeleteOptions options) : base(options) => ExpectedCodes = _deleteResponseCodes;
    }
}
