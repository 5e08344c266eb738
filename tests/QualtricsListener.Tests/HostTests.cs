/*
 * Tests the web host end to end. One test starts the real program as a separate process, giving it
 * JSON settings and a free port, and reads the log file it leaves behind; the others use the
 * in-memory Service host and its HttpClient. FailingLicenseServer is swapped in through
 * ConfigureTestServices, so a message chosen by the request reaches the exception middleware as an
 * exception. Errors come back as JSON problem documents carrying status, detail, type and traceId.
 * Every test that inspects a CapturedLog creates it before building its Service.
 */
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using QualtricsListener.Models.v1;
using QualtricsListener.Services.v1;
using Xunit;

namespace QualtricsListener.Tests
{
    public class HostTests
    {
        [Fact]
        public void MainStartsTheHostAndLogsStartupInLogDirectory()
        {
            string logs = Service.TempFolder();
            // LogMethod "file" together with LogDirectory sends the program's log into the test's
            // own folder.
            string settings = JsonSerializer.Serialize(new
            {
                AppSettings = new { ApplicationName = "Test", DatabasePlatform = "Oracle", LogMethod = "file", LogDirectory = logs, LicenseKey = "TEST" }
            });
            var process = Service.StartProgram("QualtricsListener", "QualtricsListener", settings, Service.FreePort());
            // The process is stopped before the read, and Single then demands exactly one file
            // matching QIntegrate_*.log.
            Service.Stop(process);

            string log = File.ReadAllText(Directory.GetFiles(logs, "QIntegrate_*.log").Single());
            Assert.Contains("Startup Complete: Version v20241012.1", log);
        }

        [Fact]
        public async Task NotificationWithAMissingFieldIsAnsweredWithItsIds()
        {
            using var service = new Service();
            // Only three fields are posted; the reply is still expected to echo the survey and
            // response IDs.
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["SurveyID"] = "SV_test",
                ["ResponseID"] = "R_test",
                ["Status"] = "Complete"
            });

            var data = await Service.Data(service.CreateClient().PostAsync("/api/qualtrics/response", form));

