/*
 * Base class for typed plugin configuration stored as an XML file and kept in LazyCache under
 * ConfigFileName for ten minutes. Get reads through the cache and calls Load on a miss. Load looks
 * for a backup copy under the common application data folder, then for the file in the plugin's
 * configs directory, then for a base file beside the assembly, and falls back to the subclass's
 * default. Save writes the configs file and the backup and replaces the cache entry. Save and Get
 * both push the config to Changed when its hash differs from the last one pushed.
 */
using Plugin.Sdk.Extensions;
using System;
using System.IO;
using System.Reactive.Subjects;
using System.Reflection;
using System.Text;
using Microsoft.Extensions.Caching.Memory;
using LazyCache;
using Plugin.Sdk.Interfaces;
using Serilog;
using Resto.Front.Api;
using System.Reactive.Linq;

namespace Plugin.Sdk.Services
{
    public abstract class BaseConfigurationService<TConfig> : IBaseConfigurationService<TConfig>, IDisposable
        where TConfig : class
    {
        private readonly Subject<TConfig> _changed;
        private readonly ILogger _logger;
        private readonly IPluginIntegrationService _integrationService;
        private readonly IAppCache _appCache;
        private readonly MemoryCacheEntryOptions _cacheEntryOptions;
        
        /// <summary>
        /// Hash of the last config sent on Changed; it starts at 0, so a first config whose hash is
        /// 0 would not be sent.
        /// </summary>
        private int _lastConfigHashCode;

        protected abstract string BaseConfigFileName { get; }

        protected abstract string ConfigFileName { get; }

        protected abstract TConfig GetDefaultConfig();

        protected BaseConfigurationService(IPluginIntegrationService integrationService, IAppCache appCache, ILogger logger)
        {
            _integrationService = integrationService;
            _appCache = appCache;
            _logger = logger;
            _changed = new Subject<TConfig>();

            // Each entry expires ten minutes after it was added, then the next Get reloads from disk.
            _cacheEntryOptions = new MemoryCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(10)
            };
        }

        public IObservable<TConfig> Changed => _changed.AsObservable();

        /// <summary>
        /// Берет конфигурацию в кэше, либо загружает методом <see cref="Load"/>
        /// </summary>
        public TConfig Get()
        {
            // On a miss, Load supplies the value, which is cached with the ten-minute expiry.
            var config = _appCache.GetOrAdd(ConfigFileName, Load, _cacheEntryOptions);

            // Runs on every Get, so a reload after expiry is reported to subscribers when the new
            // object's hash differs.
            OnConfigChangedNotify(config);

            return config;
        }
        
        /// <summary>
        /// Загружает конфигурацию и кладет в кэш-LazyCache
        /// </summary>
        public virtual TConfig Load()
        {
            // The default is built first so that every failure path, and the log in the finally
            // block, still has a config to return.
            var localConfig = GetDefaultConfig();

            try
            {
                string configPath;
                
                try
                {
                    // A backup that exists takes precedence over the configs directory. Errors
                    // here, including a failed read or parse, are logged and the search continues.
                    configPath = GetBackupConfigFilePath();
                    if (File.Exists(configPath))
                    {
                        return localConfig = GetConfigAsObject(File.ReadAllText(configPath));
                    }
                }
                catch (Exception exception)
                {
                    _logger?.Error(exception, exception.Message);
                }

                configPath = GetConfigFilePath();

                if (File.Exists(configPath))
                {
                    // Returning an assignment sets localConfig before the finally block logs it.
                    return localConfig = GetConfigAsObject(File.ReadAllText(configPath));
                }

                configPath = GetBaseConfigFilePath();

                if (File.Exists(configPath))
                {
                    localConfig = GetConfigAsObject(File.ReadAllText(configPath));
                    // A base file found next to the assembly is copied into the configs directory
                    // and the backup through Save.
                    Save(localConfig);
                    return localConfig;
                }

                // With no file found anywhere, the default is written out so that later loads find
                // it.
                Save(localConfig);
                
                return localConfig;
            }
            catch (Exception exception)
            {
                _logger?.Error(exception, exception.Message);

                return localConfig;
            }
            finally
            {
                _logger?.Information("Загружена локальная конфигурация {Name}: {@Config}", ConfigFileName, localConfig);
            }
        }

        /// <summary>
        /// Сохраняет конфиг на диск
        /// </summary>
        public virtual void Save(TConfig config)
        {
            try
            {
                // A failure writing the main file skips the backup, the cache update and the
                // notification; only the backup write has its own catch.
                File.WriteAllText(GetConfigFilePath(), config.ToXml(), Encoding.UTF8);
                
                try
                {
                    File.WriteAllText(GetBackupConfigFilePath(), config.ToXml(), Encoding.UTF8);
                }
                catch (Exception e)
                {
                    _logger.Information(e, "An error occurred while saving the backup config: {ErrorMessage}", e.Message);
                }
                
                _logger?.Information("Добавляем кэш в конфиг");
                // Replacing the cache entry lets the next Get return this object without reading
                // the disk, and restarts its ten-minute expiry.
                _appCache.Add(ConfigFileName, config, _cacheEntryOptions);

                _logger?.Information("Локальная конфигурация {Name} сохранена: {@Config}", ConfigFileName, config);
                OnConfigChangedNotify(config);
            }
            catch (Exception e)
            {
                _logger.Error(e, "An error occurred while saving the config: {ErrorMessage}", e.Message);
            }
        }

        private void OnConfigChangedNotify(TConfig newConfig)
        {
            // Unless TConfig overrides GetHashCode, the hash follows object identity. Passing the
            // same object again raises nothing, while a newly loaded object with the same content
            // usually does raise Changed.
            var newConfigHashCode = newConfig.GetHashCode();

            if (newConfigHashCode == _lastConfigHashCode)
            {
                // Если конфиг не изменился
                return;
            }

            _changed.OnNext(newConfig);
            _lastConfigHashCode = newConfigHashCode;
        }
        
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Releases the subject without calling OnCompleted on subscribers.
            _changed.Dispose();
        }

        protected virtual string GetConfigAsString(TConfig config) => config.ToXml<TConfig>();

        protected virtual TConfig GetConfigAsObject(string config) => config.GetObjectFromXml<TConfig>();

        /// <summary>
        /// GetExecutingAssembly returns the assembly compiled with this base class, so the base
        /// file is looked for beside it even when a subclass lives in another assembly.
        /// </summary>
        protected virtual string GetBaseConfigFilePath() => Path.Combine(
            Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!,
            BaseConfigFileName);

        protected virtual string GetConfigFilePath() => Path.Combine(_integrationService.GetConfigsDirectoryPath(), ConfigFileName);

        protected virtual string GetBackupConfigFilePath()
        {
            // C:\ProgramData - общая папка коммон. 
            var sCommonDirPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // C:\ProgramData\VersionControl\UpdateSystem\backup\plugins   для бэкапа
            var backupDirPath = Path.Combine(sCommonDirPath, "VersionControl", "UpdateSystem", "backup", "plugins");
            var pluginsConfigDirName = new DirectoryInfo(_integrationService.GetConfigsDirectoryPath()).Name;        // выделяем только название папки плагина Plugin.Sdk.Helpers.Banknotes.BanknotesCountingPlugin
            var backupPluginFilePath = Path.Combine(backupDirPath, pluginsConfigDirName, ConfigFileName);      // прописываем конечный путь до сохраненного ранее файла

            // Logged on every call, which includes every Load and every Save.
            _logger.Information("GetBackupConfigFilePath: " + backupPluginFilePath);
            
            return backupPluginFilePath;
        }
    }
}
