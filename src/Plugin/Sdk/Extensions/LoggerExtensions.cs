/*
 * Returns a logger whose events carry ExcludeFromSentry set to true.
 */
using Serilog;

namespace Plugin.Sdk.Extensions
{
    public static class LoggerExtensions
    {
        public static ILogger WithoutSentry(this ILogger logger) =>
            logger.ForContext("ExcludeFromSentry", true);
    }
}
