namespace Flashback.Contexts.Applications.WebBrowsers
{
    using Flashback.Application;

    /// <summary>
    /// Restarts a running browser, so that a plug-in installed meanwhile is loaded. Kept beside
    /// the Windows Restart Manager wrapper it uses, which reopens the browser's windows.
    /// </summary>
    public static class BrowserRestarter
    {
        public static void RestartChrome()
        {
            RestartManager.Restart("chrome");
        }

        public static void RestartFirefox()
        {
            RestartManager.Restart("firefox");
        }
    }
}
