using Xunit;

namespace QualtricsListener.Tests
{
    public class SqlServerTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets its own new temp
        /// folder and an empty database file.
        /// </summary>
        private readonly string _file = Path.Combine(Service.TempFolder(), "sqlserver.db");

        /// <summary>
        /// These settings are laid over appsettings.json, so the install check reports the file as
        /// its server and qualtrics as its database.
        /// </summary>
        private Service SqlServer() => new Service(
            ("AppSettings:DatabasePlatform", "SqlServer"),
            ("ConnectionStrings:DBConn1", "Data Source=" + _file + ";Database=qualtrics;Integrated Security=true"));

        [Fact]
        public async Task ValidationBeforeInstallNamesTheMissingTable()
        {
            using var service = SqlServer();

            var model = await Service.Data(service.CreateClient().GetAsync("/api/qualtrics/install"));

            var elements = model.GetProperty("elements");
            Assert.False(model.GetProperty("isValid").GetBoolean());
            Assert.Equal(_file, model.GetProperty("server").GetString());
            Assert.Equal("qualtrics", model.GetProperty("database").GetString());
            Assert.True(elements[0].GetProperty("isValid").GetBoolean());
            // The first element passes but the second fails and names the response table, because
            // nothing has been installed in this new file yet.
            Assert.False(elements[1].GetProperty("isValid").GetBoolean());
            Assert.Contains("QUAL_LISTENER_RESPONSE", elements[1].GetProperty("error").GetString());
        }

        [Fact]
        public async Task InstallCreatesTheTableOnceAndValidatesIt()
        {
            using var service = SqlServer();
            var client = service.CreateClient();

            var first = await Service.Data(client.PostAsync("/api/qualtrics/install", null));
            // A second install on the same file must still validate and give the configured
            // comment.
            var second = await Service.Data(client.PostAsync("/api/qualtrics/install", null));

            Assert.True(first.GetProperty("isValid").GetBoolean());
            Assert.True(second.GetProperty("isValid").GetBoolean());
            Assert.Equal("Your database is configured correctly.", second.GetProperty("comment").GetString());
        }

        [Fact]
        public async Task SavesAnswerTheInsertedIdAndAnUnreadableDateIsNotStored()
        {
            using var log = new CapturedLog();
            using var service = SqlServer();
            var client = service.CreateClient();
            await client.PostAsync("/api/qualtrics/install", null);

            var first = await Service.Data(client.PostAsync("/api/qualtrics/response", Service.Notification("15/01/2024 14:30:00")));
            var second = await Service.Data(client.PostAsync("/api/qualtrics/response", Service.Notification("15/01/2024 14:30:00")));
            // The same moment written as yyyy-mm-dd does not parse the way the day-first dates
            // above do, so convert_datetime throws error 241. The save answers id 0, and the error
            // text reaches the captured log.
            var unreadable = await Service.Data(client.PostAsync("/api/qualtrics/response", Service.Notification("2024-01-15 14:30:00")));

            Assert.Equal(new[] { 1000, 1001, 0 }, new[] { first, second, unreadable }.Select(d => d.GetProperty("id").GetInt32()));
            Assert.Contains(log.Messages, m => m.Contains("Conversion failed when converting date and/or time from character string."));
            // These rows are read straight from the SQLite file, bypassing SqlCommand's narrowing
            // to Int32, so the ids come back as Int64.
            var rows = Service.Rows(_file, "SELECT * FROM qual_listener_response ORDER BY qual_post_id");
            Assert.Equal(new long[] { 1000, 1001 }, rows.Select(r => (long)r["qual_post_id"]!));
            // Stored accepts a masked or an unmasked save, so the rows pass whichever outcome the
            // service picked.
            Assert.All(rows, row => Service.Stored(row));
        }
    }
}
