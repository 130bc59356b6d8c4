/*
 * Plugin contract: Configuration fills the builder, Run gets the built container and shared
 * CompositeDisposable, Stop gets the container; GetTags matches AddLogger's tag delegate.
 */
using System.Collections.Generic;
using System.Reactive.Disposables;
using Autofac;

namespace Plugin.Sdk.Interfaces
{
	public interface IFrontPlugin
	{
		void Configuration(ContainerBuilder builder);

		void Run(IContainer container, CompositeDisposable subscription);

		void Stop(IContainer container);
		
		Dictionary<string, string> GetTags(IComponentContext context);
	}
}
