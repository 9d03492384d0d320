/*
 * Holds the outcome of one Fortnox API call, with status, timing, request and response bodies,
 * decoded data, error details and flags that classify the failure. FormatDetails turns these into
 * a readable multi-line text, pretty-printing any JSON bodies.
 */
using System;
using System.Text;
using MelveVo.Plugin.Misc.FortnoxIntegration.Api;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Services
{
    public class FortnoxResponse<TResult>
    {
        public bool IsSuccess { get; set; }
        public int StatusCode { get; set; }
        public string Method { get; set; }
        public string Url { get; set; }
        public string RequestBody { get; set; }
        public string Body { get; set; }
        public TResult Data { get; set; }
        public FortnoxMetaInformation Meta { get; set; }
        public string Error { get; set; }
        public int ErrorCode { get; set; }
        public bool IsValidationError { get; set; }
        public bool IsAuthorizationError { get; set; }
        public bool IsNotFound { get; set; }
        public bool IsTimeout { get; set; }
        public bool IsUncertain { get; set; }
        public bool IsRateLimited { get; set; }
        public DateTime? RetryAtUtc { get; set; }
        /// <summary>
        /// Derived rather than stored, so it is true whenever either the authorization or the
        /// rate-limit flag is set; timeouts, not-found and validation errors do not count.
        /// </summary>
        public bool IsConnectionProblem => IsAuthorizationError || IsRateLimited;
        public int DurationMs { get; set; }

        public string FormatDetails()
        {
            var sb = new StringBuilder();

            sb.AppendLine($"{Method} {Url}");

            if (!string.IsNullOrEmpty(RequestBody))
            {
                // The leading newline plus AppendLine leaves a blank line between the request line
                // and this heading.
                sb.AppendLine("\nRequest:");
                sb.AppendLine(Pretty(RequestBody));
            }

            sb.AppendLine();

            sb.AppendLine($"HTTP {StatusCode} ({DurationMs} ms)");

            if (!string.IsNullOrEmpty(Body))
            {
                sb.AppendLine(Pretty(Body));
            }

            if (!string.IsNullOrEmpty(Error))
            {
                sb.AppendLine();
                sb.AppendLine($"Error: {Error}");
            }

            // TrimEnd drops the newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        private static string Pretty(string body)
        {
            try
            {
                // A body that is not valid JSON throws here and is returned unchanged by the
                // catch.
                return JToken.Parse(body).ToString(Newtonsoft.Json.Formatting.Indented);
            }
            catch
            {
                return body;
            }
        }
    }
}
