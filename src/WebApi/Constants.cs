/*
 * Holds the header names and values that the Web API plans share: caller impersonation,
 * created-record id, conditional matching and duplicate detection, plus a PATCH method.
 */
using System.Net.Http;

namespace Renlerio.MSCrm.Core.Sdk.CrmPreview.WebApi
{
    internal static class Constants
    {
        public const string False = "false";
        public const string Any = "*";

        public const string ODataHeaderCallerId = "MSCRMCallerID";
        public const string ODataHeaderEntityId = "OData-EntityId";
        public const string ODataHeaderIfMatch = "If-Match";
        public const string ODataHeaderIfNoneMatch = "If-None-Match";

        public const string ODataHeaderSuppressDuplicateDetection = "MSCRM.SuppressDuplicateDetection";

        /// <summary>
        /// A new HttpMethod instance is created on each read.
        /// </summary>
        public static HttpMethod HttpMethodPatch => new HttpMethod("PATCH");
    }
}