            Assert.Equal("SV_test", data.GetProperty("surveyID").GetString());
            Assert.Equal("R_test", data.GetProperty("responseID").GetString());
        }

        /// <summary>
        /// Throws the licence key it is asked about, so a request chooses the error the
        /// middleware sees.
        /// </summary>
        private class FailingLicenseServer : IQualtricsLicenseServerSvc
        {
            /// <summary>
            /// The method never returns, and IP is ignored.
            /// </summary>
            public Task<IEnumerable<QualtricsLicenseModel>> GetLicenseInfo(string licenseKey, string IP) => throw new Exception(licenseKey);
        }

        /// <summary>
        /// In these cases, ORA-20400 maps to 400 and uses its own text only when more follows the
        /// first full stop: "Invalid survey date. More text" gives "Invalid survey date.", while
        /// the text with no full stop gets the generic message. ORA-20404 is also 400, an
        /// unauthorized message is 403, and anything else is 500.
        /// </summary>
        [Theory]
        [InlineData("ORA-20400: Invalid survey date. More text", 400, "Invalid survey date.")]
        [InlineData("ORA-20400: Invalid survey date", 400, "One or more errors occurred.")]
        [InlineData("ORA-20404: nothing", 400, "No data found for the specified request")]
        [InlineData("Unauthorized user", 403, "User is not authorized for this request.")]
        [InlineData("anything else", 500, "An unexpected error occurred while processing the request.")]
        public async Task ExceptionMiddlewareMapsErrorsToProblems(string error, int status, string detail)
        {
            using var service = new Service();
            // The failing service is registered after the app's own registrations, so it is the
            // one GetRequiredService resolves.
            var client = service.WithWebHostBuilder(b => b.ConfigureTestServices(s => s.AddScoped<IQualtricsLicenseServerSvc, FailingLicenseServer>())).CreateClient();

            // Escaping keeps the colon, spaces and full stops inside a single licenseKey value.
            var response = await client.GetAsync("/api/qualtrics/license?licenseKey=" + Uri.EscapeDataString(error));

            var problem = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
            Assert.Equal(status, (int)response.StatusCode);
            Assert.Equal(status, problem.GetProperty("status").GetInt32());
            Assert.Equal(detail, problem.GetProperty("detail").GetString());
            Assert.True(problem.TryGetProperty("traceId", out _));
        }

        [Fact]
        public async Task UnknownPlatformMissingFileAndOtherRoutesAreMapped()
        {
            // The platform "Postgres" is not supported, so the install route fails with 500.
            using var service = new Service(("AppSettings:DatabasePlatform", "Postgres"));
            var client = service.CreateClient();

            var install = await client.GetAsync("/api/qualtrics/install");
            Assert.Equal(HttpStatusCode.InternalServerError, install.StatusCode);
            Assert.Equal("Internal Server Error", JsonDocument.Parse(await install.Content.ReadAsStringAsync()).RootElement.GetProperty("type").GetString());

            // A missing static file gets a 404 problem document rather than the page fallback.
            var missing = await client.GetAsync("/missing.txt");
            var problem = JsonDocument.Parse(await missing.Content.ReadAsStringAsync()).RootElement;
            Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
            Assert.Equal("Not Found", problem.GetProperty("type").GetString());
            Assert.True(problem.TryGetProperty("traceId", out _));

            // Any other path is answered with wwwroot/index.html, byte for byte.
            string page = await client.GetStringAsync("/any/page");
            Assert.Equal(File.ReadAllText(Path.Combine(Service.Root, "QualtricsListener", "wwwroot", "index.html")), page);
        }

        [Fact]
        public void TestLicenseKeyLeavesTheProductUnlicensed()
        {
            using var log = new CapturedLog();
            using var service = new Service(("AppSettings:LicenseKey", "TEST"));

            // The key "TEST" starts the host but must leave isLicenseValid false and log the
            // TEST-mode notice.
            Assert.False(service.Services.GetRequiredService<IQualtricsLicenseSvc>().isLicenseValid());
            Assert.Contains("Running in TEST mode.  Product is NOT licensed.", log.Messages);
        }

        [Fact]
        public async Task RequestLogLinesCarryMaskedCredentialsAndShortLevelNames()
        {
            using var log = new CapturedLog();
            using var service = new Service(("AppSettings:DatabasePlatform", "Postgres"));
            var client = service.CreateClient();
            var request = new HttpRequestMessage(HttpMethod.Get, "/missing.txt?x=1");
            // Each credential header carries the word "secret", so a single DoesNotContain proves
            // that all of them were masked. X-Plain must stay readable.
            request.Headers.Add("Authorization", "Bearer secret-token");
            request.Headers.Add("Proxy-Authorization", "Basic secret-proxy");
            request.Headers.Add("Cookie", "session=secret-cookie");
            request.Headers.Add("X-Plain", "visible");

            await client.SendAsync(request);
            // Under the unsupported platform, this call produces the error event whose LOGLEVEL is
            // checked at the end.
            await client.GetAsync("/api/qualtrics/install");

            // First picks the completion line of the earliest request, the /missing.txt one.
            var done = log.Events.First(e => e.MessageTemplate.Text.StartsWith("HTTP {RequestMethod}"));
            string headers = done.Properties["HEADERS"].ToString();
            Assert.DoesNotContain("secret", headers + done.Properties["COOKIES"]);
            Assert.Contains("visible", headers);
            Assert.Contains("***", headers);
            // Cookie names stay visible even though their values are hidden.
            Assert.Contains("session", done.Properties["COOKIES"].ToString());
            // Property values render as quoted strings, hence the escaped quotes.
            Assert.Equal("\"GET\"", done.Properties["METHOD"].ToString());
            Assert.Equal("\"INFO\"", done.Properties["LOGLEVEL"].ToString());
            var error = log.Events.Single(e => e.RenderMessage().StartsWith("Exception: Unsupported database platform"));
            Assert.Equal("\"ERROR\"", error.Properties["LOGLEVEL"].ToString());
        }
    }
}
