/*
 * Wraps the host's notification, error and warning message calls, filling in the sender label
 * Plugin and a default display time.
 */
using System;
using Resto.Front.Api;

namespace Plugin.Sdk.Extensions
{
    public static class OperationServiceExtensions
    {
        public static void AddNotificationMessage(
            this IOperationService operationService,
            string message,
            TimeSpan? timeout = default)
        {
            // A null timeout, which is the default, becomes five seconds; any explicit value, even
            // TimeSpan.Zero, passes through unchanged. The same holds for the error and warning
            // wrappers.
            operationService.AddNotificationMessage(
                message,
                "Plugin",
                timeout ?? TimeSpan.FromSeconds(5));
        }

        public static void AddErrorMessage(
            this IOperationService operationService,
            string message,
            TimeSpan? timeout = default)
        {
            operationService.AddErrorMessage(
                message,
                "Plugin",
                timeout ?? TimeSpan.FromSeconds(5));
        }

        public static void AddWarningMessage(
            this IOperationService operationService,
            string message,
            TimeSpan? timeout = default)
        {
            operationService.AddWarningMessage(
                message,
                "Plugin",
                timeout ?? TimeSpan.FromSeconds(5));
        }
    }
}
