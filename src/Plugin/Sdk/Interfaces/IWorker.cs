using System;

namespace Plugin.Sdk.Interfaces
{
	/// <summary>
	/// A plugin's background worker; it lives as long as the plugin's subscription.
	/// </summary>
	public interface IWorker : IDisposable
	{
	}
}
