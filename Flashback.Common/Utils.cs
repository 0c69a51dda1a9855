using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Flashback.Common
{
    /// <summary>
    /// Keeps user data (addresses, paths, titles) out of log lines: a one-way encoding that still
    /// lets two lines with the same value be matched.
    /// </summary>
    public static class Obfuscator
    {
        public static string Encode(string text, int length)
        {
            if (text == null)
            {
                return null;
            }

            var hash = SecurityUtils.GetHash256(text);
            return hash.Substring(0, Math.Min(length, hash.Length));
        }
    }

    public static class SecurityUtils
    {
        /// <summary>Lower-case hex SHA-256 of the UTF-8 text.</summary>
        public static string GetHash256(string text)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
                return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
            }
        }
    }

    public static class PathUtils
    {
        private static readonly char[] InvalidFileNameChars = Path.GetInvalidFileNameChars().Union(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }).ToArray();

        /// <summary>Replaces every character that a file name cannot hold.</summary>
        public static string MakeSafeFilename(string fileName, char replacement)
        {
            return new string(fileName.Select(c => InvalidFileNameChars.Contains(c) ? replacement : c).ToArray());
        }

        public static string GetExtensionWithoutDot(string path)
        {
            return Path.GetExtension(path).TrimStart('.');
        }
    }

    public static class FileUtils
    {
        public static string CleanFileName(string fileName)
        {
            return PathUtils.MakeSafeFilename(fileName, '_');
        }
    }
}
