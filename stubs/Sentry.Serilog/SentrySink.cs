// Stand-in for the Serilog sink for Sentry (not served here): it hands each event on to the served
// Sentry package, initialised with the options that the logger's configuration gives.
using System;
using Sentry;
using Sentry.Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Sentry.Serilog
{
    public class SentrySerilogOptions : SentryOptions
    {
        public LogEventLevel MinimumBreadcrumbLevel { get; set; } = LogEventLevel.Information;

        public LogEventLevel MinimumEventLevel { get; set; } = LogEventLevel.Error;
    }

    /// <summary>
    /// Sends each event at or above MinimumEventLevel to Sentry, and records each at or above
    /// MinimumBreadcrumbLevel as a breadcrumb for the events that follow.
    /// </summary>
    internal sealed class SentrySink : ILogEventSink, IDisposable
    {
        private readonly SentrySerilogOptions _options;
        private readonly IDisposable _sentry;

        public SentrySink(SentrySerilogOptions options)
        {
            _options = options;
            // An empty DSN leaves Sentry off.
            _sentry = SentrySdk.Init(options);
        }

        public void Emit(LogEvent logEvent)
        {
            var message = logEvent.RenderMessage();

            if (logEvent.Level >= _options.MinimumEventLevel)
            {
                SentrySdk.CaptureEvent(new SentryEvent(logEvent.Exception)
                {
                    Message = message,
                    Level = ToSentryLevel(logEvent.Level)
                });
            }

            if (logEvent.Level >= _options.MinimumBreadcrumbLevel)
            {
                SentrySdk.AddBreadcrumb(message, level: ToBreadcrumbLevel(logEvent.Level));
            }
        }

        public void Dispose() => _sentry.Dispose();

        private static SentryLevel ToSentryLevel(LogEventLevel level) => level switch
        {
            LogEventLevel.Fatal => SentryLevel.Fatal,
            LogEventLevel.Error => SentryLevel.Error,
            LogEventLevel.Warning => SentryLevel.Warning,
            LogEventLevel.Information => SentryLevel.Info,
            _ => SentryLevel.Debug
        };

        private static BreadcrumbLevel ToBreadcrumbLevel(LogEventLevel level) => level switch
        {
            LogEventLevel.Fatal => BreadcrumbLevel.Fatal,
            LogEventLevel.Error => BreadcrumbLevel.Error,
            LogEventLevel.Warning => BreadcrumbLevel.Warning,
            LogEventLevel.Information => BreadcrumbLevel.Info,
            _ => BreadcrumbLevel.Debug
        };
    }
}

namespace Serilog
{
    public static class SentrySinkExtensions
    {
        public static LoggerConfiguration Sentry(this LoggerSinkConfiguration loggerConfiguration,
            Action<SentrySerilogOptions> configureOptions)
        {
            var options = new SentrySerilogOptions();
            configureOptions(options);
            return loggerConfiguration.Sink(new SentrySink(options));
        }
    }
}
