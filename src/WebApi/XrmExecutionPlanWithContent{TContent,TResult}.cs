/*
 * Base for plans that send a body and yield a typed result, as create does with its Guid. The
 * options supply method, URI and content, and headers are added for impersonation and, when
 * requested, for duplicate detection.
 */
using Renlerio.MPC.Common.Network.WebClients;
using System;

namespace Renlerio.MSCrm.Core.Sdk.CrmPreview.WebApi
{
    public abstract class XrmExecutionPlanWithContent<TContent, TResult>
        : ExecutionPlan<TResult>
    {
        public XrmExecutionPlanWithContent(XrmExecutionOptions<TContent> options) : base(options.Method, options.Uri, options.Content)
        {
            if (options.ImpersonatedUser.HasValue)
            {
                Headers.Add((Constants.ODataHeaderCallerId, options.ImpersonatedUser.ToString()));
            }

            if (options is IDuplicateDetectionOption opts
                && opts.EnableDuplicateDetection)
            {
                // The suppress header is sent as false, so enabling detection means asking the
                // server not to suppress it.
                Headers.Add((Constants.ODataHeaderSuppressDuplicateDetection, Constants.False));
            }
        }
    }
}
