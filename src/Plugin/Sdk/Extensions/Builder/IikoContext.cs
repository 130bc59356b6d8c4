/*
 * Extension methods on an Autofac ContainerBuilder that assemble a plugin: its own registrations,
 * a constants service, the host services exposed by PluginContext, and singletons found by
 * scanning an assembly for one interface each. When Autofac first activates a scanned component,
 * it is added to a shared CompositeDisposable, either directly or through the handle the host
 * returns when it is registered. Nothing is added until the component is resolved, and disposing
 * the composite releases them together. Activation hooks resolve ILogger, and the credentials
 * registration resolves IGeneralConstantsService, so both must be registered before those resolves
 * happen.
 */
using System;
using System.Reactive.Disposables;
using System.Reflection;
using Autofac;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Exceptions;
using Serilog;
using Module = Autofac.Module;

namespace Plugin.Sdk.Extensions.Builder
{
	public static class IikoContext
	{
		/// <summary>
		/// Fallback PIN, used only when the constants service returns null.
		/// </summary>
		private const string IikoUserPin = "<user-pin>";

		public static ContainerBuilder AddPluginConfigurations(this ContainerBuilder builder,
			IFrontPlugin frontPlugin)
		{
			// The plugin adds its own registrations to this same builder, before the container is
			// built.
			frontPlugin.Configuration(builder);

			return builder;
		}

		public static ContainerBuilder AddGeneralConstantsService<T>(this ContainerBuilder builder)
			where T : IGeneralConstantsService
		{
			// Exposed only as the interface, so resolving T by its own type fails; all resolves
			// share one instance.
			builder.RegisterType<T>().As<IGeneralConstantsService>().SingleInstance();

			return builder;
		}

		public static ContainerBuilder AddAndRegisterWorkers(this ContainerBuilder builder, Assembly assembly,
			CompositeDisposable subscription)
		{
			// With no As call, scanned types are registered under their own concrete types, not
			// under IWorker.
			builder.RegisterAssemblyTypes(assembly)
				.Where(type => typeof(IWorker).IsAssignableFrom(type))
				.SingleInstance()
				.OnActivated(
					args =>
					{
						// Resolved outside the try, so a missing ILogger registration makes
						// activation itself throw.
						var logger = args.Context.Resolve<ILogger>();
						var worker = args.Instance as IWorker;

						try
						{
							// The worker itself joins the composite, so disposing subscription
							// disposes it.
							subscription.Add(worker);
							logger.Information("Worker {WorkerName} was registered.", worker!.GetType().Name);
						}
						catch (Exception e)
						{
							// Failures are logged, using the exception message as the template,
							// and swallowed, so activation still completes.
							logger.Error(e, e.Message);
						}
					});

			return builder;
		}

		public static ContainerBuilder AddAndRegisterHandlers(this ContainerBuilder builder, Assembly assembly,
			CompositeDisposable subscription)
		{
			// Same pattern as workers, applied to IEventsHandler types.
			builder.RegisterAssemblyTypes(assembly)
				.Where(type => typeof(IEventsHandler).IsAssignableFrom(type))
				.SingleInstance()
				.OnActivated(
					args =>
					{
						var logger = args.Context.Resolve<ILogger>();
						var eventsHandler = args.Instance as IEventsHandler;

						try
						{
							subscription.Add(eventsHandler);
							logger.Information("Handler {HandlerName} was registered.",
								eventsHandler!.GetType().Name);
						}
						catch (Exception e)
						{
							logger.Error(e, e.Message);
						}
					});

			return builder;
		}

		public static ContainerBuilder AddAndRegisterPaymentProcessors(this ContainerBuilder builder,
			Assembly assembly, CompositeDisposable subscription)
		{
			builder.RegisterAssemblyTypes(assembly)
				.Where(type => typeof(IPaymentProcessor).IsAssignableFrom(type))
				.SingleInstance()
				.OnActivated(
					args =>
					{
						var logger = args.Context.Resolve<ILogger>();
						var paymentProcessor = args.Instance as IPaymentProcessor;

						try
						{
							// The disposable returned by the host, not the processor, joins the
							// composite.
							subscription.Add(
								PluginContext.Operations.RegisterPaymentSystem(paymentProcessor));
							logger.Information("Payment processor {ProcessorName} was registered.",
								paymentProcessor!.GetType().Name);
						}
						catch (LicenseRestrictionException e)
						{
							// A license restriction is expected here and is logged at Information,
							// not as an error.
							logger.Information(e,
								"Payment processor {ProcessorName} wasn't registered.",
								paymentProcessor!.GetType().Name);
						}
						catch (PaymentSystemRegistrationException)
						{
							// Treated as a repeat registration and logged without the exception.
							logger.Information("Payment processor {ProcessorName} already registered.",
								paymentProcessor!.GetType().Name);
						}
						catch (Exception e)
						{
							logger.Error(e, e.Message);
						}
					});

			return builder;
		}

		public static ContainerBuilder AddAndRegisterChequeTaskProcessor(this ContainerBuilder builder,
			Assembly assembly, CompositeDisposable subscription)
		{
			builder.RegisterAssemblyTypes(assembly)
				.Where(type => typeof(IChequeTaskProcessor).IsAssignableFrom(type))
				.SingleInstance()
				.OnActivated(
					args =>
					{
						var logger = args.Context.Resolve<ILogger>();
						var taskProcessor = args.Instance as IChequeTaskProcessor;

						try
						{
							// There is no duplicate-registration case here; any failure other than
							// a license restriction is logged as an error.
							subscription.Add(
								PluginContext.Operations.RegisterChequeTaskProcessor(taskProcessor));
							logger.Information("Cheque processor {ProcessorName} was registered.",
								taskProcessor!.GetType().Name);
						}
						catch (LicenseRestrictionException e)
						{
							logger.Information(e,
								"Cheque processor {ProcessorName} wasn't registered.",
								taskProcessor!.GetType().Name);
						}
						catch (Exception e)
						{
							logger.Error(e, e.Message);
						}
					});

			return builder;
		}

		public static ContainerBuilder AddIiko(this ContainerBuilder builder)
		{
			// No lifetime is set, so each resolve reads the current PluginContext value again.
			builder.Register<ILog>(context => PluginContext.Log).As<ILog>();
			builder.Register<IServiceProvider>(context => PluginContext.Services).As<IServiceProvider>();
			builder.Register<ILicensingService>(context => PluginContext.Licensing).As<ILicensingService>();
			builder.Register<IOperationService>(context => PluginContext.Operations).As<IOperationService>();
			builder.Register<IPluginIntegrationService>(context => PluginContext.Integration)
				.As<IPluginIntegrationService>();
			builder.Register<INotificationService>(context => PluginContext.Notifications)
				.As<INotificationService>();
			// Also per-resolve: every ICredentials resolve authenticates by PIN anew.
			builder.Register<ICredentials>(context =>
				{
					// The constant is used only when the service's pin is null.
					var pin = context.Resolve<IGeneralConstantsService>().IikoUserPin ?? IikoUserPin;

					try
					{
						return PluginContext.Operations.AuthenticateByPin(pin);
					}
					catch (Exception e)
					{
						// The message reads "user with PIN {Pin} not found". Autofac refuses the
						// null returned below, so resolving then throws DependencyResolutionException.
						context.Resolve<ILogger>().Error(e, "Не найден пользователь с пином {Pin}.", pin);
					}

					return null;
				})
				.As<ICredentials>();

			return builder;
		}
	}
}
