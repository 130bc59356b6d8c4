/*
 * Sends analytics events to AppMetrica and also writes them to the log. Each event key is
 * normalised to upper snake case. Its payload is a JSON-serialised Meta holding a timestamp, the
 * host terminal, the current user if there is one, and optional caller data. The constructor
 * points the library at the plugin data folder and activates it with the configured token.
 */
using Newtonsoft.Json;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Serilog;
using System;
using System.Linq;
using Yandex.Metrica;

namespace Plugin.Sdk.Services
{
    public class PluginMetricService : IPluginMetricService
    {
        private readonly ILogger _logger;
        private readonly IOperationService _operationService;


        public PluginMetricService(ILogger logger, IOperationService operationService, IPluginIntegrationService integrationService, IGeneralConstantsService constantsService)
        {
            _logger = logger;
            _operationService = operationService;
            // The storage folder is set before activation, and both happen once per service
            // instance.
            YandexMetricaFolder.SetCurrent(integrationService.GetDataStorageDirectoryPath());
            YandexMetrica.Activate(constantsService.AppMetricaToken);
        }

        public void ReportEvent(string key)
        {
            // Binds to the internal Meta overload, because a non-generic match wins over the
            // generic one. The metadata is therefore sent as it is, rather than nested inside
            // CustomData.
            ReportEvent(key, GetMeta());
        }
        public void ReportEvent<T>(string key, T customData) where T : class
        {
            var meta = GetMeta();
            meta.CustomData = customData;
            ReportEvent(key, meta);
        }

        internal void ReportEvent(string key, Meta meta)
        {
            key = GetPrettyKey(key);
            var stringMeta = JsonConvert.SerializeObject(meta);
            YandexMetrica.ReportEvent(key, stringMeta);
            _logger.Information("[METRIC] [REPORT] KEY:{Key} META:{@Meta}", key, meta);
        }

        internal class Meta
        {
            public long AtCreatedMillisecond { get; internal set; }
            public IikoUserMeta IikoUser { get; internal set; }
            public IikoTerminalMeta IikoTerminal { get; internal set; }
            public object CustomData { get; internal set; }
        }

        internal class IikoUserMeta
        {
            public string Name { get; internal set; }
            public Guid Id { get; internal set; }
        }

        internal class IikoTerminalMeta
        {
            public string Name { get; internal set; }
            public Guid Id { get; internal set; }
        }

        internal Meta GetMeta()
        {
            var iikoTerminal = _operationService.GetHostTerminal();
            // AtCreatedMillisecond counts local-time milliseconds since DateTime.MinValue, not
            // from the Unix epoch. The terminal fields are always filled, but IikoUser stays null
            // when GetCurrentUser returns null.
            var meta = new Meta
            {
                AtCreatedMillisecond = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond,
                IikoTerminal = new IikoTerminalMeta
                {
                    Id = iikoTerminal.Id,
                    Name = iikoTerminal.Name
                }
            };
            var iikoUser = _operationService.GetCurrentUser();
            if (iikoUser != null)
            {
                meta.IikoUser = new IikoUserMeta
                {
                    Id = iikoUser.Id,
                    Name = iikoUser.Name
                };
            }
            return meta;
        }

        internal string GetPrettyKey(string key)
        {
            // Example: "Order Closed" becomes "OrderClosed". Each capital is then lowercased with
            // a leading space, giving " order closed", and trimming, underscoring and uppercasing
            // yield "ORDER_CLOSED".
            var result = key.Replace(" ", string.Empty);
            key.Where(item => char.IsUpper(item)).ToList().ForEach(item =>
                result = result.Replace($"{item}", $" {item}".ToLower()));
            return result.Trim().Replace(" ", "_").ToUpper();
        }
    }
}
