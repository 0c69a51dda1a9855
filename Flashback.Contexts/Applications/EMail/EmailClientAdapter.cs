using System;
using System.Linq;
using Flashback.Entities.DataContext;
using ManagedWinapi.Windows;

namespace Flashback.Contexts.Applications.EMail
{
    /// <summary>
    /// An e-mail client window: the message it shows is known by its subject, which the window
    /// title carries before the client's own name.
    /// </summary>
    public class EmailClientAdapter : DesktopWindowAdapter
    {
        public const string Scheme = "email";

        private static readonly string[] ClientSuffixes = { " - Message (HTML)", " - Message (Plain Text)", " - Message (Rich Text)", " - Mozilla Thunderbird", " - Outlook" };

        public EmailClientAdapter(SystemWindow window)
            : base(window)
        {
        }

        /// <summary>The locator of a message: the client's process name and the subject.</summary>
        public static Uri GetMessageUri(string client, string subject)
        {
            return new Uri(Scheme + "://" + Uri.EscapeDataString(client.ToLowerInvariant()) + "/" + Uri.EscapeDataString(subject));
        }

        protected override bool DescribeDocument(SnapshotWithLinks snapshot)
        {
            var title = this.Window.Title ?? string.Empty;
            var suffix = ClientSuffixes.FirstOrDefault(s => title.EndsWith(s, StringComparison.OrdinalIgnoreCase));
            var subject = suffix == null ? title : title.Substring(0, title.Length - suffix.Length);
            if (string.IsNullOrWhiteSpace(subject))
            {
                return false;
            }

            snapshot.Type = SnapshotType.Email;
            snapshot.Title = subject;
            snapshot.Locators.Add(new Locator(GetMessageUri(this.Window.Process.ProcessName, subject).AbsoluteUri, 0));
            return true;
        }
    }
}
