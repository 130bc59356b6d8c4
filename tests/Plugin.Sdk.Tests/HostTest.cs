/*
 * A shared base for the SDK tests. Each test gets its own data directory, a FrontHost started on
 * it and installed in PluginContext, and a capture of everything written to standard output;
 * Dispose undoes all three. Parallel runs are switched off because tests swap Console.Out and set
 * the static PluginContext and TestConstants fields. Compose builds a container as the sample
 * plugin does, and the types below are fixtures that the SDK's assembly scans find.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive.Disposables;
using System.Reflection;
using Autofac;
using LazyCache;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions.Builder;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Serilog;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugin.Sdk.Tests
{
    /// <summary>
    /// Starts the host stand-in on a new directory and reads what it writes to standard output.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        /// <summary>
        /// Kept so that Dispose can restore the console the runner had before this test.
        /// </summary>
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _output = new StringWriter();
        protected readonly string DataDirectory = Directory.CreateTempSubdirectory("plugin-sdk-").FullName;
        protected readonly FrontHost Host;
        protected readonly CompositeDisposable Subscription = new CompositeDisposable();

        protected HostTest()
        {
            // Redirected before the host is built and started, so everything the host and the SDK
            // write from here on lands in Output.
            Console.SetOut(_output);
            Host = new FrontHost(DataDirectory, "Terminal 1", "Main hall", "Restaurant", "Company");
            Host.AddUser("Cashier", TestConstants.CashierPin);
            // Start installs this host in PluginContext, replacing the previous test's host.
            // AddUser gives the constants' PIN a user for AddIiko to sign in.
            Host.Start();
            // Reset because tests change these statics, and the changed values would otherwise
            // carry into the next test.
            TestConstants.Pin = TestConstants.CashierPin;
            TestConstants.Dsn = string.Empty;
            TestConstants.Type = "Development";
        }

        protected string Output => _output.ToString();

        protected static Assembly TestAssembly => typeof(HostTest).Assembly;

        protected static Assembly SdkAssembly => typeof(IFrontPlugin).Assembly;

        /// <summary>
        /// Composes a container as a plugin does, with what the test adds.
        /// </summary>
        protected static IContainer Compose(Func<ContainerBuilder, ContainerBuilder>? add = null)
        {
            var builder = new ContainerBuilder()
                .AddIiko()
                .AddGeneralConstantsService<TestConstants>()
                .AddLogger(() => new LoggerConfiguration(),
                    context => new Dictionary<string, string> { ["Plugin"] = "Tests" });
            builder.Register(context => new CachingService()).As<IAppCache>().SingleInstance();
            // The callback adds its registrations and returns the builder to build; with no
            // callback the base registrations are built as they are.
            return (add?.Invoke(builder) ?? builder).Build();
        }

        public void Dispose()
        {
            // The subscription is disposed first, while output is still captured and the directory
            // still exists, so handlers stop before their files are deleted.
            Subscription.Dispose();
            Console.SetOut(_console);
            Directory.Delete(DataDirectory, true);
        }
    }

    public class TestConstants : IGeneralConstantsService
    {
        public const string CashierPin = "1234";
        /// <summary>
        /// These are static so that a test can change the PIN, DSN or release type after composing.
        /// The properties read them at each call, so a container that is already built sees the
        /// change.
        /// </summary>
        public static string? Pin;
        public static string Dsn = string.Empty;
        public static string Type = "Development";

        public int PluginLicenseModuleId => 0;
        public string IikoUserPin => Pin!;
        public string SentryDsn => Dsn;
        public string ElkUrl => string.Empty;
        public string ReleaseVersion => "1.2.3";
        public string ReleaseType => Type;
        public string ProjectName => "Tests";
        public string AppMetricaToken => string.Empty;
    }

    public sealed class TestWorker : IWorker
    {
        public bool Disposed { get; private set; }

        public void Dispose() => Disposed = true;
    }

    public interface ITestService
    {
    }

    public class TestService : ITestService
    {
    }

    public class TestSettings
    {
        public string Name { get; set; } = "default";
    }

    /// <summary>
    /// Marked but registered only under its base type, which checks that pre-creation still finds
    /// it.
    /// </summary>
    [Precreation]
    public class TestSettingsService : BaseConfigurationService<TestSettings>
    {
        public TestSettingsService(IPluginIntegrationService integrationService, IAppCache appCache, ILogger logger)
            : base(integrationService, appCache, logger)
        {
        }

        protected override string BaseConfigFileName => "TestSettings.base.xml";
        protected override string ConfigFileName => "TestSettings.xml";
        protected override TestSettings GetDefaultConfig() => new TestSettings();

        /// <summary>
        /// Kept in the test's own directory, away from the machine's shared backup folder.
        /// </summary>
        protected override string GetBackupConfigFilePath() =>
            Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), ConfigFileName);
    }

    public sealed class TestPlugin : IFrontPlugin
    {
        public void Configuration(ContainerBuilder builder) => builder.RegisterType<TestService>().As<ITestService>();
        public void Run(IContainer container, CompositeDisposable subscription) { }
        public void Stop(IContainer container) { }
        public Dictionary<string, string> GetTags(IComponentContext context) => new Dictionary<string, string>();
    }

    /// <summary>
    /// The test's own operations: the host's, but for the registrations of processors.
    /// </summary>
    public class TestOperations : DispatchProxy
    {
        public FrontHost Host = null!;
        public Func<IDisposable> Register = null!;

        /// <summary>
        /// DispatchProxy.Create builds a type that derives from TestOperations and implements
        /// IOperationService; the cast through object reaches that object's fields.
        /// </summary>
        public static IOperationService Create(FrontHost host, Func<IDisposable> register)
        {
            var operations = Create<IOperationService, TestOperations>();
            var proxy = (TestOperations)(object)operations;
            proxy.Host = host;
            proxy.Register = register;
            return operations;
        }

        /// <summary>
        /// RegisterPaymentSystem and RegisterChequeTaskProcessor both start with "Register", so
        /// they call the delegate and ignore the processor; any other call goes to the host by
        /// reflection. A throw from the delegate reaches the caller unwrapped, which lets a test
        /// hand the SDK a PaymentSystemRegistrationException.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            method!.Name.StartsWith("Register") ? Register() : method.Invoke(Host, args);
    }
}
