/*
 * Attaches request details to every Serilog event written while a request is processed. Invoke
 * builds a snapshot of the request through GetHttpRequestInfo, which calls GetIP and GetEndpoint
 * and masks credentials. It then pushes the fields as upper-case LogContext properties around the
 * call to the next delegate. Their names match the extra columns that Program sets up for the
 * database sink. The properties are removed when the using blocks unwind after the downstream
 * pipeline returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Serilog.Context;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using QualtricsListener.Models;
using System.Text.Json;
using QualtricsListener.Services;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http.Extensions;

namespace QualtricsListener.Helpers
{
    public class LogContextMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly AppSettings _appsettings;

        /// <summary>
        /// Middleware added through UseMiddleware is created once, so the options value is read a
        /// single time here.
        /// </summary>
        public LogContextMiddleware(RequestDelegate next, IOptions<AppSettings> appsettings)
        {
            _next = next ?? throw new ArgumentNullException(nameof(next));
            _appsettings = appsettings.Value;
        }

        /// <summary>
        /// The true argument destructures each value. QUERYSTRING holds two JSON objects back to
        /// back, query values first and route values second, for example {"page":"2"}{"id":"7"}.
        /// </summary>
        public async Task Invoke(HttpContext httpContext)
        {
            if (httpContext is null)
            {
                throw new ArgumentNullException(nameof(httpContext));
            }

            // The snapshot is taken before the rest of the pipeline runs, so later changes to the
            // request do not show in the pushed values.
            var httpRequestInfo = GetHttpRequestInfo(httpContext);

            //Pushing the properties to LogContext which will be available during the request
            //lifetime and any logs generated will include the propoerites pushed.
            using (LogContext.PushProperty("Host".ToUpper(), httpRequestInfo.Host, true)) 
            using (LogContext.PushProperty("Scheme".ToUpper(), httpRequestInfo.Scheme, true))
            using (LogContext.PushProperty("Method".ToUpper(), httpRequestInfo.Method, true))
            using (LogContext.PushProperty("Protocol".ToUpper(), httpRequestInfo.Protocol, true))
            using (LogContext.PushProperty("QueryString".ToUpper(), JsonSerializer.Serialize(httpRequestInfo.QueryString) + JsonSerializer.Serialize(httpRequestInfo.RouteString), true))
            using (LogContext.PushProperty("Headers".ToUpper(), JsonSerializer.Serialize(httpRequestInfo.Headers), true))
            using (LogContext.PushProperty("Cookies".ToUpper(), JsonSerializer.Serialize(httpRequestInfo.Cookies), true))
            using (LogContext.PushProperty("IP".ToUpper(), httpRequestInfo.IPAddress, true))
            using (LogContext.PushProperty("URL".ToUpper(), httpRequestInfo.EndPoint, true))
                await _next(httpContext);
        }

        private string GetIP(HttpContext httpContext)
        {
            string IPAddress = httpContext.Connection.RemoteIpAddress?.ToString();
            //Set IP address to blank if not available
            if (string.IsNullOrEmpty(IPAddress)) IPAddress = "";

            //translate ::1 ip address to readable format
            if (IPAddress == "::1") { IPAddress = "localhost"; }

            return IPAddress;
        }

        /// <summary>
        /// Case is ignored, so a header sent as "authorization" is masked as well.
        /// </summary>
        private static bool IsCredentialHeader(string name)
        {
            return string.Equals(name, "Authorization", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "Proxy-Authorization", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// This depends on UseRouting running earlier, as Startup arranges. When no endpoint
        /// matched, for example for an unknown path, the result is "".
        /// </summary>
        private string GetEndpoint(HttpContext httpContext)
        {
            var endpoint = httpContext.GetEndpoint();
            if (endpoint != null) { return endpoint.DisplayName; }
            return "";
        }

        private HttpContextInfo? GetHttpRequestInfo(HttpContext httpContext)
        {
            var httpRequest = httpContext?.Request;
            if (httpRequest == null) return null;

            // UserName and AuditID get fixed placeholders here; Invoke does not push them, so
            // those log columns keep Program's defaults.
            var httpRequestInfo =  new HttpContextInfo
            {
                UserName = "Anonymous",
                AuditID = "",
                IPAddress = GetIP(httpContext),
                EndPoint = GetEndpoint(httpContext),
            };

            //transform route string into key-value pairs for easy storage
            httpRequestInfo.RouteString = httpRequest.RouteValues.ToDictionary(
                    x => x.Key,
                    y => y.Value==null? null : y.Value.ToString()
                    );

            // StringValues.ToString joins repeated keys with commas, so ?tag=a&tag=b is stored as
            // "a,b".
            httpRequestInfo.QueryString = httpRequest.Query.ToDictionary(
                    x => x.Key,
                    y => y.Value.ToString()
                    );

            httpRequestInfo.Host = httpRequest.Host.ToString() ?? "";
            httpRequestInfo.Scheme = httpRequest.Scheme ?? "";
            httpRequestInfo.Method = httpRequest.Method ?? "";
            httpRequestInfo.Protocol = httpRequest.Protocol ?? "";
            // The Cookie header is dropped entirely, and credential headers keep their name but
            // get the value "***", so their contents are not logged; other multi-valued headers
            // are comma-joined.
            httpRequestInfo.Headers = httpRequest.Headers.Where(x => !string.Equals(x.Key, "Cookie", StringComparison.OrdinalIgnoreCase))
                .ToDictionary(
                    x => x.Key,
                    y => IsCredentialHeader(y.Key) ? "***" : y.Value.ToString()
                    );
            // Cookie names are kept, but each value is replaced by "***".
            httpRequestInfo.Cookies = httpRequest.Cookies.ToDictionary(
                    x => x.Key,
                    y => "***"
                    );

            httpRequestInfo.Path = httpRequest.Path;

            return httpRequestInfo;
        }

        /// <summary>
        /// Holds the per-request snapshot built by GetHttpRequestInfo; Invoke serializes its
        /// dictionary members to JSON before pushing them.
        /// </summary>
        internal class HttpContextInfo
        {
            public string UserName { get; set; }
            public string Host { get; set; }
            public string Path { get; set; }
            public string Scheme { get; set; }
            public string Method { get; set; }
            public string Protocol { get; set; }
            public Dictionary<string, string> RouteString { get; set; }
            public Dictionary<string, string> QueryString { get; set; }
            public Dictionary<string, string> Headers { get; set; }

            public Dictionary<string, string> Cookies { get; set; }

            public string AuthUser { get; set; }

            public string AuditID { get; set; }

            public string IPAddress { get; set; }

            public string EndPoint { get; set; }
        }
    }
}
