/*
 * Starts the service. Main reads appsettings.json, builds the global Serilog logger, then builds
 * and runs the web host configured by Startup. Logs go to the LOGUSAGE table through the Oracle
 * sink when LogMethod is database and DatabasePlatform is oracle, and to a timestamped file
 * otherwise. Both branches share the same enrichers. The logger must be assigned before
 * CreateHostBuilder runs, because UseSerilog there picks up the static Log.Logger. The finally
 * block flushes it when the host stops or fails.
 */
using QualtricsListener.Services.v1;
using Serilog;
using Serilog.Sinks.Oracle.Columns;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;

namespace QualtricsListener
{
    class Program
    {
        private readonly IQualtricsSvc _qual;

        public Program(IQualtricsSvc qual) 
        { 
             _qual = qual;
        }

        public static async Task Main(string[] args)
        {
            string asmver = "v20241012.1";
            // The file is not optional, so a missing appsettings.json throws here, before any
            // logger exists and outside the try block below.
            var config = new ConfigurationBuilder().AddJsonFile("appsettings.json").Build();

            //Setup Serilog
            ColumnOptions columnOptions = new ColumnOptions
            {
                AdditionalDataColumns = new List<DataColumn> 
                {
                    new DataColumn("LogLevel".ToUpper(), typeof(string)),
                    new DataColumn("AppName".ToUpper(), typeof(string)),
                    new DataColumn("Host".ToUpper(), typeof(string)),
                    new DataColumn("UserName".ToUpper(), typeof(string)),
                    new DataColumn("Scheme".ToUpper(), typeof(string)),
                    new DataColumn("Method".ToUpper(), typeof(string)),
                    new DataColumn("Protocol".ToUpper(), typeof(string)),
                    new DataColumn("QueryString".ToUpper(), typeof(string)),
                    new DataColumn("Headers".ToUpper(), typeof(string)),
                    new DataColumn("AuditID".ToUpper(), typeof(string)),
                    new DataColumn("IP".ToUpper(), typeof(string)),
                    new DataColumn("URL".ToUpper(), typeof(string))
                }    
            };

            //Remove standard columns not part of LOGUSAGE table
            columnOptions.Store.Remove(StandardColumn.Properties); 
            columnOptions.Store.Remove(StandardColumn.MessageTemplate);
            columnOptions.Store.Remove(StandardColumn.LogEvent);
            // The level is stored instead as text in the LOGLEVEL column that LogLevelMapper
            // fills.
            columnOptions.Store.Remove(StandardColumn.Level);

            //Set standard column mappings
            columnOptions.Id.ColumnName = "HITID";
            // Each additional column is filled from the event property with the same upper-case
            // name, such as HOST pushed by LogContextMiddleware.
            columnOptions.TimeStamp.ColumnName = "HITDATE";
            columnOptions.Message.ColumnName = "MESSAGE";
            columnOptions.Exception.ColumnName = "ERRORMESSAGE";

            //Determine logging location
            string LogMethod = config.GetSection("AppSettings:LogMethod").Value ?? "file";
            // Missing keys fall back to file logging and an empty platform. Both are compared in
            // lower case, so "Database" with "ORACLE" also selects the table.
            string DatabasePlatform = config.GetSection("AppSettings:DatabasePlatform").Value ?? String.Empty;
            // Only the Oracle branch reads this; a missing entry leaves it null.
            string connString = config.GetSection("ConnectionStrings:DBConn1").Value;
            string loglocation = String.Empty;
                        
            if (LogMethod.ToLower() == "database" && DatabasePlatform.ToLower() == "oracle")
            {
                loglocation = "LOGUSAGE (Oracle Database)";
                // FromLogContext is registered before the WithProperty defaults, and both add a
                // property only when it is absent. Values pushed for a request therefore win, and
                // the empty defaults fill the columns for events logged outside a request, such as
                // the startup messages.
                Log.Logger = new LoggerConfiguration()
                    .ReadFrom.Configuration(config)
                    .Enrich.FromLogContext()
                    .Enrich.With<QualtricsListener.Helpers.LogLevelMapper>()
                    .Enrich.WithProperty("AppName".ToUpper(), config.GetSection("AppSettings:ApplicationName").Value, true)
                    .Enrich.WithProperty("UserName".ToUpper(), "Anonymous", true)
                    .Enrich.WithProperty("Host".ToUpper(), "", true)
                    .Enrich.WithProperty("Scheme".ToUpper(), "", true)
                    .Enrich.WithProperty("Method".ToUpper(), "", true)
                    .Enrich.WithProperty("Protocol".ToUpper(), "", true)
                    .Enrich.WithProperty("QueryString".ToUpper(), "", true)
                    .Enrich.WithProperty("Headers".ToUpper(), "", true)
                    .Enrich.WithProperty("AuditID".ToUpper(), "", true)
                    .Enrich.WithProperty("IP".ToUpper(), "", true)
                    .Enrich.WithProperty("URL".ToUpper(), "", true)
                    .WriteTo.Oracle(cfg =>
                    {
                        // Events are written in batches rather than one at a time, which is why
                        // the CloseAndFlush call in finally is needed to write the last batch.
                        return cfg
                            .WithSettings(connString, "LOGUSAGE", null, columnOptions)
                            .UseBurstBatch(true, 1000, true, 500)
                            .CreateSink();
                    }).CreateLogger();
            }
            else
            {
                // The temp folder is used when AppSettings:LogDirectory is missing or set to
                // "default".
                string defaultlogfolder = System.IO.Path.GetTempPath();
                string logfolder = config.GetSection("AppSettings:LogDirectory").Value;
                if (logfolder == null || logfolder == "default") 
                { 
                    logfolder = defaultlogfolder; 
                }

                // A timestamp in the file name gives each start its own file, e.g.
                // QIntegrate_20240115_093000.log, joined with the system's own path separator.
                loglocation = System.IO.Path.Combine(logfolder, "QIntegrate_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".log");
                // The output template has only the timestamp, the three-letter level, the message
                // and the exception, so the enriched request properties do not appear in the file.
                // 1073741824 bytes is 1 GiB (1024 × 1024 × 1024), the size cap for this file.
                Log.Logger = new LoggerConfiguration()
                    .ReadFrom.Configuration(config)
                    .Enrich.FromLogContext()
                    .Enrich.With<QualtricsListener.Helpers.LogLevelMapper>()
                    .Enrich.WithProperty("AppName".ToUpper(), config.GetSection("AppSettings:ApplicationName").Value, true)
                    .Enrich.WithProperty("UserName".ToUpper(), "Anonymous", true)
                    .Enrich.WithProperty("Host".ToUpper(), "", true)
                    .Enrich.WithProperty("Scheme".ToUpper(), "", true)
                    .Enrich.WithProperty("Method".ToUpper(), "", true)
                    .Enrich.WithProperty("Protocol".ToUpper(), "", true)
                    .Enrich.WithProperty("QueryString".ToUpper(), "", true)
                    .Enrich.WithProperty("Headers".ToUpper(), "", true)
                    .Enrich.WithProperty("AuditID".ToUpper(), "", true)
                    .Enrich.WithProperty("IP".ToUpper(), "", true)
                    .Enrich.WithProperty("URL".ToUpper(), "", true)
                    .WriteTo.File(
                        path: loglocation,
                        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                        fileSizeLimitBytes: 1073741824)
                    .CreateLogger();
            }

            // Serilog reports its own internal failures, such as a sink that cannot write, through
            // SelfLog. Here each report breaks into the debugger and the message text is not
            // stored.
            Serilog.Debugging.SelfLog.Enable(msg =>
            {
                Debugger.Break();
            });

            try
            {

                //MAIN APP CODE
                Log.Information("Startup Complete: Version " + asmver);
                // This case already fell back to file logging above; the message records that in
                // the log.
                if (LogMethod.ToLower() == "database" && DatabasePlatform.ToLower()!="oracle")
                {
                    Log.Information("Database logging not available for this platform.  Logging to file.");
                }
                // Run blocks until the host shuts down, and exceptions thrown while building or
                // starting it are caught below.
                CreateHostBuilder(args).Build().Run();

            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Startup Failed: Version " + asmver);
            }
            finally
            {
                Log.CloseAndFlush();
            }
        }


        /// <summary>
        /// UseSerilog without arguments sends framework logging through the static Log.Logger set
        /// in Main; Startup supplies the services and the request pipeline.
        /// </summary>
        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .UseSerilog()
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    webBuilder.UseStartup<Startup>();
                });
    }
}
