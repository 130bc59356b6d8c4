/*
 * Tracks which front screen is shown and keeps it as XML in the configs directory. The constructor
 * records "LockScreen", subscribes to screen-change notifications and writes the file at once.
 * Each notification then updates the same single state object and rewrites the whole file. Dispose
 * ends the subscription.
 */
using System;
using System.IO;
using System.Reactive.Disposables;
using System.Text;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Serilog;

namespace Plugin.Sdk.Handlers
{
    /// <summary>
    /// Сохранение состояния плагина
    /// </summary>
    [Precreation]
    public sealed class PluginStateHandler : IEventsHandler
    {
        private readonly IDisposable _subscription;
        private readonly ILogger _logger;
        /// <summary>
        /// A single mutable instance reused for every save, so the file only ever holds the latest
        /// screen.
        /// </summary>
        private readonly PluginState _lastState;
        public PluginStateHandler(ILogger logger)
        {
            _logger = logger;
            _lastState = new PluginState
            {
                CurrentScreen = "LockScreen"
            };
            _subscription = new CompositeDisposable { PluginContext.Notifications.ScreenChanged.Subscribe(OnScreenStateChanged) };
            SavePluginState(_lastState);
        }
        public void Dispose()
        {
            _subscription.Dispose();
            GC.SuppressFinalize(this);
        }

        private void OnScreenStateChanged(Resto.Front.Api.Data.Screens.IScreen screen)
        {
            try
            {
                // Stores the runtime class name of the screen object, not any title it displays.
                _lastState.CurrentScreen = screen.GetType().Name;
                SavePluginState(_lastState);
            }
            catch(Exception exception)
            {
                _logger.Error("Fail OnScreenChanged: {ErrorMessage}", exception.Message);
            }
        }

        private void SavePluginState(PluginState pluginState)
        {
            try
            {
                // The file is replaced on every save. Write or path failures are logged and
                // swallowed, so screen handling continues.
                var filePath = Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), "plugin_state.xml");
                File.WriteAllText(filePath, pluginState.ToXml(), Encoding.UTF8);
                _logger.Information("State changed to {@PluginState}", pluginState);
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Fail save plugin state: {ErrorMessage}", exception.Message);
            }

        }


        public class PluginState
        {
            public string CurrentScreen { get; set; }
        }

    }
}
