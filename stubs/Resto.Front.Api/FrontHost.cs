// Stand-in for the iiko Front host program: a plain host that lets a plugin run, started by what
// plays the host (the example, a test). It holds no licence for the plugin.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive.Subjects;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Exceptions;

namespace Resto.Front.Api
{
    public sealed class FrontHost : ILog, IServiceProvider, ILicensingService, IOperationService,
        IPluginIntegrationService, INotificationService
    {
        private readonly Dictionary<string, IUser> _usersByPin = new Dictionary<string, IUser>();
        private readonly Subject<IScreen> _screenChanged = new Subject<IScreen>();
        private readonly Named _terminal;
        private readonly Named _terminalsGroup;
        private readonly Restaurant _restaurant;
        private readonly string _configsDirectoryPath;
        private readonly string _dataStorageDirectoryPath;
        private IUser _currentUser;

        public FrontHost(string dataDirectory, string terminalName, string terminalsGroupName,
            string restaurantName, string companyName)
        {
            _terminal = new Named(terminalName);
            _terminalsGroup = new Named(terminalsGroupName);
            _restaurant = new Restaurant { Name = restaurantName, CompanyName = companyName };
            _configsDirectoryPath = Directory.CreateDirectory(Path.Combine(dataDirectory, "configs")).FullName;
            _dataStorageDirectoryPath = Directory.CreateDirectory(Path.Combine(dataDirectory, "data")).FullName;
        }

        /// <summary>
        /// Hands the host's services to the plugin through PluginContext; a test may hand in its
        /// own operations.
        /// </summary>
        public FrontHost Start(IOperationService operations = null)
        {
            PluginContext.Log = this;
            PluginContext.Services = this;
            PluginContext.Licensing = this;
            PluginContext.Operations = operations ?? this;
            PluginContext.Integration = this;
            PluginContext.Notifications = this;
            return this;
        }

        public void AddUser(string name, string pin) => _usersByPin.Add(pin, new Named(name));

        /// <summary>
        /// Signs a user in at the terminal, as the cashier does with a PIN.
        /// </summary>
        public void SignIn(string pin) => _currentUser = ((Credentials)AuthenticateByPin(pin)).User;

        public void ShowScreen(IScreen screen)
        {
            Console.WriteLine($"[SCREEN] {screen.GetType().Name}");
            _screenChanged.OnNext(screen);
        }

        public void Info(string message) => Console.WriteLine($"[INFO] {message}");

        public void Warn(string message) => Console.WriteLine($"[WARN] {message}");

        public void Error(string message) => Console.WriteLine($"[ERROR] {message}");

        public void Error(string message, Exception exception) => Console.WriteLine($"[ERROR] {message}{Environment.NewLine}{exception}");

        public object GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;

        public ICredentials AuthenticateByPin(string pin) => _usersByPin.TryGetValue(pin, out var user)
            ? new Credentials { User = user }
            : throw new InvalidOperationException("No user has this PIN.");

        public IUser GetCurrentUser() => _currentUser;

        public ITerminal GetHostTerminal() => _terminal;

        public ITerminalsGroup GetHostTerminalsGroup() => _terminalsGroup;

        public IRestaurant GetHostRestaurant() => _restaurant;

        /// <summary>
        /// This always refuses, unlike the iiko Front host, which registers a licensed processor
        /// and returns a handle whose disposal unregisters it.
        /// </summary>
        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor) =>
            throw new LicenseRestrictionException("The plugin has no licence for payment systems.");

        public IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor chequeTaskProcessor) =>
            throw new LicenseRestrictionException("The plugin has no licence for cheque task processors.");

        /// <summary>
        /// These messages go to standard output rather than onto the terminal's screen as in the
        /// host, and the tests read them there.
        /// </summary>
        public void AddNotificationMessage(string message, string source, TimeSpan timeout) =>
            Console.WriteLine($"[NOTIFICATION] {source}: {message} ({timeout.TotalSeconds} s)");

        public void AddErrorMessage(string message, string source, TimeSpan timeout) =>
            Console.WriteLine($"[ERROR MESSAGE] {source}: {message} ({timeout.TotalSeconds} s)");

        public void AddWarningMessage(string message, string source, TimeSpan timeout) =>
            Console.WriteLine($"[WARNING MESSAGE] {source}: {message} ({timeout.TotalSeconds} s)");

        public string GetApplicationVersion() => typeof(FrontHost).Assembly.GetName().Version.ToString();

        public string GetConfigsDirectoryPath() => _configsDirectoryPath;

        public string GetDataStorageDirectoryPath() => _dataStorageDirectoryPath;

        public IObservable<IScreen> ScreenChanged => _screenChanged;

        private sealed class Named : ITerminal, ITerminalsGroup, IUser
        {
            public Named(string name) => Name = name;

            public Guid Id { get; } = Guid.NewGuid();

            public string Name { get; }
        }

        private sealed class Restaurant : IRestaurant
        {
            public string Name { get; set; }

            public string CompanyName { get; set; }

            public Guid DepartmentId { get; } = Guid.NewGuid();
        }

        private sealed class Credentials : ICredentials
        {
            public IUser User { get; set; }
        }
    }
}

namespace Resto.Front.Api.Data.Screens
{
    public sealed class LockScreen : IScreen
    {
    }

    public sealed class OrderScreen : IScreen
    {
    }
}
