namespace Flashback.Common
{
    /// <summary>
    /// A live view of one settings type: Value follows every save, so a change applies without a
    /// restart.
    /// </summary>
    public class AutoRefreshedSettings<T> where T : class, ISettingsBase, new()
    {
        public AutoRefreshedSettings(IConfigurationManager configurationManager)
        {
            this.Value = configurationManager.GetOrCreateSettings<T>();
            configurationManager.SettingsChanged += (s, e) =>
                {
                    if (e.NewValue is T newValue)
                    {
                        this.Value = newValue;
                    }
                };
        }

        public T Value { get; private set; }
    }
}
