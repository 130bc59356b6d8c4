/*
 * Runs an example plugin on the SDK. The constructor builds an Autofac container from the host's
 * services, the constants below, a logger, and the services, handlers, workers and processors
 * found in this assembly and the SDK's. It then pre-creates the types marked [Precreation] and
 * runs the plugin. Run signs in, raises a run count kept in a settings file, reports a metric and
 * shows a notification. Handlers, workers and registered processors hang on one
 * CompositeDisposable, which Dispose releases after Stop and before the container.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using Autofac;
using LazyCache;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Extensions.Builder;
using Plugin.Sdk.Extensions.Container;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Serilog;

namespace SamplePlugin
{
    public class SampleConstantsService : IGeneralConstantsService
    {
        /// <summary>
        /// IikoUserPin hands this PIN to the SDK to sign in with; Program adds the cashier under
        /// the same PIN, so resolving ICredentials succeeds.
        /// </summary>
        public const string CashierPin = "1234";

        public int PluginLicenseModuleId => 0;
        public string IikoUserPin => CashierPin;
        public string SentryDsn => Environment.GetEnvironmentVariable("SAMPLE_PLUGIN_SENTRY_DSN") ?? string.Empty;
        public string ElkUrl => string.Empty;
        public string ReleaseVersion => "1.0.0";
        public string ReleaseType => "Development";
        public string ProjectName => "SamplePlugin";
        public string AppMetricaToken => Environment.GetEnvironmentVariable("SAMPLE_PLUGIN_APPMETRICA_TOKEN") ?? string.Empty;
    }

    public class SampleSettings
    {
        public int RunCount { get; set; }
    }

    /// <summary>
    /// RegisterServices registers this under BaseConfigurationService&lt;SampleSettings&gt;, one
    /// instance per container. It has no [Precreation], so it is created only when Run resolves it.
    /// </summary>
    public class SampleSettingsService : BaseConfigurationService<SampleSettings>
    {
        public SampleSettingsService(IPluginIntegrationService integrationService, IAppCache appCache, ILogger logger)
            : base(integrationService, appCache, logger)
        {
        }

        protected override string BaseConfigFileName => "SampleSettings.base.xml";
        protected override string ConfigFileName => "SampleSettings.xml";
        protected override SampleSettings GetDefaultConfig() => new SampleSettings();
    }

    /// <summary>
    /// CreateAllWithPrecreationAttribute creates this at start, so its start line is logged without
    /// anything resolving it. AddAndRegisterWorkers ties it to the subscription, and disposing the
    /// subscription calls Dispose.
    /// </summary>
    [Precreation]
    public sealed class SampleWorker : IWorker
    {
        private readonly ILogger _logger;

        public SampleWorker(ILogger logger)
        {
            _logger = logger;
            _logger.Information("Sample worker started.");
        }

        public void Dispose() => _logger.Information("Sample worker stopped.");
    }

    [Precreation]
    public sealed class SamplePaymentProcessor : IPaymentProcessor
    {
    }

    [Precreation]
    public sealed class SampleChequeTaskProcessor : IChequeTaskProcessor
    {
    }

    public sealed class SampleFrontPlugin : IFrontPlugin, IDisposable
    {
        private readonly CompositeDisposable _subscription = new CompositeDisposable();
        private IContainer _container = null!;

        public SampleFrontPlugin()
        {
            var pluginAssembly = typeof(SampleFrontPlugin).Assembly;
            var sdkAssembly = typeof(IFrontPlugin).Assembly;

            // The order of steps matters. Configuration runs through AddPluginConfigurations
            // before Build, so IAppCache is there for the settings service. The locator callback
            // stores the container before pre-creation and RunPlugin, so Dispose can reach it.
            new ContainerBuilder()
                .AddIiko()
                .AddGeneralConstantsService<SampleConstantsService>()
                .AddLogger(() => new LoggerConfiguration(), GetTags)
                .RegisterServices(pluginAssembly)
                .RegisterServices(sdkAssembly)
                .AddAndRegisterHandlers(pluginAssembly, _subscription)
                .AddAndRegisterHandlers(sdkAssembly, _subscription)
                .AddAndRegisterWorkers(pluginAssembly, _subscription)
                .AddAndRegisterPaymentProcessors(pluginAssembly, _subscription)
                .AddAndRegisterChequeTaskProcessor(pluginAssembly, _subscription)
                .AddPluginConfigurations(this)
                .Build()
                .SetContainerToLocator(container => _container = container)
                .CreateAllWithPrecreationAttribute()
                .RunPlugin(this, _subscription);
        }

        public void Configuration(ContainerBuilder builder) =>
            builder.Register(context => new CachingService()).As<IAppCache>().SingleInstance();

        public void Run(IContainer container, CompositeDisposable subscription)
        {
            var logger = container.Resolve<ILogger>();
            // AddIiko signs in with IikoUserPin on resolve. A PIN that matches no user makes the
            // resolve throw rather than give null.
            logger.Information("Signed in by the constants' PIN: {SignedIn}", container.Resolve<ICredentials>() != null);

            var settingsService = container.Resolve<BaseConfigurationService<SampleSettings>>();
            subscription.Add(settingsService.Changed.Subscribe(
                settings => logger.Information("Settings changed, run count {RunCount}", settings.RunCount)));
            // With no settings file anywhere, Get gives the default RunCount 0, so the first run
            // saves 1; each later run in the same directory adds one.
            var runCount = settingsService.Get().RunCount + 1;
            settingsService.Save(new SampleSettings { RunCount = runCount });

            // The SDK reports the key in upper snake case, so this is written as PLUGIN_STARTED.
            container.Resolve<IPluginMetricService>().ReportEvent("PluginStarted", new { RunCount = runCount });
            container.Resolve<IOperationService>().AddNotificationMessage($"Sample plugin started, run {runCount}");
        }

        public void Stop(IContainer container) => container.Resolve<ILogger>().Information("Sample plugin stopped.");

        public Dictionary<string, string> GetTags(IComponentContext context) =>
            new Dictionary<string, string> { ["Plugin"] = "SamplePlugin" };

        public void Dispose()
        {
            // Stop resolves the logger, so it must run while the container is alive. Disposing the
            // subscription next stops the worker and handlers before the container goes.
            Stop(_container);
            _subscription.Dispose();
            _container.Dispose();
        }
    }
}
