/*
 * Container helpers that are chained after the Autofac container is built. One passes the
 * container to a setter supplied by the caller, one calls Run on the given plugin and logs project
 * details, and one resolves ahead of time every registration whose implementation type carries
 * PrecreationAttribute. Each returns the same container so the calls can be chained.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using Autofac;
using Autofac.Core;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Serilog;

namespace Plugin.Sdk.Extensions.Container
{
    public static class ContainerExtensions
    {
        public static IContainer SetContainerToLocator(this IContainer container, Action<IContainer> setAction)
        {
            setAction(container);
            return container;
        }

        public static IContainer RunPlugin(this IContainer container, IFrontPlugin frontPlugin, CompositeDisposable subscription)
        {
            // The logger and the constants are resolved before the plugin runs, so a missing
            // registration throws before Run is called.
            var logger = container.Resolve<ILogger>();
            var generalConstantsService = container.Resolve<IGeneralConstantsService>();

            frontPlugin.Run(container, subscription);
            logger.Information(
                "Start project:{ProjectName}, version:{ReleaseVersion}, env:{ReleaseType}",
                generalConstantsService.ProjectName,
                generalConstantsService.ReleaseVersion,
                generalConstantsService.ReleaseType);

            return container;
        }

        public static IContainer CreateAllWithPrecreationAttribute(this IContainer container)
        {
            var logger = container.Resolve<ILogger>();
            // Resolving through each registration's first service builds the object now instead of
            // on first use. ToList runs all resolutions before any log line is written, and a
            // failing constructor stops the whole chain.
            container
                .ComponentRegistry
                .Registrations
                .Where(item => Attribute.IsDefined(item.Activator.LimitType, typeof(PrecreationAttribute)))
                .Select(item => container.ResolveComponent(new ResolveRequest(item.Services.First(),
                    new ServiceRegistration(item.ResolvePipeline, item), Enumerable.Empty<Parameter>())))
                .ToList()
                .ForEach(item => logger.Information("An object of type {TypeName} was pre-created automatically.", item.GetType().Name));

            return container;
        }
    }
}
