namespace Flashback.Entities.DataContext
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>
    /// One address of a snapshot. Keyed by (SnapshotId, UriHash) in SpaceDataContext, so a
    /// snapshot holds at most one locator per hash.
    /// </summary>
    public class Locator : Old.ILocator
    {
        private Uri uri;

        private string uriText;

        /// <param name="uriText">The address as captured or transformed; may hold %VAR% tokens.</param>
        /// <param name="priority">Lower is more primary; see <see cref="Snapshot.PrimaryUri"/>.</param>
        public Locator(string uriText, byte priority)
        {
            this.UriText = uriText ?? string.Empty;
            this.UriHash = UriHashing.GetHash(UriHashing.Parse(uriText));
            this.Priority = priority;
        }

        private Locator()
        {
        }

        /// <summary>
        /// Set by Entity Framework when the locator is saved through <see cref="Snapshot.Locators"/>.
        /// </summary>
        public Guid SnapshotId { get; set; }

        [MaxLength(UriHashing.HashLength)]
        [Index]
        public string UriHash { get; private set; }

        /// <summary>
        /// Cut to the column size when longer; the hash is taken from the full text.
        /// </summary>
        [Column("Uri")]
        [MaxLength(4000)]
        public string UriText
        {
            get
            {
                return this.uriText;
            }

            private set
            {
                this.uriText = TextUtils.Truncate(value, 4000);
                this.uri = null;
            }
        }

        [Column("Rank")]
        public byte Priority { get; private set; }

        /// <summary>
        /// <see cref="UriText"/> parsed, absolute or relative; never null.
        /// </summary>
        [NotMapped]
        public Uri Uri
        {
            get { return this.uri ?? (this.uri = UriHashing.Parse(this.UriText)); }
        }

        /// <summary>
        /// The address as document statistics count it.
        /// </summary>
        string Old.ILocator.Value
        {
            get { return this.UriText; }
        }

        internal Locator Copy()
        {
            return (Locator)this.MemberwiseClone();
        }

        public override string ToString()
        {
            return this.UriText ?? string.Empty;
        }
    }
}
