using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Flashback.Contexts.LinkDetectors
{
    /// <summary>
    /// Finds the web addresses written in a text, e.g. a copied selection or an e-mail.
    /// </summary>
    public static class TextLinkDetector
    {
        private static readonly Regex Address = new Regex(@"\bhttps?://[^\s<>""']+[^\s<>""'.,;:!?)\]]", RegexOptions.IgnoreCase);

        public static IEnumerable<string> GetLinks(string text)
        {
            return string.IsNullOrEmpty(text) ? Enumerable.Empty<string>() : Address.Matches(text).Cast<Match>().Select(m => m.Value).Distinct();
        }
    }
}
