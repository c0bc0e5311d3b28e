/*
 * Adds the request body value, which subclass constructors set and the content plans pass on.
 */
namespace Renlerio.MSCrm.Core.Sdk.CrmPreview.WebApi
{
    public abstract class XrmExecutionOptions<TContent> : XrmExecutionOptions
    {
        protected internal TContent Content { get; set; }
    }
}
