// Stand-in for CSync 5: synced entries that hold the host's value once synced, and a stand-in call for the sync.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using CSync.Lib;

namespace CSync.Lib
{
    public class SyncedConfig2<T> where T : SyncedConfig2<T>
    {
        public SyncedConfig2(string guid) { }

        public event EventHandler InitialSyncCompleted;

        /// <summary>Takes the host's values of every [SyncedEntryField] entry, then tells its listeners.</summary>
        internal void SyncFrom(T host)
        {
            foreach (FieldInfo f in typeof(T).GetFields().Where(f => f.IsDefined(typeof(SyncedEntryFieldAttribute))))
                ((ISyncedEntry)f.GetValue(this)).TakeHostValue(f.GetValue(host));
            InitialSyncCompleted?.Invoke(this, EventArgs.Empty);
        }
    }

    internal interface ISyncedEntry
    {
        void TakeHostValue(object hostEntry);
    }

    public class SyncedEntry<T> : ISyncedEntry
    {
        private T hostValue;
        private bool synced;
        internal SyncedEntry(ConfigEntry<T> entry) => Entry = entry;

        public ConfigEntry<T> Entry { get; }
        public T LocalValue { get => Entry.Value; set => Entry.Value = value; }
        /// <summary>The host's value once synced, else the local one.</summary>
        public T Value => synced ? hostValue : LocalValue;

        void ISyncedEntry.TakeHostValue(object hostEntry)
        {
            hostValue = ((SyncedEntry<T>)hostEntry).LocalValue;
            synced = true;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SyncedEntryFieldAttribute : Attribute { }

    public static class ConfigManager
    {
        private static readonly List<object> registered = new();

        public static void Register<T>(T config) where T : SyncedConfig2<T> => registered.Add(config);

        /// <summary>Stand-in call for the sync: every other registered config of the host's type takes its values.</summary>
        public static void SyncFromHost<T>(T host) where T : SyncedConfig2<T>
        {
            foreach (T config in registered.OfType<T>().Where(c => c != host).ToList()) config.SyncFrom(host);
        }
    }
}

namespace CSync.Extensions
{
    public static class SyncedBindingExtensions
    {
        public static SyncedEntry<T> BindSyncedEntry<T>(this ConfigFile configFile, string section, string key, T defaultValue, string description) =>
            new(configFile.Bind(section, key, defaultValue, description));
    }
}
