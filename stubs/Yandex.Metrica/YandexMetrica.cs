// Stand-in for the AppMetrica client (not served here): the AppMetrica server can't be reached, so
// each reported event is appended as one line, its name and JSON, to a file in the folder last set.
using System;
using System.IO;

namespace Yandex.Metrica
{
    public static class YandexMetricaFolder
    {
        internal static string Current { get; private set; }

        public static void SetCurrent(string folder) => Current = folder;
    }

    public static class YandexMetrica
    {
        public const string EventsFileName = "appmetrica_events.log";

        private static readonly object Sync = new object();

        /// <summary>
        /// The key would go with each event to the server, which is not at hand here.
        /// </summary>
        public static void Activate(string apiKey)
        {
        }

        public static void ReportEvent(string name, string json)
        {
            lock (Sync)
            {
                File.AppendAllText(Path.Combine(YandexMetricaFolder.Current, EventsFileName),
                    name + " " + json + Environment.NewLine);
            }
        }
    }
}
