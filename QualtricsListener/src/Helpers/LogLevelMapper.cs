/*
 * Adds a LOGLEVEL property holding an upper-case level name to each Serilog event. Program removes
 * the standard Level column and stores this value in a LOGLEVEL column instead.
 */
using Serilog.Core;
using Serilog.Events;

namespace QualtricsListener.Helpers
{
    public class LogLevelMapper : ILogEventEnricher
    {
        /// <summary>
        /// Information becomes INFO and Warning becomes WARN. The six cases cover every
        /// LogEventLevel, so the empty string is only a fallback, and AddPropertyIfAbsent leaves an
        /// existing LOGLEVEL in place.
        /// </summary>
        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            var levelString = string.Empty;
            switch (logEvent.Level)
            {
                case LogEventLevel.Debug:
                    levelString = "DEBUG";
                    break;
                case LogEventLevel.Error:
                    levelString = "ERROR";
                    break;
                case LogEventLevel.Fatal:
                    levelString = "FATAL";
                    break;
                case LogEventLevel.Information:
                    levelString = "INFO";
                    break;
                case LogEventLevel.Verbose:
                    levelString = "VERBOSE";
                    break;
                case LogEventLevel.Warning:
                    levelString = "WARN";
                    break;              
            }

            logEvent.AddPropertyIfAbsent(propertyFactory
                .CreateProperty("LogLevel".ToUpper(), levelString, false));
        }
    }
}
