using Microsoft.Win32;

namespace Flashback.Contexts.Applications.WebBrowsers
{
    public enum BrowserApplication
    {
        Unknown,
        Chrome,
        Firefox,
        Edge,
        InternetExplorer,
        Opera
    }

    public static class BrowserUtils
    {
        /// <summary>The browser the user chose for web addresses, as the registry keeps it.</summary>
        public static BrowserApplication GetDefaultBrowser()
        {
            var progId = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice", "ProgId", null) as string ?? string.Empty;
            if (progId.StartsWith("ChromeHTML"))
            {
                return BrowserApplication.Chrome;
            }

            if (progId.StartsWith("FirefoxURL"))
            {
                return BrowserApplication.Firefox;
            }

            if (progId.StartsWith("MSEdgeHTM") || progId.StartsWith("AppX"))
            {
                return BrowserApplication.Edge;
            }

            if (progId.StartsWith("Opera"))
            {
                return BrowserApplication.Opera;
            }

            return progId.StartsWith("IE.HTTP") ? BrowserApplication.InternetExplorer : BrowserApplication.Unknown;
        }
    }
}
