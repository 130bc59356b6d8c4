/*
 * Checks the SDK's container extensions, logger, processor registration, handlers, settings
 * service and metric service against FrontHost. Most checks read what the host writes to standard
 * output and the files left in the test's data directory. Each test composes its own container
 * through HostTest.Compose and adds only the registrations it exercises. Handlers, workers and
 * processors are tied to the base class's Subscription, so disposing it shows what they release.
 * One test runs the sample plugin's entry point end to end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using Autofac;
using Autofac.Core;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Extensions.Builder;
using Plugin.Sdk.Extensions.Container;
using Plugin.Sdk.Handlers;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using SamplePlugin;
using Sentry;
using Serilog;
using Xunit;

namespace Plugin.Sdk.Tests
{
    public class PluginTests : HostTest
    {
        [Fact]
        public void AddIiko_ResolvesHostServices_AndSignsInByTheConstantsPin()
        {
            // Compose applies AddIiko, so each host service resolves to the very object that
            // HostTest's Host.Start put in PluginContext.
            using var container = Compose();

            Assert.Same(PluginContext.Log, container.Resolve<ILog>());
            Assert.Same(PluginContext.Services, container.Resolve<IServiceProvider>());
            Assert.Same(PluginContext.Licensing, container.Resolve<ILicensingService>());
            Assert.Same(PluginContext.Operations, container.Resolve<IOperationService>());
            Assert.Same(PluginContext.Integration, container.Resolve<IPluginIntegrationService>());
            Assert.Same(PluginContext.Notifications, container.Resolve<INotificationService>());
            Assert.NotNull(container.Resolve<ICredentials>());

            // ICredentials is signed in again on each resolve, so a PIN changed after Build takes
            // effect. Here "0000" matches no user: the resolve fails with Autofac's
            // DependencyResolutionException, and the SDK logs an error line that names the PIN.
            TestConstants.Pin = "0000";
            Assert.Throws<DependencyResolutionException>(() => container.Resolve<ICredentials>());
            Assert.Contains("[ERROR] Не найден пользователь с пином \"0000\".", Output);

            // A null PIN is logged as the "<user-pin>" placeholder instead.
            TestConstants.Pin = null;
            Assert.Throws<DependencyResolutionException>(() => container.Resolve<ICredentials>());
            Assert.Contains("пином \"<user-pin>\"", Output);
        }

        [Fact]
        public void AddGeneralConstantsService_ServesOneInstance()
        {
            using var container = Compose();

            Assert.IsType<TestConstants>(container.Resolve<IGeneralConstantsService>());
            Assert.Same(container.Resolve<IGeneralConstantsService>(), container.Resolve<IGeneralConstantsService>());
        }

        [Fact]
        public void AddPluginConfigurations_RunsThePluginsConfigurationOnTheSameBuilder()
        {
            var builder = new ContainerBuilder();

            // AddPluginConfigurations returns the builder it was given after running
            // TestPlugin.Configuration on it, so ITestService is registered once the builder is
            // built.
            Assert.Same(builder, builder.AddPluginConfigurations(new TestPlugin()));
            Assert.True(builder.Build().IsRegistered<ITestService>());
        }

        [Fact]
        public void WorkersAndHandlers_AreSingleInstances_AddedToTheSubscriptionOnFirstResolve()
        {
            using var container = Compose(builder => builder
                .AddAndRegisterWorkers(TestAssembly, Subscription)
                .AddAndRegisterHandlers(SdkAssembly, Subscription));

            var worker = container.Resolve<TestWorker>();
            Assert.Same(worker, container.Resolve<TestWorker>());
            container.Resolve<PluginStateHandler>();
            // One worker and one handler have been resolved, and resolving the same single worker
            // again added nothing, so the count is 2.
            Assert.Equal(2, Subscription.Count);
            Assert.Contains("[INFO] Worker \"TestWorker\" was registered.", Output);
            Assert.Contains("[INFO] Handler \"PluginStateHandler\" was registered.", Output);

            Subscription.Dispose();
            Assert.True(worker.Disposed);
        }

        [Fact]
        public void Processors_AreRegisteredWithTheHost_AndRefusalsAreLogged()
        {
            // The host stand-in holds no licence, so it refuses both.
            using (var container = Compose(builder => builder
                .AddAndRegisterPaymentProcessors(typeof(SamplePaymentProcessor).Assembly, Subscription)
                .AddAndRegisterChequeTaskProcessor(typeof(SamplePaymentProcessor).Assembly, Subscription)))
            {
                // Resolving makes the SDK offer each processor to the host. FrontHost throws
                // LicenseRestrictionException, which the SDK logs at INFO level, and nothing joins
                // the subscription.
                container.Resolve<SamplePaymentProcessor>();
                container.Resolve<SampleChequeTaskProcessor>();
                Assert.Empty(Subscription);
                Assert.Contains("[INFO] Payment processor \"SamplePaymentProcessor\" wasn't registered.", Output);
                Assert.Contains("[INFO] Cheque processor \"SampleChequeTaskProcessor\" wasn't registered.", Output);
            }

            var handle = new BooleanDisposable();
            // The host is restarted with operations whose registrations return this handle. The
            // SDK then logs the processor as registered and adds the handle to Subscription, so
            // disposing the subscription disposes the handle.
            Host.Start(TestOperations.Create(Host, () => handle));
            using (var container = Compose(builder => builder
                .AddAndRegisterChequeTaskProcessor(typeof(SamplePaymentProcessor).Assembly, Subscription)))
            {
                container.Resolve<SampleChequeTaskProcessor>();
                Assert.Contains("[INFO] Cheque processor \"SampleChequeTaskProcessor\" was registered.", Output);
                Subscription.Dispose();
                Assert.True(handle.IsDisposed);
            }

            // A registration that throws PaymentSystemRegistrationException is logged as "already
            // registered" rather than failing the resolve.
            Host.Start(TestOperations.Create(Host, () => throw new PaymentSystemRegistrationException("twice")));
            // This uses a fresh CompositeDisposable because Subscription was disposed above, and
            // Rx disposes at once anything added to a disposed composite.
            using (var container = Compose(builder => builder
                .AddAndRegisterPaymentProcessors(typeof(SamplePaymentProcessor).Assembly, new CompositeDisposable())))
            {
                container.Resolve<SamplePaymentProcessor>();
                Assert.Contains("[INFO] Payment processor \"SamplePaymentProcessor\" already registered.", Output);
            }
        }

        [Fact]
        public void RegisterServices_RegistersServicesByName_AndConfigurationServicesAsTheirBase()
        {
            using var container = Compose(builder => builder.RegisterServices(TestAssembly).RegisterServices(SdkAssembly));

            // Plain services get a new instance on each resolve, while a configuration service is
            // one instance under its base type.
            Assert.NotSame(container.Resolve<ITestService>(), container.Resolve<ITestService>());
            Assert.Same(container.Resolve<BaseConfigurationService<TestSettings>>(),
                container.Resolve<BaseConfigurationService<TestSettings>>());
            Assert.IsType<PluginMetricService>(container.Resolve<IPluginMetricService>());
        }

        [Theory]
        [InlineData("Development", "dev")]
        [InlineData("Release", "prod")]
        public void Logger_WritesToTheTerminalLogAndToSentry_WithoutSentryOnlyToTheTerminalLog(
            string releaseType, string environment)
        {
            // The .invalid domain never resolves. The event processor below drops every event by
            // returning null, so nothing is sent, yet the test still sees each event.
            TestConstants.Dsn = "https://key@sentry.invalid/1";
            TestConstants.Type = releaseType;
            using var container = Compose();
            var logger = container.Resolve<ILogger>();
            var events = new List<SentryEvent>();
            SentrySdk.ConfigureScope(scope => scope.AddEventProcessor(sentryEvent =>
            {
                events.Add(sentryEvent);
                return null!;
            }));

            logger.Debug("Step {Step}", 1);
            logger.Warning("Step {Step}", 2);
            logger.WithoutSentry().Warning("Step {Step}", 3);

            // Debug reaches the terminal log as INFO with a prefix and reaches Sentry only as a
            // breadcrumb; Warning is sent as an event. WithoutSentry keeps step 3 out of Sentry,
            // though it still reaches the terminal log, so exactly one event is seen.
            Assert.Contains("[INFO] [DEBUG] Step 1", Output);
            Assert.Contains("[WARN] Step 2", Output);
            Assert.Contains("[WARN] Step 3", Output);
            var sent = Assert.Single(events);
            Assert.Equal("Step 2", sent.Message!.Message);
            Assert.Equal(SentryLevel.Warning, sent.Level);
            // ReleaseType sets the environment, Development to "dev" and Release to "prod"; the
            // release is ReleaseVersion.
            Assert.Equal(environment, sent.Environment);
            Assert.Equal("1.2.3", sent.Release);
            Assert.Contains(sent.Breadcrumbs, breadcrumb => breadcrumb.Message == "Step 1");
            var terminal = Host.GetHostTerminal();
            // The "Plugin" tag comes from the tags delegate given to AddLogger; the other tags are
            // read from the host.
            Assert.Equal("Tests", sent.Tags["Plugin"]);
            Assert.Equal(terminal.Id.ToString(), sent.Tags["TerminalId"]);
            Assert.Equal("Terminal 1", sent.Tags["TerminalName"]);
            Assert.Equal("Main hall", sent.Tags["TerminalsGroupName"]);
            Assert.Equal("Restaurant", sent.Tags["RestaurantName"]);
            Assert.Equal("Company", sent.Tags["CompanyName"]);
            Assert.Equal(Host.GetHostRestaurant().DepartmentId.ToString(), sent.Tags["DepartmentId"]);
            Assert.Equal(Host.GetApplicationVersion(), sent.Tags["FrontVersion"]);
        }

        [Fact]
        public void Start_PrecreatesMarkedTypes_RunsThePlugin_ThenLogsTheStart()
        {
            var directory = Path.Combine(DataDirectory, "sample");

            // This runs the sample's top-level program with the directory as its argument. It
            // starts its own FrontHost there, which replaces Host in PluginContext for the rest of
            // this test, including the container composed at the end.
            typeof(SampleFrontPlugin).Assembly.EntryPoint!.Invoke(null, new object[] { new[] { directory } });

            // PluginStateHandler comes from the SDK assembly and the other three from the sample.
            // SampleSettingsService has no [Precreation] and is created only when Run resolves it.
            foreach (var type in new[] { "PluginStateHandler", "SampleWorker", "SamplePaymentProcessor", "SampleChequeTaskProcessor" })
                Assert.Contains($"An object of type \"{type}\" was pre-created automatically.", Output);
            Assert.DoesNotContain("\"SampleSettingsService\" was pre-created", Output);
            // Run's notification comes before the start line, so the start is logged only after
            // Run has run.
            Assert.True(Output.IndexOf("[NOTIFICATION] Plugin: Sample plugin started, run 1 (5 s)")
                < Output.IndexOf("[INFO] Start project:\"SamplePlugin\", version:\"1.0.0\", env:\"Development\""));
            // LockScreen is the last screen the program shows, and RunCount is 1 because the
            // directory is new.
            Assert.Contains("<CurrentScreen>LockScreen</CurrentScreen>", File.ReadAllText(Path.Combine(directory, "configs", "plugin_state.xml")));
            Assert.Contains("<RunCount>1</RunCount>", File.ReadAllText(Path.Combine(directory, "configs", "SampleSettings.xml")));
            Assert.StartsWith("PLUGIN_STARTED {", File.ReadAllText(Path.Combine(directory, "data", "appmetrica_events.log")));

            // A marked type registered only under its base is created too.
            using var container = Compose(builder => builder.RegisterServices(TestAssembly)).CreateAllWithPrecreationAttribute();
            Assert.Contains("An object of type \"TestSettingsService\" was pre-created automatically.", Output);
        }

        [Fact]
        public void PluginStateHandler_SavesLockScreenAtStart_AndEachScreenShown_UntilDisposed()
        {
            // Resolving the handler saves LockScreen at once and then saves each shown screen.
            // Once Subscription is disposed, shown screens no longer reach the file.
            using var container = Compose(builder => builder.AddAndRegisterHandlers(SdkAssembly, Subscription));
            var statePath = Path.Combine(Host.GetConfigsDirectoryPath(), "plugin_state.xml");
            string CurrentScreen() => File.ReadAllText(statePath).GetObjectFromXml<PluginStateHandler.PluginState>()!.CurrentScreen;

            container.Resolve<PluginStateHandler>();
            Assert.Equal("LockScreen", CurrentScreen());
            Host.ShowScreen(new OrderScreen());
            Assert.Equal("OrderScreen", CurrentScreen());

            Subscription.Dispose();
            Host.ShowScreen(new LockScreen());
            Assert.Equal("OrderScreen", CurrentScreen());
        }

        [Fact]
        public void Settings_GetCaches_AndSaveWritesRefreshesAndNotifies()
        {
            using var container = Compose(builder => builder.RegisterServices(TestAssembly));
            var service = container.Resolve<BaseConfigurationService<TestSettings>>();
            var changes = new List<TestSettings>();
            using var changed = service.Changed.Subscribe(changes.Add);

            var loaded = service.Get();
            // Get keeps handing back the same loaded instance until a Save.
            Assert.Same(loaded, service.Get());

            var saved = new TestSettings { Name = "saved" };
            service.Save(saved);
            // Save makes the given instance the current one and emits it on Changed. It also
            // writes it to the configs directory and to the backup, which TestSettingsService
            // places in the data directory.
            Assert.Same(saved, service.Get());
            Assert.Same(saved, changes.Last());
            Assert.Equal("saved", File.ReadAllText(Path.Combine(Host.GetConfigsDirectoryPath(), "TestSettings.xml"))
                .GetObjectFromXml<TestSettings>()!.Name);
            Assert.Equal("saved", File.ReadAllText(Path.Combine(Host.GetDataStorageDirectoryPath(), "TestSettings.xml"))
                .GetObjectFromXml<TestSettings>()!.Name);

            // The same config saved again is no change.
            var count = changes.Count;
            // Saving the same instance again emits nothing.
            service.Save(saved);
            Assert.Equal(count, changes.Count);
        }

        [Fact]
        public void Settings_LoadPrefersTheBackup_ThenTheConfigsDirectory_ThenTheBaseFile_ThenTheDefault()
        {
            using var container = Compose(builder => builder.RegisterServices(TestAssembly));
            var service = container.Resolve<BaseConfigurationService<TestSettings>>();
            var configPath = Path.Combine(Host.GetConfigsDirectoryPath(), "TestSettings.xml");
            var backupPath = Path.Combine(Host.GetDataStorageDirectoryPath(), "TestSettings.xml");
            var basePath = Path.Combine(AppContext.BaseDirectory, "TestSettings.base.xml");

            // With no file anywhere, Load gives the default and writes it to both the config file
            // and the backup.
            Assert.Equal("default", service.Load().Name);
            Assert.True(File.Exists(configPath) && File.Exists(backupPath));

            File.Delete(configPath);
            File.Delete(backupPath);
            // The base file sits in the run's output directory, which every test shares, so
            // finally removes it even when the assertion fails.
            File.WriteAllText(basePath, new TestSettings { Name = "base" }.ToXml());
            try
            {
                Assert.Equal("base", service.Load().Name);
            }
            finally
            {
                File.Delete(basePath);
            }
            // Loading from the base file also writes its content to the config file.
            Assert.Contains("base", File.ReadAllText(configPath));

            // Deleting the backup leaves the configs file alone to decide.
            File.Delete(backupPath);
            File.WriteAllText(configPath, new TestSettings { Name = "configs" }.ToXml());
            Assert.Equal("configs", service.Load().Name);

            File.WriteAllText(backupPath, new TestSettings { Name = "backup" }.ToXml());
            // A backup outranks the configs file.
            Assert.Equal("backup", service.Load().Name);
        }

        [Fact]
        public void PluginMetricService_ReportsTheKeyInUpperSnakeCase_WithTheMeta()
        {
            using var container = Compose(builder => builder.RegisterServices(SdkAssembly));
            // Signing in gives GetCurrentUser a user, which the metric's meta reports as IikoUser.
            Host.SignIn(TestConstants.CashierPin);

            container.Resolve<IPluginMetricService>().ReportEvent("OrderClosed", new { Sum = 10 });
            // The key is split into words and written in upper snake case, so "OrderClosed" and
            // "Order Opened" become ORDER_CLOSED and ORDER_OPENED.
            container.Resolve<IPluginMetricService>().ReportEvent("Order Opened");

            var lines = File.ReadAllLines(Path.Combine(Host.GetDataStorageDirectoryPath(), "appmetrica_events.log"));
            Assert.StartsWith("ORDER_CLOSED {", lines[0]);
            Assert.StartsWith("ORDER_OPENED {", lines[1]);
            // After the key and one space, the rest of the line is the JSON meta: user, terminal
            // and the custom data under CustomData.
            var meta = lines[0].Substring("ORDER_CLOSED ".Length).GetObjectFromJson<Newtonsoft.Json.Linq.JObject>()!;
            Assert.Equal("Cashier", (string)meta["IikoUser"]!["Name"]!);
            Assert.Equal("Terminal 1", (string)meta["IikoTerminal"]!["Name"]!);
            Assert.Equal(10, (int)meta["CustomData"]!["Sum"]!);
            Assert.Contains("[INFO] [METRIC] [REPORT] KEY:\"ORDER_CLOSED\"", Output);
        }
    }
}
