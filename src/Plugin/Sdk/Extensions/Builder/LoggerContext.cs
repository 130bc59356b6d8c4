/*
 * Registers one Serilog ILogger, built on first resolve from a caller-supplied LoggerConfiguration
 * and writing both to Sentry and to the host log through IikoSink. Building it resolves the
 * constants service, the host operation and integration services and ILog, so those must already
 * be registered. Sentry events carry the caller's tags plus terminal, group, restaurant and
 * front-version tags, read once at build time.
 */
using System;
using System.Collections.Generic;
using Autofac;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Organization;
using Sentry.Serilog;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace Plugin.Sdk.Extensions.Builder
{
	public static class LoggerContext
	{
		public static ContainerBuilder AddLogger(this ContainerBuilder builder,
			Func<LoggerConfiguration> configuration, Func<IComponentContext, Dictionary<string, string>> getTags)
		{
			// getTags runs inside the singleton's delegate, so it is called once, with the
			// resolving context.
			builder.Register(context => ConfigurationLogger(context, configuration, getTags.Invoke(context)))
				.As<ILogger>()
				.SingleInstance();

			return builder;
		}

		private static Logger ConfigurationLogger(IComponentContext context,
			Func<LoggerConfiguration> configuration, Dictionary<string, string> tags)
		{
			var constantsService = context.Resolve<IGeneralConstantsService>();
			var operationService = context.Resolve<IOperationService>();
			var integrationService = context.Resolve<IPluginIntegrationService>();
			var log = context.Resolve<ILog>();

			var terminal = operationService.GetHostTerminal();
			var terminalsGroup = operationService.GetHostTerminalsGroup();
			var restaurant = operationService.GetHostRestaurant();

			// The caller's settings come first; the Verbose minimum level set last replaces the
			// minimum level they set.
			return configuration()
				.WriteTo.Logger(sentryLogger => sentryLogger.WriteTo.Sentry(item =>
				{
					item.Dsn = constantsService.SentryDsn;
					item.SendDefaultPii = true;
					item.StackTraceMode = Sentry.StackTraceMode.Enhanced;
					item.MaxBreadcrumbs = 150;
					item.Environment = PrettifyEnvironment(constantsService.ReleaseType);
					item.Release = constantsService.ReleaseVersion;
					item.MinimumBreadcrumbLevel = LogEventLevel.Debug;
					// Debug and Information are recorded only as breadcrumbs; Warning and above
					// are sent as events.
					item.MinimumEventLevel = LogEventLevel.Warning;
					AddTags(item, tags);
					AddIikoTags(item, terminal, terminalsGroup, restaurant, integrationService);
				}).Filter.ByExcluding(e => e.Properties.ContainsKey("ExcludeFromSentry")))
				.WriteTo.IikoSink(log)
				.MinimumLevel.Verbose()
				.CreateLogger();
		}

		/// <summary>
		/// Any value containing "dev" in any case, such as "Development", gives dev; all others,
		/// such as "Staging", give prod; a null value throws.
		/// </summary>
		private static string PrettifyEnvironment(string environment)
		{
			environment = environment.ToLower();
			if (environment.Contains("dev"))
				return "dev";

			return "prod";
		}

		private static void AddTags(SentrySerilogOptions item, Dictionary<string, string> tags)
		{
			// Add throws on a repeated key, so caller tags must not reuse the names that
			// AddIikoTags adds next.
			foreach (var tag in tags)
				item.DefaultTags.Add(tag.Key, tag.Value);
		}

		private static void AddIikoTags(SentrySerilogOptions item, ITerminal terminal,
			ITerminalsGroup terminalsGroup, IRestaurant restaurant, IPluginIntegrationService integrationService)
		{
			// When the host returns no terminal, group or restaurant, these tags get null values.
			item.DefaultTags.Add("TerminalId", terminal?.Id.ToString());
			item.DefaultTags.Add("TerminalName", terminal?.Name);
			item.DefaultTags.Add("TerminalsGroupId", terminalsGroup?.Id.ToString());
			item.DefaultTags.Add("TerminalsGroupName", terminalsGroup?.Name);
			item.DefaultTags.Add("RestaurantName", restaurant?.Name);
			item.DefaultTags.Add("CompanyName", restaurant?.CompanyName);
			item.DefaultTags.Add("DepartmentId", restaurant?.DepartmentId.ToString());
			item.DefaultTags.Add("FrontVersion", integrationService.GetApplicationVersion());
		}
	}
}
