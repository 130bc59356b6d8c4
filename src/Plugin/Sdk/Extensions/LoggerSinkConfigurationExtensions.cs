/*
 * Lets a Serilog configuration write to IikoSink, which forwards events to the given ILog; the
 * sink accepts every level from Verbose upward.
 */
using System;
using Plugin.Sdk.LogEventSinks;
using Resto.Front.Api;
using Serilog;
using Serilog.Configuration;
using Serilog.Events;

namespace Plugin.Sdk.Extensions
{
    public static class LoggerSinkConfigurationExtensions
    {
        public static LoggerConfiguration IikoSink(
            this LoggerSinkConfiguration loggerConfiguration,
            ILog log,
            IFormatProvider? formatProvider = null) =>
           loggerConfiguration.Sink(new IikoSink(formatProvider!, log), LogEventLevel.Verbose);
    }
}
