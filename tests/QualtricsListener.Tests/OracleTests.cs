/*
 * Runs the Oracle code paths against a database file named in the DBConn1 connection string, then
 * reads that file directly with Service.Rows to check what the host wrote. A GET to the install
 * route only validates the objects, while a POST creates them. Saving and database logging need
 * QUAL_LISTENER_RESPONSE, LOGUSAGE and the QUAL_POST_ID and HITID sequences, so those tests POST
 * to install first. Generated keys are expected to start at 1000 and rise by one, with no gaps.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using QualtricsListener.Services.v1;
using Xunit;

namespace QualtricsListener.Tests
{
    public class OracleTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test evaluates its own path here.
        /// </summary>
        private readonly string _file = Path.Combine(Service.TempFolder(), "oracle.db");

        /// <summary>
        /// The two base settings come first, and any extra pairs, such as a LicenseKey, are
        /// appended after them.
        /// </summary>
        private Service Oracle(params (string, string?)[] more) => new Service(new (string, string?)[]
        {
            ("AppSettings:DatabasePlatform", "Oracle"),
            ("ConnectionStrings:DBConn1", "Data Source=" + _file + ";User Id=QUALTRICS;Password=secret")
        }.Concat(more).ToArray());

        [Fact]
        public async Task ValidationBeforeInstallNamesEachMissingObject()
        {
            using var service = Oracle();

            var model = await Service.Data(service.CreateClient().GetAsync("/api/qualtrics/install"));

            // Keys the elements by name; ToDictionary would throw if two elements shared a name.
            var elements = model.GetProperty("elements").EnumerateArray().ToDictionary(e => e.GetProperty("name").GetString()!);
            Assert.False(model.GetProperty("isValid").GetBoolean());
            Assert.True(elements["Connection"].GetProperty("isValid").GetBoolean());
            // Before install, the connection works but all four objects are reported invalid.
            foreach (string name in new[] { "QUAL_LISTENER_RESPONSE", "LOGUSAGE", "QUAL_POST_ID", "HITID" })
            {
                Assert.False(elements[name].GetProperty("isValid").GetBoolean());
            }
            // Each missing table names itself in its error, while the two sequences leave their
            // error empty.
            Assert.Contains("QUAL_LISTENER_RESPONSE", elements["QUAL_LISTENER_RESPONSE"].GetProperty("error").GetString());
            Assert.Contains("LOGUSAGE", elements["LOGUSAGE"].GetProperty("error").GetString());
            Assert.Empty(elements["QUAL_POST_ID"].GetProperty("error").GetString()!);
            Assert.Empty(elements["HITID"].GetProperty("error").GetString()!);
        }

        [Fact]
        public async Task ValidationOfAConnectionThatFailsAsksToVerifyIt()
        {
            // A folder that does not exist makes the connection itself fail.
            using var service = new Service(("ConnectionStrings:DBConn1", "Data Source=/no/such/folder/oracle.db;User Id=QUALTRICS"));

            var model = await Service.Data(service.CreateClient().GetAsync("/api/qualtrics/install"));

            Assert.False(model.GetProperty("isValid").GetBoolean());
            Assert.StartsWith("Error: ", model.GetProperty("comment").GetString());
            Assert.EndsWith("Verify your database connection for DBConn1 in the appsettings.json file.", model.GetProperty("comment").GetString());
            // Once the connection has failed, no per-object checks are reported at all.
            Assert.Equal(JsonValueKind.Null, model.GetProperty("elements").ValueKind);
        }

        [Fact]
        public async Task InstallCreatesTheObjectsOnceAndValidatesThem()
        {
            using var service = Oracle();
            var client = service.CreateClient();

            var first = await Service.Data(client.PostAsync("/api/qualtrics/install", null));
            // The second POST must succeed as well, so install can be repeated without failing on
            // objects that already exist.
            var second = await Service.Data(client.PostAsync("/api/qualtrics/install", null));

            foreach (var model in new[] { first, second })
            {
                Assert.True(model.GetProperty("isValid").GetBoolean());
                Assert.Equal("Your database is configured correctly.", model.GetProperty("comment").GetString());
                // Five means the connection plus the four objects.
                Assert.Equal(5, model.GetProperty("elements").EnumerateArray().Count(e => e.GetProperty("isValid").GetBoolean()));
            }
            // Exactly two sequences exist after both installs, sorted by name.
            Assert.Equal(new object[] { "HITID", "QUAL_POST_ID" }, Service.Rows(_file, "SELECT SEQUENCE_NAME FROM USER_SEQUENCES ORDER BY 1").Select(r => r["SEQUENCE_NAME"]!));
        }

        [Fact]
        public async Task SavesTakeTheNextKeyAndUnlicensedOnesAreSometimesMasked()
        {
            using var service = Oracle();
            var client = service.CreateClient();
            await client.PostAsync("/api/qualtrics/install", null);

            var ids = await Service.SaveUntilBothOutcomes(client, _file);

            // Keys run without gaps from 1000, e.g. three saves give 1000, 1001, 1002.
            Assert.Equal(Enumerable.Range(1000, ids.Count), ids);
            var rows = Service.Rows(_file, "SELECT * FROM QUAL_LISTENER_RESPONSE ORDER BY QUAL_POST_ID");
            Assert.Equal(ids.Select(id => (long)id), rows.Select(r => (long)r["QUAL_POST_ID"]!));
            // Service.Stored is true for a row that was masked; both kinds must be present.
            var masked = rows.Select(Service.Stored).ToList();
            Assert.Contains(true, masked);
            Assert.Contains(false, masked);
        }

        [Fact]
        public async Task LicenceLookUpsAreRefused()
        {
            using var log = new CapturedLog();
            // The key "LOCAL" makes every lookup a local one, which is refused.
            using var service = Oracle(("AppSettings:LicenseKey", "LOCAL"));

            var licence = await Service.Data(service.CreateClient().GetAsync("/api/qualtrics/license?licenseKey=ABC"));

            Assert.Equal(0, licence.GetProperty("isValid").GetInt32());
            // The refusal names the key that was asked about, here ABC.
            Assert.Contains("ABC", licence.GetProperty("validationError").GetString());
            Assert.False(service.Services.GetRequiredService<IQualtricsLicenseSvc>().isLicenseValid());
            Assert.Contains(log.Messages, m => m.StartsWith("Attempted local validation of license.  Product is NOT licensed.\nLicense key LOCAL"));
        }

        [Fact]
        public async Task DatabaseLoggingWritesEachLineIntoLogUsage()
        {
            // The install host is disposed before the program process starts on the same file.
            using (var service = Oracle())
            {
                await service.CreateClient().PostAsync("/api/qualtrics/install", null);
            }
            string settings = JsonSerializer.Serialize(new
            {
                AppSettings = new { ApplicationName = "LoggingTest", DatabasePlatform = "Oracle", LogMethod = "database", LicenseKey = "TEST" },
                ConnectionStrings = new { DBConn1 = "Data Source=" + _file + ";User Id=QUALTRICS" }
            });
            int port = Service.FreePort();
            var process = Service.StartProgram("QualtricsListener", "QualtricsListener", settings, port);
            using (var client = new HttpClient())
            {
                // The body "not a date" makes the save fail, which produces the ORA-01861 error
                // row checked below.
                var request = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:" + port + "/api/qualtrics/response") { Content = Service.Notification("not a date") };
                // This header must reach the HEADERS column as "***".
                request.Headers.Add("Authorization", "Bearer secret-token");
                await client.SendAsync(request);
            }
            Service.Stop(process);

            var rows = Service.Rows(_file, "SELECT * FROM LOGUSAGE ORDER BY HITID");
            // HITID values run from 1000 without gaps, one per log line.
            Assert.Equal(Enumerable.Range(1000, rows.Count).Select(i => (long)i), rows.Select(r => (long)r["HITID"]!));
            Assert.All(rows, r => Assert.Equal("LoggingTest", r["APPNAME"]));
            Assert.All(rows, r => Assert.NotNull(r["HITDATE"]));
            Assert.Contains(rows, r => (string)r["MESSAGE"]! == "Startup Complete: Version v20241012.1" && (string)r["LOGLEVEL"]! == "INFO");
            Assert.Contains(rows, r => ((string)r["MESSAGE"]!).Contains("ORA-01861") && (string)r["LOGLEVEL"]! == "ERROR");
            // Exactly one completion line exists for the POST.
            var done = rows.Single(r => ((string)r["MESSAGE"]!).StartsWith("HTTP \"POST\""));
            Assert.Equal("POST", done["METHOD"]);
            Assert.Equal("127.0.0.1", done["IP"]);
            Assert.Equal("127.0.0.1:" + port, done["HOST"]);
            Assert.Contains("SavePostBody", (string)done["URL"]!);
            Assert.Contains("\"Authorization\":\"***\"", (string)done["HEADERS"]!);
            // The shutdown line must still reach the table after Stop.
            Assert.Contains(rows, r => ((string)r["MESSAGE"]!).StartsWith("Application is shutting down"));
        }
    }
}
