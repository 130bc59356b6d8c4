// Stand-in for the plugin API of the iiko Front host program (not served here): only the members
// that Plugin.Sdk calls. FrontHost plays the host behind PluginContext.
using System;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;

namespace Resto.Front.Api
{
    /// <summary>
    /// The host's services, as the host hands them to the plugin it loads.
    /// </summary>
    public static class PluginContext
    {
        public static ILog Log { get; internal set; }
        public static IServiceProvider Services { get; internal set; }
        public static ILicensingService Licensing { get; internal set; }
        public static IOperationService Operations { get; internal set; }
        public static IPluginIntegrationService Integration { get; internal set; }
        public static INotificationService Notifications { get; internal set; }
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface ILicensingService
    {
    }

    public interface IOperationService
    {
        ICredentials AuthenticateByPin(string pin);
        IUser GetCurrentUser();
        ITerminal GetHostTerminal();
        ITerminalsGroup GetHostTerminalsGroup();
        IRestaurant GetHostRestaurant();
        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor);
        IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor chequeTaskProcessor);
        void AddNotificationMessage(string message, string source, TimeSpan timeout);
        void AddErrorMessage(string message, string source, TimeSpan timeout);
        void AddWarningMessage(string message, string source, TimeSpan timeout);
    }

    public interface IPluginIntegrationService
    {
        string GetApplicationVersion();
        string GetConfigsDirectoryPath();
        string GetDataStorageDirectoryPath();
    }

    public interface INotificationService
    {
        IObservable<IScreen> ScreenChanged { get; }
    }

    public interface IPaymentProcessor
    {
    }
}

namespace Resto.Front.Api.Devices
{
    public interface IChequeTaskProcessor
    {
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class LicenseRestrictionException : Exception
    {
        public LicenseRestrictionException(string message) : base(message)
        {
        }
    }

    public class PaymentSystemRegistrationException : Exception
    {
        public PaymentSystemRegistrationException(string message) : base(message)
        {
        }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials
    {
    }

    public interface IUser
    {
        Guid Id { get; }
        string Name { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface ITerminal
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface ITerminalsGroup
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IRestaurant
    {
        string Name { get; }
        string CompanyName { get; }
        Guid DepartmentId { get; }
    }
}

namespace Resto.Front.Api.Data.Screens
{
    public interface IScreen
    {
    }
}
