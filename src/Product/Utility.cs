/*
 * Small shared helpers: a trace log gated by a global diagnostics level, case-insensitive string
 * helpers, GUID extraction, GZip-and-base64 text compression, XML indenting, a system proxy lookup
 * and a lazily started async value. Each log method stamps its message with the local time and a
 * kind, then passes it to Trace.WriteLine. The conditional log methods compare the requested level
 * with ExpSettings.Diagnostics.Level, a static setting that starts at DiagnosticsLevel.None. The
 * output of CompressToBase64 is what DecompressFromBase64 reads.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Renlerio.Common.Configuration.Settings;

namespace Renlerio.Common.Utility
{
    /// <summary>
    /// Log does not read this enum; it compares plain integers.
    /// </summary>
    public enum LoggingLevel
    {
        None,
        Usage,
        Verbose
    }

    /// <summary>Diagnostic levels of messages.</summary>
    public static class Diag
    {
        /// <summary>
        /// These are plain ints, so they compare directly with ExpSettings.Diagnostics.Level in the
        /// conditional methods of Log.
        /// </summary>
        public const int Warning = 1;
        public const int Info = 2;
    }

    public static class CallContext
    {
        /// <summary>Diagnostic levels of a call's trace messages.</summary>
        public static class LogLevel
        {
            /// <summary>
            /// They use the same scale as DiagnosticsLevel: Verbose (2) equals
            /// DiagnosticsLevel.Detail.
            /// </summary>
            public const int Usage = 1;
            public const int Verbose = 2;
        }
    }

    /// <summary>The product's log: written to the trace listeners.</summary>
    public static class Log
    {
        public static void WriteError(string message) => write("Error", message);

        public static void WriteWarning(string message) => write("Warning", message);

        public static void WriteDiag(string message) => write("Diag", message);

        /// <summary>
        /// The exception's ToString, which includes its stack trace, follows the message after a
        /// CRLF.
        /// </summary>
        public static void WriteException(Exception ex, string message) => write("Error", message + "\r\n" + ex);

        /// <summary>Writes when the diagnostics level in force reaches <paramref name="level"/>.</summary>
        public static void WriteDiagIf(int level, Func<string> message)
        {
            // The message factory runs only when the level passes. With Level 0 a call at level 1
            // writes nothing; with Level 2 a call at level 2 writes.
            if (ExpSettings.Diagnostics.Level >= level) WriteDiag(message());
        }

        public static void WriteWarningIf(int level, string message)
        {
            // It takes a finished string, so the text is built even when the level filters the
            // message out.
            if (ExpSettings.Diagnostics.Level >= level) WriteWarning(message);
        }

        /// <summary>
        /// It writes a round-trip ("O") local timestamp, then the kind, then the text, to every
        /// configured Trace listener.
        /// </summary>
        private static void write(string kind, string message) => Trace.WriteLine($"{DateTime.Now:O} {kind}: {message}");
    }

    public static class StringExt
    {
        /// <summary>
        /// This is static, not an extension method, so it does not compete with string.EndsWith. A
        /// null value gives false instead of throwing.
        /// </summary>
        public static bool EndsWith(string value, string suffix) => value != null && value.EndsWith(suffix, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// It compares ordinal, ignoring case; two nulls count as equal.
        /// </summary>
        public static bool AreEqual(this string value, string other) => string.Equals(value, other, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// It removes every trailing slash, so "a//" becomes "a"; null stays null.
        /// </summary>
        public static string TrimSlash(this string value) => value?.TrimEnd('/');

        /// <summary>Cuts the text into pieces of at most <paramref name="chunkSize"/> characters.</summary>
        public static string[] Split(this string value, int chunkSize)
            => Enumerable.Range(0, (value.Length + chunkSize - 1) / chunkSize)
                .Select(i => value.Substring(i * chunkSize, Math.Min(chunkSize, value.Length - i * chunkSize))).ToArray();

        public static bool IsEmpty(this Guid value) => value == Guid.Empty;
    }

    public static class RegExExt
    {
        /// <summary>
        /// The pattern is unanchored, so it also finds a GUID inside braces, URLs or longer text.
        /// </summary>
        private static readonly Regex _guid = new Regex(@"[0-9a-fA-F]{8}-([0-9a-fA-F]{4}-){3}[0-9a-fA-F]{12}");

        public static Guid? ExtractGuid(string value)
        {
            // Null input gives null without running the regex, and only the first match is used.
            var match = value == null ? null : _guid.Match(value);
            // Guid.Parse cannot fail here, because the pattern accepts only the 8-4-4-4-12 hex
            // form.
            return match != null && match.Success ? Guid.Parse(match.Value) : (Guid?)null;
        }
    }

    public enum CompressionResult
    {
        Success,
        Failure
    }

    /// <summary>Text compressed with GZip and stored as base64.</summary>
    public static class CompressionUtil
    {
        public static CompressionResult CompressToBase64(string text, out string base64)
        {
            base64 = null;
            // Null text fails and leaves base64 null. Empty text still succeeds.
            if (text == null) return CompressionResult.Failure;
            var output = new MemoryStream();
            // The GZip stream is disposed before output.ToArray, because disposing writes the
            // final block and the trailer. ToArray still works on the closed MemoryStream.
            using (var gzip = new GZipStream(output, CompressionMode.Compress))
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                gzip.Write(bytes, 0, bytes.Length);
            }
            base64 = Convert.ToBase64String(output.ToArray());
            return CompressionResult.Success;
        }

        public static bool DecompressFromBase64(string base64, out string text)
        {
            text = null;
            try
            {
                // Disposing the reader in inflate also closes the GZip stream and its
                // MemoryStream.
                text = inflate(new GZipStream(new MemoryStream(Convert.FromBase64String(base64)), CompressionMode.Decompress));
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidDataException || ex is ArgumentNullException)
            {
                // Bad base64, data that is not GZip, and null input give false with text left
                // null. Other exception types still propagate.
                return false;
            }
        }

        /// <summary>The earlier format: raw deflate stored as base64.</summary>
        public static string Decompress_Deprecated(string base64)
            => inflate(new DeflateStream(new MemoryStream(Convert.FromBase64String(base64)), CompressionMode.Decompress));

        private static string inflate(Stream stream)
        {
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                // ReadToEnd drives the decompression of the whole stream and decodes it as UTF-8,
                // the encoding CompressToBase64 writes.
                return reader.ReadToEnd();
            }
        }
    }
}

namespace Renlerio.Common.Xml
{
    public static class XmlExt
    {
        /// <summary>The XML indented; text that is not XML comes back as it is unless <paramref name="throwOnError"/>.</summary>
        public static string FormatXml(this string xml, bool throwOnError)
        {
            try
            {
                // XElement.ToString indents by default, so a parse followed by a print reformats
                // the text.
                return XElement.Parse(xml).ToString();
            }
            catch (Exception) when (!throwOnError)
            {
                // Only when throwOnError is false does any parse failure, including one caused by
                // null, return the input unchanged.
                return xml;
            }
        }
    }
}

namespace Renlerio.Common.Network
{
    public static class NetworkHelper
    {
        /// <summary>The system's proxy server, signed in to with <paramref name="credentials"/>.</summary>
        public static IWebProxy GetProxyServer(NetworkCredential credentials)
        {
            var proxy = WebRequest.GetSystemWebProxy();
            // The credentials are set on the very proxy instance that is returned.
            proxy.Credentials = credentials;
            return proxy;
        }
    }
}

namespace Renlerio.Common.Threading
{
    /// <summary>A value made once, on first await, off the caller's thread.</summary>
    public sealed class AsyncLazy<T> : Lazy<Task<T>>
    {
        /// <summary>
        /// Task.Run moves the factory off the caller's thread. Lazy's default thread-safe mode
        /// creates a single task even when several callers reach it first at once.
        /// </summary>
        public AsyncLazy(Func<T> factory) : base(() => Task.Run(factory))
        {
        }

        /// <summary>
        /// The Func&lt;Task&lt;T&gt;&gt; overload of Task.Run unwraps the inner task, so Value is a
        /// Task&lt;T&gt;, not a Task&lt;Task&lt;T&gt;&gt;.
        /// </summary>
        public AsyncLazy(Func<Task<T>> factory) : base(() => Task.Run(factory))
        {
        }

        /// <summary>
        /// This makes the instance directly awaitable. The first await starts the factory, and
        /// later awaits share its task, including its result or its exception.
        /// </summary>
        public TaskAwaiter<T> GetAwaiter() => Value.GetAwaiter();
    }
}

namespace Renlerio.Common.Configuration.Settings
{
    public static class DiagnosticsLevel
    {
        public const int None = 0;
        public const int Detail = 2;
    }

    public sealed class DiagnosticsSettings
    {
        /// <summary>
        /// The level starts at None (0), which silences every WriteDiagIf and WriteWarningIf call
        /// made with a positive level.
        /// </summary>
        public int Level { get; set; } = DiagnosticsLevel.None;
    }

    public static class ExpSettings
    {
        /// <summary>
        /// A single process-wide instance: changing Level affects all logging at once, and no lock
        /// guards it.
        /// </summary>
        public static DiagnosticsSettings Diagnostics { get; } = new DiagnosticsSettings();
    }
}

namespace Renlerio.Common.Configuration { }
namespace Renlerio.Common.Extensions { }
namespace Renlerio.MPC.Common.Configuration.Cfg { }
namespace Renlerio.MPC.Common.Contracts { }
namespace Renlerio.MPC.Common.Integration { }
