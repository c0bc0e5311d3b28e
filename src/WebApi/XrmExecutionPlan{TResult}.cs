/*
 * Base for plans with no body but a typed result. It takes the method and URI from the options and
 * adds the caller id header when an impersonated user is set.
 */
using Renlerio.MPC.Common.Network.WebClients;

namespace Renlerio.MSCrm.Core.Sdk.CrmPreview.WebApi
{
    public abstract class XrmExecutionPlan<TResult> : ExecutionPlan<TResult>
    {
        public XrmExecutionPlan(XrmExecutionOptions options) : base(options.Method, options.Uri)
        {
            if (options.ImpersonatedUser.HasValue)
            {
                Headers.Add((Constants.ODataHeaderCallerId, options.ImpersonatedUser.ToString()));
            }
        }
    }
}
