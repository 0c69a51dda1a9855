namespace Flashback.Entities.DataContext
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>
    /// A group of related snapshots. Two topics are equal when their Ids are.
    /// </summary>
    public class Topic : IEntity, IChangeTrackable
    {
        private string title;

        public Topic()
        {
            this.Id = Guid.NewGuid();
            this.CreationInfo = new ChangeInfo();
            this.LastChangeInfo = new ChangeInfo();
            this.Snapshots = new List<Snapshot>();
        }

        public Guid Id { get; set; }

        /// <summary>
        /// Null or empty when the user has not named the topic. Cut to 255 characters.
        /// </summary>
        [Column("Name")]
        [MaxLength(255)]
        public string Title
        {
            get { return this.title; }
            set { this.title = TextUtils.Truncate(value, 255); }
        }

        public ChangeInfo CreationInfo { get; set; }

        public ChangeInfo LastChangeInfo { get; set; }

        public ICollection<Snapshot> Snapshots { get; set; }

        /// <summary>
        /// A detached copy with the same Id, title and change infos and no snapshots.
        /// </summary>
        public Topic CloneWithoutSnapshots()
        {
            return new Topic
            {
                Id = this.Id,
                Title = this.Title,
                CreationInfo = this.CreationInfo?.Copy(),
                LastChangeInfo = this.LastChangeInfo?.Copy()
            };
        }

        public override bool Equals(object obj)
        {
            var other = obj as Topic;
            return !ReferenceEquals(other, null) && other.Id == this.Id;
        }

        public override int GetHashCode()
        {
            return this.Id.GetHashCode();
        }

        public override string ToString()
        {
            return string.IsNullOrEmpty(this.Title) ? this.Id.ToString() : this.Title;
        }

        public static bool operator ==(Topic left, Topic right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(Topic left, Topic right)
        {
            return !Equals(left, right);
        }
    }
}
