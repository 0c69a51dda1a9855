using System;
using System.Threading.Tasks;
using Caliburn.Micro;
using Flashback.Application;
using NLog;
using LogManager = NLog.LogManager;

namespace Flashback.UI.Diagnostics
{
    /// <summary>
    /// The "Send feedback" window's model (UiManager.ShowFeedbackSubmissionWindow, from the tray menu
    /// and the About window): the user's text and e-mail address are sent through IFeedbackSender,
    /// with the diagnostic report (logs and system information) when the user includes it, and the
    /// outcome is shown in <see cref="StatusText"/>.
    /// </summary>
    public class SendReportWindowViewModel : PropertyChangedBase
    {
        /// <summary>The tag of feedback sent without a diagnostic report.</summary>
        public const string FeedbackTag = "feedback";

        /// <summary>The tag of feedback sent with a diagnostic report.</summary>
        public const string DiagnosticReportTag = "problem";

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly IFeedbackSender feedbackSender;

        private string description = string.Empty;
        private string email = string.Empty;
        private bool includeDiagnosticReport;
        private bool isSending;
        private bool isSent;
        private string statusText;
        private bool hasError;

        public SendReportWindowViewModel(IFeedbackSender feedbackSender)
        {
            this.feedbackSender = feedbackSender ?? throw new ArgumentNullException(nameof(feedbackSender));
        }

        /// <summary>What the user tells; a caller reporting a problem fills it in beforehand.</summary>
        public string Description
        {
            get => description;
            set
            {
                if (value == description) return;
                description = value ?? string.Empty;
                NotifyOfPropertyChange(() => Description);
                NotifyOfPropertyChange(() => CanSend);
            }
        }

        /// <summary>Where an answer can go (optional).</summary>
        public string Email
        {
            get => email;
            set
            {
                if (value == email) return;
                email = value ?? string.Empty;
                NotifyOfPropertyChange(() => Email);
            }
        }

        /// <summary>Send the diagnostic report (logs, system information) with the text.</summary>
        public bool IncludeDiagnosticReport
        {
            get => includeDiagnosticReport;
            set
            {
                if (value == includeDiagnosticReport) return;
                includeDiagnosticReport = value;
                NotifyOfPropertyChange(() => IncludeDiagnosticReport);
                NotifyOfPropertyChange(() => CanSend);
            }
        }

        public bool IsSending
        {
            get => isSending;
            private set
            {
                if (value == isSending) return;
                isSending = value;
                NotifyOfPropertyChange(() => IsSending);
                NotifyOfPropertyChange(() => CanSend);
                NotifyOfPropertyChange(() => CanEdit);
            }
        }

        /// <summary>True once sending succeeded: the window then only offers Close.</summary>
        public bool IsSent
        {
            get => isSent;
            private set
            {
                if (value == isSent) return;
                isSent = value;
                NotifyOfPropertyChange(() => IsSent);
                NotifyOfPropertyChange(() => CanSend);
                NotifyOfPropertyChange(() => CanEdit);
            }
        }

        /// <summary>The outcome of the last sending (or "Sending…"), null before any.</summary>
        public string StatusText
        {
            get => statusText;
            private set
            {
                if (value == statusText) return;
                statusText = value;
                NotifyOfPropertyChange(() => StatusText);
            }
        }

        /// <summary>True when <see cref="StatusText"/> tells of a failure.</summary>
        public bool HasError
        {
            get => hasError;
            private set
            {
                if (value == hasError) return;
                hasError = value;
                NotifyOfPropertyChange(() => HasError);
            }
        }

        public bool CanEdit => !IsSending && !IsSent;

        /// <summary>Something to send (a text or the report), no sending under way and not sent yet.</summary>
        public bool CanSend => CanEdit && (!string.IsNullOrWhiteSpace(Description) || IncludeDiagnosticReport);

        /// <summary>
        /// Sends the text (with the diagnostic report when included). Never throws: the result or
        /// the error is shown in <see cref="StatusText"/>; after a failure the user may send again.
        /// </summary>
        public async Task Send()
        {
            if (!CanSend)
            {
                return;
            }

            IsSending = true;
            HasError = false;
            StatusText = IncludeDiagnosticReport ? "Collecting the diagnostic report and sending…" : "Sending…";
            var text = Description.Trim();
            var address = Email.Trim();
            try
            {
                if (IncludeDiagnosticReport)
                {
                    var reportId = await feedbackSender.SendDiagnosticReport(DiagnosticReportTag, address, text);
                    StatusText = string.Format("Thank you! The report was sent (report number {0}).", reportId);
                }
                else
                {
                    await feedbackSender.SendFeedback(FeedbackTag, address, text);
                    StatusText = "Thank you! Your feedback was sent.";
                }

                EventLogger.Log("UI.FeedbackSent", new { WithDiagnosticReport = IncludeDiagnosticReport });
                IsSent = true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Sending feedback failed");
                HasError = true;
                StatusText = "Sending failed: " + Unwrap(ex).Message;
            }
            finally
            {
                IsSending = false;
            }
        }

        private static Exception Unwrap(Exception ex)
        {
            // HttpClient's "An error occurred while sending the request" says less than its cause.
            while ((ex is AggregateException || ex.GetType().FullName == "System.Net.Http.HttpRequestException") && ex.InnerException != null)
            {
                ex = ex.InnerException;
            }

            return ex;
        }
    }
}
