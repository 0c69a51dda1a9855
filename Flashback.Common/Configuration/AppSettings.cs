using System;

namespace Flashback.Common
{
    /// <summary>
    /// Application-level settings: the anonymous id of this installation and where feedback and
    /// diagnostic reports are posted.
    /// </summary>
    public class AppSettings : ISettingsBase
    {
        public Guid ClientId { get; set; } = Guid.NewGuid();

        public string FeedbackServiceUri { get; set; } = "https://feedback.example/srv/feedback";

        public virtual ISettingsBase Clone()
        {
            return (ISettingsBase)this.MemberwiseClone();
        }
    }
}
