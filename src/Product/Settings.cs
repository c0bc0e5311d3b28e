/*
 * Holds process-wide client settings for the organization service and the Web API: retry counts
 * and delay scale, concurrency, the consistency model, and thresholds for treating the service as
 * down. Both sets are single static instances on MSCrmSettings, so a change is seen by every
 * reader. A header type describes a stored configuration's lengths and counts. A helper counts the
 * line items in configuration XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace Renlerio.MPC.Common.Integration.MSCrm.Configuration
{
    /// <summary>How a save of one record with several steps stays consistent.</summary>
    public enum ConsistencyModel
    {
        Eventual,
        Strong,
        BestEffort,
        Session
    }

    /// <summary>How the product is run: on its own, or embedded in a host that licenses it.</summary>
    public enum IntegratorMode
    {
        Standalone,
        Embedded
    }

    /// <summary>
    /// Defaults: 3 retries, delay scale 200, concurrency 0 (the int default), Strong consistency.
    /// </summary>
    public sealed class SdkClientSettings
    {
        public int RetryLimit { get; set; } = 3;
        public double RetryDelayScale { get; set; } = 200;
        public int ConcurrencyLimit { get; set; }
        public ConsistencyModel ConsistencyModel { get; set; } = ConsistencyModel.Strong;
    }

    /// <summary>
    /// Unlike the SDK settings, the Web API defaults to a concurrency of 10 and Eventual
    /// consistency.
    /// </summary>
    public sealed class WebApiClientSettings
    {
        public int RetryLimit { get; set; } = 3;
        public double RetryDelayScale { get; set; } = 200;
        public int ConcurrencyLimit { get; set; } = 10;
        public ConsistencyModel ConsistencyModel { get; set; } = ConsistencyModel.Eventual;
        /// <summary>
        /// Starts as 429, 502, 503 and 504. The property is get-only, but the set itself can be
        /// changed by callers.
        /// </summary>
        public HashSet<HttpStatusCode> RetryStatusCodes { get; } = new HashSet<HttpStatusCode>
            { (HttpStatusCode)429, HttpStatusCode.BadGateway, HttpStatusCode.ServiceUnavailable, HttpStatusCode.GatewayTimeout };
        public double ServiceDownThreshold { get; set; } = 0.5;
        public TimeSpan ServiceDownSamplingWindow { get; set; } = TimeSpan.FromSeconds(30);
        public int ServiceDownThroughput { get; set; } = 10;
        public TimeSpan ServiceDownDuration { get; set; } = TimeSpan.FromSeconds(30);

        /// <summary>The Azure AD application id the product signs users in with; the host sets it.</summary>
        public string ClientId { get; set; }
    }

    public static class MSCrmSettings
    {
        /// <summary>
        /// The get-only statics are shared by the whole process, so changing a property on them
        /// alters it for every user; only Mode can be reassigned.
        /// </summary>
        public static WebApiClientSettings ApiSettings { get; } = new WebApiClientSettings();
        public static SdkClientSettings SdkSettings { get; } = new SdkClientSettings();
        public static IntegratorMode Mode { get; set; } = IntegratorMode.Standalone;
    }
}

namespace Renlerio.Common.Configurator
{
    /// <summary>The header of a stored configuration.</summary>
    public sealed class ConfigurationData
    {
        /// <summary>
        /// The revision, configuration and chunk counts are optional and default to 0.
        /// </summary>
        public ConfigurationData(long compressedLength, long totalLength, string rawConfiguration,
            int revisionNumber = 0, int configCount = 0, int chunkCount = 0)
        {
            CompressedLength = compressedLength;
            TotalLength = totalLength;
            RawConfiguration = rawConfiguration;
            RevisionNumber = revisionNumber;
            ConfigCount = configCount;
            ChunkCount = chunkCount;
        }

        public long CompressedLength { get; }
        public long TotalLength { get; }
        public string RawConfiguration { get; }
        public int RevisionNumber { get; }
        public int ConfigCount { get; }
        public int ChunkCount { get; }
    }
}

namespace Renlerio.MPC.Common.Documents
{
    /// <summary>
    /// GetLineItemCount returns 0 for null or whitespace without parsing. Otherwise XElement.Parse
    /// throws XmlException on malformed XML, and only direct children of the root count. The
    /// example's "&lt;mpcconfiguration&gt;&lt;lineitem id="1"/&gt;&lt;/mpcconfiguration&gt;" gives
    /// 1.
    /// </summary>
    public static class Configuration
    {
        /// <summary>The number of line-item configurations: the child elements of the configuration XML's root.</summary>
        public static int GetLineItemCount(string configurationXml)
            => string.IsNullOrWhiteSpace(configurationXml) ? 0 : XElement.Parse(configurationXml).Elements().Count();
    }
}
