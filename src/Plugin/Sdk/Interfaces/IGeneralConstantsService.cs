/*
 * Read-only settings resolved from the container, including the authentication PIN and the Sentry
 * DSN, release version and type the logger uses.
 */
namespace Plugin.Sdk.Interfaces
{
	public interface IGeneralConstantsService
	{
		int PluginLicenseModuleId { get; }

		string IikoUserPin { get; }

		string SentryDsn { get; }

		string ElkUrl { get; }

		string ReleaseVersion { get; }

		string ReleaseType { get; }

		string ProjectName { get; }

		string AppMetricaToken { get; }
	}
}
