namespace Flashback.Entities.DataContext
{
    using System;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// The one URI hash shared by <see cref="Locator.UriHash"/>, <see cref="Link.SourceUriHash"/>,
    /// <see cref="Link.TargetUriHash"/> and <see cref="Snapshot.PrimaryUriHash"/>. The hashes are
    /// stored and compared across spaces and runs, so this function must never change.
    /// </summary>
    internal static class UriHashing
    {
        /// <summary>
        /// Length of a hash: SHA-1 in lower-case hex.
        /// </summary>
        public const int HashLength = 40;

        /// <summary>
        /// Parses absolute or relative text. Never null: text that is no URI at all becomes a
        /// relative URI of its escaped text.
        /// </summary>
        public static Uri Parse(string text)
        {
            text = text ?? string.Empty;
            Uri uri;
            if (Uri.TryCreate(text, UriKind.RelativeOrAbsolute, out uri))
            {
                return uri;
            }

            return new Uri(Uri.EscapeDataString(text), UriKind.Relative);
        }

        /// <summary>
        /// Hashes the canonical form of the URI, not the text it came from, so "HTTP://Host/a"
        /// and "http://host/a" get one hash. The fragment is left out, as System.Uri equality
        /// ignores it too.
        /// </summary>
        public static string GetHash(Uri uri)
        {
            string canonical = uri.IsAbsoluteUri
                ? uri.GetComponents(UriComponents.AbsoluteUri & ~UriComponents.Fragment, UriFormat.UriEscaped)
                : uri.OriginalString;

            using (var sha1 = SHA1.Create())
            {
                byte[] hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(canonical));
                var result = new StringBuilder(HashLength);
                foreach (byte b in hash)
                {
                    result.Append(b.ToString("x2"));
                }

                return result.ToString();
            }
        }
    }
}
