using System.Text.RegularExpressions;

namespace Flashback.Contexts.Cleanup
{
    public static class TextProcessingUtils
    {
        /// <summary>The text on one line: line breaks, tabs and runs of white space become one space.</summary>
        public static string GetSingleLineCleanedUpText(string text)
        {
            return text == null ? null : Regex.Replace(text, @"\s+", " ").Trim();
        }
    }
}
