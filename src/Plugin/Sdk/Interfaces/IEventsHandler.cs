using System;

namespace Plugin.Sdk.Interfaces
{
	/// <summary>
	/// A handler of the host's events; it lives as long as the plugin's subscription.
	/// </summary>
	public interface IEventsHandler : IDisposable
	{
	}
}
