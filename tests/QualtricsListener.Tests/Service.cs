using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace QualtricsListener.Tests
{
    /// <summary>
    /// The service as Program.CreateHostBuilder joins it, with settings laid over appsettings.json.
    /// </summary>
    public class Service : WebApplicationFactory<Startup>
    {
        private readonly Dictionary<string, string?> _settings;

        public Service(params (string Key, string? Value)[] settings)
        {
            _settings = settings.ToDictionary(s => s.Key, s => s.Value);
        }

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.ConfigureAppConfiguration((context, config) => config.AddInMemoryCollection(_settings));
            builder.ConfigureServices(s => s.AddSingleton<IStartupFilter, LoopbackClient>());
        }

        /// <summary>
        /// Gives each request the loopback client address that Kestrel would give it; the test
        /// server leaves it null.
        /// </summary>
        private class LoopbackClient : IStartupFilter
        {
            public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
            {
                app.Use((context, call) =>
                {
                    context.Connection.RemoteIpAddress = IPAddress.Loopback;
                    return call(context);
                });
                next(app);
            };
        }

        /// <summary>
        /// data[0] of a response the service answered with success.
        /// </summary>
        public static async Task<JsonElement> Data(Task<HttpResponseMessage> request)
        {
            HttpResponseMessage response = await request;
            response.EnsureSuccessStatusCode();
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("data")[0];
        }

        /// <summary>
        /// Reads rows back from the SQLite file that a database stand-in plays.
        /// </summary>
        public static List<Dictionary<string, object?>> Rows(string file, string sql)
        {
            using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString());
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            using var reader = command.ExecuteReader();
            var rows = new List<Dictionary<string, object?>>();
            while (reader.Read())
            {
                rows.Add(Enumerable.Range(0, reader.FieldCount).ToDictionary(reader.GetName, i => reader.IsDBNull(i) ? null : reader.GetValue(i), StringComparer.OrdinalIgnoreCase));
            }
            return rows;
        }

        public static FormUrlEncodedContent Notification(string completedDate) => new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["CompletedDate"] = completedDate,
            ["Status"] = "Complete",
            ["ResponseID"] = "R_1a2b3c4d5e6f7g8",
            ["SurveyID"] = "SV_0a1b2c3d4e5f6g7",
            ["BrandID"] = "brand",
            ["Topic"] = "topic",
            ["RecipientID"] = "MLRP_1",
            ["DistributionID"] = "EMD_1"
        });

        /// <summary>
        /// Checks a stored row of Notification's fields and tells whether the save was masked:
        /// then it holds the cut response id and the unlicensed message instead of the body.
        /// </summary>
        public static bool Stored(Dictionary<string, object?> row)
        {
            Assert.Equal("SV_0a1b2c3d4e5f6g7", row["SURVEY_ID"]);
            Assert.Equal("Complete", row["STATUS"]);
            Assert.Equal("brand", row["BRAND_ID"]);
            Assert.Equal("topic", row["TOPIC"]);
            Assert.Equal("EMD_1", row["DISTRIBUTION_ID"]);
            Assert.Equal("2024-01-15 09:30:00", row["COMPLETE_DATE"]);
            Assert.NotNull(row["LOAD_DATE"]);
            var body = JsonDocument.Parse((string)row["QUAL_POST_BODY"]!).RootElement;
            bool masked = (string?)row["RESPONSE_ID"] != "R_1a2b3c4d5e6f7g8";
            if (masked)
            {
                Assert.Equal("R_1a2b3cXXXXXXXX", row["RESPONSE_ID"]);
                Assert.StartsWith("This is an unlicensed product", body.GetProperty("message").GetString());
            }
            else
            {
                Assert.Equal("MLRP_1", body.GetProperty("RecipientID").GetString());
            }
            return masked;
        }

        public static string TempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "qltests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// The repository's root folder, above tests/QualtricsListener.Tests/bin/{configuration}/net10.0.
        /// </summary>
        public static string Root => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", ".."));

        /// <summary>
        /// Posts Notification until the table holds both a masked and an unmasked save (an
        /// unlicensed save is masked at random, about one in three), and answers the ids given.
        /// </summary>
        public static async Task<List<int>> SaveUntilBothOutcomes(HttpClient client, string file)
        {
            var ids = new List<int>();
            for (int i = 0; i < 60 && Rows(file, "SELECT DISTINCT SUBSTR(RESPONSE_ID, 9) FROM QUAL_LISTENER_RESPONSE").Count < 2; i++)
            {
                var answer = await Data(client.PostAsync("/api/qualtrics/response", Notification("2024-01-15 14:30:00")));
                ids.Add(answer.GetProperty("id").GetInt32());
            }
            return ids;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Copies a built program of this repository into a new folder, writes its
        /// appsettings.json there and starts it on the given port, so that Main itself runs.
        /// </summary>
        public static Process StartProgram(string project, string assembly, string appsettings, int port, params string[] args)
        {
            string configuration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar))!);
            string source = Path.Combine(Root, project, "bin", configuration, "net10.0");
            string folder = TempFolder();
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(folder, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target);
            }
            File.WriteAllText(Path.Combine(folder, "appsettings.json"), appsettings);
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true };
            start.ArgumentList.Add(assembly + ".dll");
            start.ArgumentList.Add("--urls");
            start.ArgumentList.Add("http://127.0.0.1:" + port);
            foreach (string arg in args) start.ArgumentList.Add(arg);
            Process process = Process.Start(start)!;
            process.OutputDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            using var client = new HttpClient();
            for (int i = 0; i < 300; i++)
            {
                try
                {
                    client.GetAsync("http://127.0.0.1:" + port + "/").Wait();
                    return process;
                }
                catch (AggregateException)
                {
                    Thread.Sleep(100);
                }
            }
            process.Kill(true);
            throw new TimeoutException(project + " did not start");
        }

        /// <summary>
        /// Asks the program to stop as a service manager does, so that its shutdown path runs.
        /// </summary>
        public static void Stop(Process process)
        {
            Process.Start("kill", "-TERM " + process.Id).WaitForExit();
            if (!process.WaitForExit(30000)) process.Kill(true);
        }
    }

    /// <summary>
    /// Replaces the global Serilog logger with one that keeps every event, enriched as Main
    /// enriches its logger.
    /// </summary>
    public sealed class CapturedLog : ILogEventSink, IDisposable
    {
        public ConcurrentQueue<LogEvent> Events { get; } = new ConcurrentQueue<LogEvent>();

        public CapturedLog()
        {
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .Enrich.FromLogContext()
                .Enrich.With<QualtricsListener.Helpers.LogLevelMapper>()
                .WriteTo.Sink(this)
                .CreateLogger();
        }

        public void Emit(LogEvent logEvent) => Events.Enqueue(logEvent);

        public IEnumerable<string> Messages => Events.Select(e => e.RenderMessage());

        public void Dispose() => Log.CloseAndFlush();
    }
}
