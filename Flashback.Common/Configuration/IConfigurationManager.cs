using System;

namespace Flashback.Common
{
    /// <summary>
    /// Application-wide settings store and the folders where the program keeps its data.
    /// </summary>
    public interface IConfigurationManager
    {
        /// <summary>Root of the persistent data: spaces, index, content filter, history.db, app.settings.</summary>
        string DataFolder { get; }

        /// <summary>Scratch folder of this run.</summary>
        string RuntimeTempFolder { get; }

        event EventHandler<ValueChangedEventArgs<ISettingsBase>> SettingsChanged;

        /// <summary>Returns the kept settings of type T; defaults are created and stored on first use.</summary>
        T GetOrCreateSettings<T>() where T : ISettingsBase, new();

        /// <summary>Returns a holder whose Value always is the last saved settings of type T.</summary>
        AutoRefreshedSettings<T> GetAutoRefreshedSettings<T>() where T : class, ISettingsBase, new();

        /// <summary>Stores the settings and raises SettingsChanged.</summary>
        void SaveSettings(ISettingsBase settings);
    }
}
