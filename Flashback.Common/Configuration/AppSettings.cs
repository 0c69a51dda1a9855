using System;

namespace Flashback.Common
{
    /// <summary>
    /// Application-level settings: the anonymous id of this installation.
    /// </summary>
    public class AppSettings : ISettingsBase
    {
        public Guid ClientId { get; set; } = Guid.NewGuid();

        public virtual ISettingsBase Clone()
        {
            return (ISettingsBase)this.MemberwiseClone();
        }
    }
}
