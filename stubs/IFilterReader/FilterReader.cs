// Replacement for the IFilterReader library (not served): on Windows it reads a file's text
// through the IFilter the system has for its type. This one reads plain text and HTML itself
// and reports every other type as unsupported.
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;

namespace IFilterReader
{
    public class FilterReader : StringReader
    {
        private static readonly string[] TextExtensions = { ".txt", ".text", ".log", ".csv", ".md", ".xml", ".json", ".cs", ".js", ".css" };

        private static readonly string[] HtmlExtensions = { ".htm", ".html", ".xhtml", ".mht" };

        private FilterReader(string text)
            : base(text)
        {
        }

        public static FilterReader CreateForFile(string path, out bool supported)
        {
            var extension = Path.GetExtension(path).ToLowerInvariant();
            supported = Array.IndexOf(TextExtensions, extension) >= 0 || Array.IndexOf(HtmlExtensions, extension) >= 0;
            if (!supported)
            {
                return new FilterReader(string.Empty);
            }

            var text = File.ReadAllText(path);
            return new FilterReader(Array.IndexOf(HtmlExtensions, extension) >= 0 ? HtmlToText(text) : text);
        }

        private static string HtmlToText(string html)
        {
            var text = Regex.Replace(html, @"<(script|style)\b[^>]*>.*?</\1\s*>", " ", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            text = Regex.Replace(text, @"<!--.*?-->|<[^>]+>", " ", RegexOptions.Singleline);
            return HttpUtility.HtmlDecode(Regex.Replace(text, @"[ \t\r\n]+", " ")).Trim();
        }
    }
}
