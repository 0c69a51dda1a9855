namespace Flashback.Entities.DataContext
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>
    /// A directed relation from one address to another. Two links are equal when their
    /// <see cref="Key"/>s are, that is when they join the same two addresses.
    /// </summary>
    public class Link : IChangeTrackable
    {
        private Uri sourceUri;

        private string sourceUriText;

        private Uri targetUri;

        private string targetUriText;

        /// <param name="isImplicit">True when inferred from history rather than made by the user.</param>
        public Link(string sourceUri, string targetUri, bool isImplicit)
        {
            // The hashes are computed from the arguments as given, while the stored text is cut to
            // 4000 characters, so Key still tells apart long addresses that share their first 4000
            // characters.
            this.SourceUriText = sourceUri ?? string.Empty;
            this.SourceUriHash = UriHashing.GetHash(UriHashing.Parse(sourceUri));
            this.TargetUriText = targetUri ?? string.Empty;
            this.TargetUriHash = UriHashing.GetHash(UriHashing.Parse(targetUri));
            // Hashes "a1" and "b2" give the key "a1-b2". Two full-length hashes and the dash make
            // 2 * HashLength + 1 characters, the column's limit.
            this.Key = this.SourceUriHash + "-" + this.TargetUriHash;
            this.IsImplicit = isImplicit;
            this.CreationInfo = new ChangeInfo();
            this.LastChangeInfo = new ChangeInfo();
        }

        /// <summary>
        /// Parameterless, for materializing rows; the values arrive through the private setters.
        /// </summary>
        private Link()
        {
        }

        /// <summary>
        /// Depends on the two addresses only: "{SourceUriHash}-{TargetUriHash}".
        /// </summary>
        [Key]
        [MaxLength((2 * UriHashing.HashLength) + 1)]
        public string Key { get; private set; }

        [Column("SourceUri")]
        [MaxLength(4000)]
        public string SourceUriText
        {
            get
            {
                return this.sourceUriText;
            }

            private set
            {
                this.sourceUriText = TextUtils.Truncate(value, 4000);
                // Drops the cached Uri so that SourceUri parses the new text.
                this.sourceUri = null;
            }
        }

        [MaxLength(UriHashing.HashLength)]
        [Index]
        public string SourceUriHash { get; private set; }

        [Column("TargetUri")]
        [MaxLength(4000)]
        public string TargetUriText
        {
            get
            {
                return this.targetUriText;
            }

            private set
            {
                this.targetUriText = TextUtils.Truncate(value, 4000);
                this.targetUri = null;
            }
        }

        [MaxLength(UriHashing.HashLength)]
        [Index]
        public string TargetUriHash { get; private set; }

        public bool IsImplicit { get; private set; }

        public ChangeInfo CreationInfo { get; set; }

        public ChangeInfo LastChangeInfo { get; set; }

        [NotMapped]
        public Uri SourceUri
        {
            // Parsed from the stored, possibly truncated text on first use, then cached until the
            // text is set again.
            get { return this.sourceUri ?? (this.sourceUri = UriHashing.Parse(this.SourceUriText)); }
        }

        [NotMapped]
        public Uri TargetUri
        {
            get { return this.targetUri ?? (this.targetUri = UriHashing.Parse(this.TargetUriText)); }
        }

        /// <summary>
        /// A detached copy with its own ChangeInfo instances.
        /// </summary>
        public Link Clone()
        {
            // MemberwiseClone shares the strings and cached Uris; the ChangeInfo objects are
            // copied so changes to the clone's do not reach this link.
            var clone = (Link)this.MemberwiseClone();
            clone.CreationInfo = this.CreationInfo?.Copy();
            clone.LastChangeInfo = this.LastChangeInfo?.Copy();
            return clone;
        }

        public override bool Equals(object obj)
        {
            var other = obj as Link;
            // Only Key is compared, ordinally, so an implicit and an explicit link between the
            // same addresses are equal.
            return other != null && string.Equals(this.Key, other.Key, StringComparison.Ordinal);
        }

        public override int GetHashCode()
        {
            // 0 when Key is unset, in line with Equals treating two null keys as equal.
            return this.Key != null ? this.Key.GetHashCode() : 0;
        }

        public override string ToString()
        {
            return string.Format("{0} -> {1}{2}", this.SourceUriText, this.TargetUriText, this.IsImplicit ? " (implicit)" : string.Empty);
        }
    }
}
