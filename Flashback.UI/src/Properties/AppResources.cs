using System.Drawing;

namespace Flashback.UI.Properties
{
    public static class AppResources
    {
        /// <summary>The program's icon (the tray icon is drawn from it).</summary>
        public static Icon AppIco => new Icon(typeof(AppResources).Assembly.GetManifestResourceStream("Flashback.UI.Properties.App.ico"));
    }
}
