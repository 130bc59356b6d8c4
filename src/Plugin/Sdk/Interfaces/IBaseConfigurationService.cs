/*
 * Generic contract over a class-typed configuration: Get, Load, Save, a Changed observable, and
 * disposal.
 */
using System;

namespace Plugin.Sdk.Interfaces
{
    public interface IBaseConfigurationService<TConfig> : IDisposable where TConfig : class
    {
        IObservable<TConfig> Changed { get; }

        TConfig Get();

        TConfig Load();

        void Save(TConfig config);
    }
}
