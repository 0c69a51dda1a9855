namespace Flashback.Entities.DataContext
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Linq;
    using System.Windows;

    /// <summary>
    /// One record of a document the user looked at: its addresses, texts and the hashes of the
    /// files kept for it in the space's data store. Two snapshots are equal when their Ids are.
    /// </summary>
    public class Snapshot : IEntity, IChangeTrackable
    {
        private string title;

        private Topic topic;

        /// <summary>
        /// A new snapshot gets a new Id, is dated now and has no locators yet.
        /// </summary>
        public Snapshot()
        {
            this.Id = Guid.NewGuid();
            this.CreationInfo = new ChangeInfo();
            this.LastChangeInfo = new ChangeInfo();
            this.ApplicationInfo = new ApplicationInfo();
            this.Locators = new List<Locator>();
        }

        public Guid Id { get; set; }

        public ChangeInfo CreationInfo { get; set; }

        public ChangeInfo LastChangeInfo { get; set; }

        public SnapshotType Type { get; set; }

        public bool IsAutoRecorded { get; set; }

        /// <summary>
        /// 0 for auto-recorded, 20 for manual snapshots (as AddCaptureLevel filled it in).
        /// </summary>
        public int CaptureLevel { get; set; }

        /// <summary>
        /// Cut to 255 characters.
        /// </summary>
        [MaxLength(255)]
        public string Title
        {
            get { return this.title; }
            set { this.title = TextUtils.Truncate(value, 255); }
        }

        /// <summary>
        /// Unbounded, as DataContextModelUpdate creates the column (c.String()); without the
        /// attribute the SQL Server Compact convention would cap it at 4000 characters.
        /// </summary>
        [MaxLength]
        public string Notes { get; set; }

        /// <summary>
        /// Unbounded, like <see cref="Notes"/>: selections can be long.
        /// </summary>
        [MaxLength]
        public string SelectionText { get; set; }

        /// <summary>
        /// Drawings over the screenshot, as saved by the drawing canvas. Unbounded, like
        /// <see cref="Notes"/>.
        /// </summary>
        [MaxLength]
        public string ScreenshotMarkup { get; set; }

        /// <summary>
        /// Data-store hash of the screenshot image, or null.
        /// </summary>
        [MaxLength(64)]
        public string ScreenshotImageHash { get; set; }

        /// <summary>
        /// Data-store hash of the saved document content, or null.
        /// </summary>
        [MaxLength(64)]
        [Index]
        public string DocumentContentHash { get; set; }

        /// <summary>
        /// File extension of the saved content without the dot, e.g. "html" or "txt".
        /// </summary>
        [MaxLength(32)]
        public string DocumentContentExtension { get; set; }

        public ApplicationInfo ApplicationInfo { get; set; }

        [Browsable(false)]
        public double? ScreenShotFocusX { get; set; }

        [Browsable(false)]
        public double? ScreenShotFocusY { get; set; }

        /// <summary>
        /// Where in the screenshot the user was working, or null. Stored as ScreenShotFocusX/Y.
        /// </summary>
        [NotMapped]
        public Point? ScreenShotFocusPoint
        {
            get
            {
                return this.ScreenShotFocusX.HasValue && this.ScreenShotFocusY.HasValue
                    ? new Point(this.ScreenShotFocusX.Value, this.ScreenShotFocusY.Value)
                    : (Point?)null;
            }

            set
            {
                this.ScreenShotFocusX = value?.X;
                this.ScreenShotFocusY = value?.Y;
            }
        }

        [Browsable(false)]
        public double? WindowScrollX { get; set; }

        [Browsable(false)]
        public double? WindowScrollY { get; set; }

        /// <summary>
        /// Scroll position of the document window, or null. Stored as WindowScrollX/Y.
        /// </summary>
        [NotMapped]
        public WindowScroll WindowScroll
        {
            get
            {
                return this.WindowScrollX.HasValue && this.WindowScrollY.HasValue
                    ? new WindowScroll(this.WindowScrollX.Value, this.WindowScrollY.Value)
                    : null;
            }

            set
            {
                this.WindowScrollX = value?.X;
                this.WindowScrollY = value?.Y;
            }
        }

        public Guid? TopicId { get; set; }

        /// <summary>
        /// Setting it also sets <see cref="TopicId"/> (null for null), so a detached snapshot
        /// carries the change in its foreign key alone. Exception: a TopicId that was changed
        /// away from the current topic is kept when the topic is cleared, because Entity
        /// Framework clears the navigation that way when the new topic is not loaded.
        /// </summary>
        public Topic Topic
        {
            get
            {
                return this.topic;
            }

            set
            {
                bool foreignKeyChangedSeparately = value == null && this.topic != null && this.TopicId != this.topic.Id;
                this.topic = value;
                if (!foreignKeyChangedSeparately)
                {
                    this.TopicId = value?.Id;
                }
            }
        }

        public ICollection<Locator> Locators { get; set; }

        /// <summary>
        /// The locator with the lowest <see cref="Locator.Priority"/> (ties: lowest hash), so
        /// the captured address stays primary when transforms add alternatives; null without
        /// locators.
        /// </summary>
        [NotMapped]
        public Uri PrimaryUri
        {
            get { return this.GetPrimaryLocator()?.Uri; }
        }

        [NotMapped]
        public string PrimaryUriString
        {
            get { return this.GetPrimaryLocator()?.UriText; }
        }

        [NotMapped]
        public string PrimaryUriHash
        {
            get { return this.GetPrimaryLocator()?.UriHash; }
        }

        /// <summary>
        /// A plain <see cref="Snapshot"/> (also for a <see cref="SnapshotWithLinks"/>) with the
        /// same Id and values, copies of the locators and change infos, and no Topic object but
        /// the same TopicId.
        /// </summary>
        public Snapshot CloneWithoutTopic()
        {
            return new Snapshot
            {
                Id = this.Id,
                CreationInfo = this.CreationInfo?.Copy(),
                LastChangeInfo = this.LastChangeInfo?.Copy(),
                Type = this.Type,
                IsAutoRecorded = this.IsAutoRecorded,
                CaptureLevel = this.CaptureLevel,
                Title = this.Title,
                Notes = this.Notes,
                SelectionText = this.SelectionText,
                ScreenshotMarkup = this.ScreenshotMarkup,
                ScreenshotImageHash = this.ScreenshotImageHash,
                DocumentContentHash = this.DocumentContentHash,
                DocumentContentExtension = this.DocumentContentExtension,
                ApplicationInfo = this.ApplicationInfo?.Copy(),
                ScreenShotFocusX = this.ScreenShotFocusX,
                ScreenShotFocusY = this.ScreenShotFocusY,
                WindowScrollX = this.WindowScrollX,
                WindowScrollY = this.WindowScrollY,
                TopicId = this.topic != null ? this.topic.Id : this.TopicId,
                Locators = this.Locators?.Select(l => l.Copy()).ToList()
            };
        }

        /// <summary>
        /// Data-store hashes of every file this snapshot references: screenshot and document
        /// content. In-memory only; not translatable in a database query.
        /// </summary>
        public IEnumerable<string> GetDataHashes()
        {
            return new[] { this.ScreenshotImageHash, this.DocumentContentHash }
                .Where(h => !string.IsNullOrEmpty(h))
                .Distinct();
        }

        public override bool Equals(object obj)
        {
            var other = obj as Snapshot;
            return !ReferenceEquals(other, null) && other.Id == this.Id;
        }

        public override int GetHashCode()
        {
            return this.Id.GetHashCode();
        }

        public override string ToString()
        {
            return string.Format("{0} <{1}>", this.Title, this.PrimaryUriString);
        }

        public static bool operator ==(Snapshot left, Snapshot right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(Snapshot left, Snapshot right)
        {
            return !Equals(left, right);
        }

        private Locator GetPrimaryLocator()
        {
            return this.Locators?
                .OrderBy(l => l.Priority)
                .ThenBy(l => l.UriHash, StringComparer.Ordinal)
                .FirstOrDefault();
        }
    }
}
