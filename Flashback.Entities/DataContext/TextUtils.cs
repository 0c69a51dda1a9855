namespace Flashback.Entities.DataContext
{
    internal static class TextUtils
    {
        /// <summary>
        /// Cuts text to a column's maximum length, so a long captured value cannot fail the
        /// validation of a whole save.
        /// </summary>
        public static string Truncate(string text, int maxLength)
        {
            return text != null && text.Length > maxLength ? text.Substring(0, maxLength) : text;
        }
    }
}
