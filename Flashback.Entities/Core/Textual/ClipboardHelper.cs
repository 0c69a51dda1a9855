namespace Flashback.Entities.Core.Textual
{
    using System.Text;

    public static class ClipboardHelper
    {
        private const string Header = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";

        private const string StartFragment = "<html><body>\r\n<!--StartFragment-->";

        private const string EndFragment = "<!--EndFragment-->\r\n</body></html>";

        /// <summary>
        /// The HTML as the clipboard's HTML format carries it: a header with the byte offsets of
        /// the document and of the fragment within it (UTF-8).
        /// </summary>
        public static string GetHtmlDataString(string html)
        {
            var startHtml = string.Format(Header, 0, 0, 0, 0).Length;
            var startFragment = startHtml + Encoding.UTF8.GetByteCount(StartFragment);
            var endFragment = startFragment + Encoding.UTF8.GetByteCount(html);
            var endHtml = endFragment + Encoding.UTF8.GetByteCount(EndFragment);
            return string.Format(Header, startHtml, endHtml, startFragment, endFragment) + StartFragment + html + EndFragment;
        }
    }
}
