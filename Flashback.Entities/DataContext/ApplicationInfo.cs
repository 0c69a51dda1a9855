namespace Flashback.Entities.DataContext
{
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>
    /// The application a snapshot was taken in. Stored as the <c>ApplicationInfo_*</c> columns
    /// of Snapshots.
    /// </summary>
    [ComplexType]
    public class ApplicationInfo
    {
        private string exeName;

        private string version;

        /// <summary>
        /// Bounded (and cut to fit), so the column can be grouped and compared in queries.
        /// </summary>
        [MaxLength(255)]
        public string ExeName
        {
            get { return this.exeName; }
            set { this.exeName = TextUtils.Truncate(value, 255); }
        }

        [MaxLength(128)]
        public string Version
        {
            get { return this.version; }
            set { this.version = TextUtils.Truncate(value, 128); }
        }

        internal ApplicationInfo Copy()
        {
            return (ApplicationInfo)this.MemberwiseClone();
        }
    }
}
