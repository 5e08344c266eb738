/*
 * Checks what happens when GetResponseJSON is on: each saved row may also store the full response
 * fetched from the API at QualtricsBaseURI. One test starts the stub API program with a token and
 * a folder of stored responses. The other points at a free port where nothing listens, so every
 * fetch fails. SaveBothOutcomes installs the objects, saves until both masked and unmasked rows
 * exist, and returns every row.
 */
using System.Text.Json;
using Xunit;

namespace QualtricsListener.Tests
{
    public class ResponseApiTests
    {
        private readonly string _file = Path.Combine(Service.TempFolder(), "oracle.db");

        private Service Fetching(string baseUri, string apiKey) => new Service(
            ("AppSettings:DatabasePlatform", "Oracle"),
            ("AppSettings:GetResponseJSON", "true"),
            ("AppSettings:QualtricsBaseURI", baseUri),
            ("AppSettings:QualtricsApiKey", apiKey),
            ("ConnectionStrings:DBConn1", "Data Source=" + _file + ";User Id=QUALTRICS"));

        private async Task<List<Dictionary<string, object?>>> SaveBothOutcomes(Service service)
        {
            var client = service.CreateClient();
            await client.PostAsync("/api/qualtrics/install", null);
            await Service.SaveUntilBothOutcomes(client, _file);
            return Service.Rows(_file, "SELECT * FROM QUAL_LISTENER_RESPONSE");
        }

        [Fact]
        public async Task SavesStoreTheFullResponseFetchedFromTheApi()
        {
            string folder = Path.Combine(Service.Root, "stubs", "QualtricsApi", "responses");
            int port = Service.FreePort();
            // The stub's ApiToken matches the apiKey given to the host, so the fetches are
            // accepted.
            var api = Service.StartProgram(Path.Combine("stubs", "QualtricsApi"), "QualtricsApi", JsonSerializer.Serialize(new { ApiToken = "token", ResponseFolder = folder }), port);
            try
            {
                using var service = Fetching("http://127.0.0.1:" + port, "token");

                var rows = await SaveBothOutcomes(service);

                // Unmasked rows must store exactly this stored file's text.
                string held = File.ReadAllText(Path.Combine(folder, "SV_0a1b2c3d4e5f6g7", "R_1a2b3c4d5e6f7g8.json"));
                Assert.Contains(rows, row => !Service.Stored(row) && (string?)row["RESPONSE_JSON"] == held);
                Assert.All(rows, row => Assert.NotNull(row["RESPONSE_JSON_DATE"]));
            }
            finally
            {
                // The stub is stopped even when an assertion fails.
                Service.Stop(api);
            }
        }

        [Fact]
        public async Task MaskedSavesStoreTheUnlicensedMessageWithoutAskingTheApiAndFailedCallsStoreNothing()
        {
            // Nothing listens on a port that is only reserved, so every real fetch fails.
            using var service = Fetching("http://127.0.0.1:" + Service.FreePort(), "token");

            var rows = await SaveBothOutcomes(service);

            foreach (var row in rows)
            {
                bool masked = Service.Stored(row);
                // RESPONSE_JSON_DATE is set exactly when the row is masked: masked rows store the
                // unlicensed message without calling the API, and a failed fetch leaves both
                // columns null.
                Assert.Equal(masked, row["RESPONSE_JSON_DATE"] != null);
                if (masked)
                    Assert.StartsWith("This is an unlicensed product", JsonDocument.Parse((string)row["RESPONSE_JSON"]!).RootElement.GetProperty("message").GetString());
                else
                    Assert.Null(row["RESPONSE_JSON"]);
            }
        }
    }
}
