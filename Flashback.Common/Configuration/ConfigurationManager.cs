using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Flashback.Common
{
    /// <summary>
    /// Keeps the settings objects as JSON in DataFolder\app.settings, one entry per settings type.
    /// The instances are shared: callers change the object they got and save it.
    /// </summary>
    public class ConfigurationManager : IConfigurationManager
    {
        private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

        private readonly object syncRoot = new object();

        private readonly Dictionary<Type, ISettingsBase> settings = new Dictionary<Type, ISettingsBase>();

        private readonly string settingsFile;

        private JObject stored;

        /// <param name="rootFolder">The program's folder: Data and logs are kept below it.</param>
        public ConfigurationManager(string rootFolder)
        {
            this.DataFolder = Path.Combine(rootFolder, "Data");
            this.RuntimeTempFolder = Path.Combine(rootFolder, "Temp");
            Directory.CreateDirectory(this.DataFolder);
            Directory.CreateDirectory(this.RuntimeTempFolder);
            this.settingsFile = Path.Combine(this.DataFolder, "app.settings");
        }

        public string DataFolder { get; }

        public string RuntimeTempFolder { get; }

        public event EventHandler<ValueChangedEventArgs<ISettingsBase>> SettingsChanged;

        public T GetOrCreateSettings<T>() where T : ISettingsBase, new()
        {
            lock (this.syncRoot)
            {
                if (this.settings.TryGetValue(typeof(T), out var existing))
                {
                    return (T)existing;
                }

                var token = this.Stored[typeof(T).FullName];
                var result = token != null ? token.ToObject<T>() : new T();
                this.settings[typeof(T)] = result;
                if (token == null)
                {
                    this.Write(result);
                }

                return result;
            }
        }

        public AutoRefreshedSettings<T> GetAutoRefreshedSettings<T>() where T : class, ISettingsBase, new()
        {
            return new AutoRefreshedSettings<T>(this);
        }

        public void SaveSettings(ISettingsBase settings)
        {
            ISettingsBase oldValue;
            lock (this.syncRoot)
            {
                oldValue = this.Stored[settings.GetType().FullName]?.ToObject(settings.GetType()) as ISettingsBase;
                this.settings[settings.GetType()] = settings;
                this.Write(settings);
            }

            this.RaiseEvent(this.SettingsChanged, new ValueChangedEventArgs<ISettingsBase>(oldValue, settings));
        }

        private JObject Stored
        {
            get
            {
                if (this.stored == null)
                {
                    try
                    {
                        this.stored = File.Exists(this.settingsFile) ? JObject.Parse(File.ReadAllText(this.settingsFile)) : new JObject();
                    }
                    catch (JsonException ex)
                    {
                        Log.Error(ex, "Settings file cannot be read, defaults are used");
                        this.stored = new JObject();
                    }
                }

                return this.stored;
            }
        }

        private void Write(ISettingsBase settings)
        {
            this.Stored[settings.GetType().FullName] = JObject.FromObject(settings);
            File.WriteAllText(this.settingsFile, this.Stored.ToString(Formatting.Indented));
        }
    }
}
