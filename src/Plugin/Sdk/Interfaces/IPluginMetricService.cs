/*
 * Contract for sending named analytics events, optionally with extra data.
 */
namespace Plugin.Sdk.Interfaces
{
    public interface IPluginMetricService
    {
        void ReportEvent(string key);
        void ReportEvent<T>(string key, T customData) where T : class;
    }
}
