using Flashback.Common;

namespace Flashback.UI.Windows
{
    /// <summary>
    /// Whether the welcome tour was shown, kept with the other settings (app.settings), so that it
    /// opens on the first run only.
    /// </summary>
    public class WelcomeTourSettings : ISettingsBase
    {
        public bool WasShown { get; set; }

        public ISettingsBase Clone()
        {
            return (ISettingsBase)MemberwiseClone();
        }
    }
}
