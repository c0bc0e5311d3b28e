/*
 * Posts a new record and returns its Guid. The plan accepts only 204 No Content. It then reads the
 * OData-EntityId response header, pulls the Guid out of that record URI and completes the plan's
 * task with it. A missing header, or a URI that holds no Guid, ends in an exception instead of a
 * result.
 */
using Renlerio.Common.Utility;
using Renlerio.MPC.Common.Network.WebClients;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Renlerio.MSCrm.Core.Sdk.CrmPreview.WebApi
{
    public sealed class CreateExecutionPlan :
        XrmExecutionPlanWithContent<CrmEntity, Guid>
    {
        /// <summary>
        /// Shared by all instances and assigned as the only success code.
        /// </summary>
        private static readonly HttpStatusCode[] _creationResponseCodes =
            new[] { HttpStatusCode.NoContent };

        public CreateExecutionPlan(CreateOptions options) : base(options) => ExpectedCodes = _creationResponseCodes;

        public override Task HandleResponseAsync(HttpResponseMessage response)
        {
            // returned content is mostly irrelevant
            if (!response.Headers.Contains(Constants.ODataHeaderEntityId))
                throw new InvalidOperationException($"The response does not contain an '{Constants.ODataHeaderEntityId}' header.");

            // Only the first value of the header is used.
            var recordUri = response.Headers.GetValues(Constants.ODataHeaderEntityId).FirstOrDefault();
            var recordId = RegExExt.ExtractGuid(recordUri);
            // A result without a value means no Guid could be extracted from the URI.
            if (!recordId.HasValue)
                throw new NullReferenceException($"A Guid could not be extracted from {recordUri}");

            // Completing PlanCompletion is what hands the Guid to awaiting callers, and the same
            // task is returned.
            PlanCompletion.SetResult(recordId.Value);
            return PlanCompletion.Task;
        }

        private static FluentUri CreateQuery(string entityPluralName) => new FluentUri(entityPluralName);
    }
}
