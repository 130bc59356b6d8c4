using System;
using System.Linq;
using System.Reflection;
using Autofac;

namespace Plugin.Sdk.Extensions.Builder
{
    public static class ContainerBuilderExtensions
    {
        // [1] пример https://stackoverflow.com/questions/44334844/autofac-register-service-and-its-interface-by-reflection
        public static ContainerBuilder RegisterServices(this ContainerBuilder builder, Assembly assembly)
        {
            foreach (var serviceType in assembly
                .GetExportedTypes()
                .Where(type => type.Name.EndsWith("Service") && !type.IsAbstract && !type.IsInterface))
            {
                var interfaceType = serviceType
                    .GetInterfaces()
                    .FirstOrDefault(type => type.Name == "I" + serviceType.Name);

                if (interfaceType != null)
                {
                    builder.RegisterType(serviceType).As(interfaceType);

                    continue;
                }

                var baseType = serviceType.BaseType;

                // StartsWith is needed because a generic type's Name carries an arity suffix, as
                // in BaseConfigurationService`1.
                if (baseType?.Name.StartsWith("BaseConfigurationService") == true)
                {
                    builder.RegisterType(serviceType).As(baseType).SingleInstance();
                }
            }

            return builder;
        }
    }
}
