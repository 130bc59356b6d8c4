/*
 * Serilog sink that forwards the rendered text of each event to the host's ILog. Information goes
 * to Info, Verbose and Debug go to Info with a prefix, Error and Fatal go to Error, and Warning
 * goes to Warn.
 */
using System;
using Resto.Front.Api;
using Serilog.Core;
using Serilog.Events;

namespace Plugin.Sdk.LogEventSinks
{
    public class IikoSink : ILogEventSink
    {
        private readonly IFormatProvider _formatProvider;
        private readonly ILog _log;

        public IikoSink(IFormatProvider formatProvider, ILog log)
        {
            _formatProvider = formatProvider;
            _log = log;
        }

        public void Emit(LogEvent logEvent)
        {
            // Property values are rendered with the format provider given at construction.
            var renderMessage = logEvent.RenderMessage(_formatProvider);

            // Only Error and Fatal pass the exception along; the other levels drop it and keep
            // just the text.
            if (logEvent.Level == LogEventLevel.Error && logEvent.Exception != null)
            {
                _log.Error(renderMessage, logEvent.Exception);

                return;
            }

            // Reached only for an Error event that has no exception.
            if (logEvent.Level == LogEventLevel.Error)
            {
                _log.Error(renderMessage);
            }
            else if (logEvent.Level == LogEventLevel.Information)
            {
                _log.Info(renderMessage);
            }
            else if (logEvent.Level == LogEventLevel.Verbose)
            {
                _log.Info("[VERBOSE] " + renderMessage);
            }
            else if (logEvent.Level == LogEventLevel.Debug)
            {
                _log.Info("[DEBUG] " + renderMessage);
            }
            else if (logEvent.Level == LogEventLevel.Fatal)
            {
                _log.Error("[FATAL] " + renderMessage, logEvent.Exception);
            }
            else
            {
                // Warning is the only LogEventLevel left at this point, so it lands in Warn.
                _log.Warn(renderMessage);
            }
        }
    }
}
