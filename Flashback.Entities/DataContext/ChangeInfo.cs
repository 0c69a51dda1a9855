namespace Flashback.Entities.DataContext
{
    using System;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Threading;

    /// <summary>
    /// When an entity was created, changed or deleted. Stored as the columns
    /// <c>{Property}_Revision</c> and <c>{Property}_Date</c> of the owning table.
    /// </summary>
    [ComplexType]
    public class ChangeInfo
    {
        private static long lastRevision;

        /// <summary>
        /// Takes the next revision and the current UTC time. Every new instance gets a revision
        /// higher than any earlier one, also across restarts, because revisions follow the clock
        /// in ticks.
        /// </summary>
        public ChangeInfo()
        {
            this.Revision = NextRevision();
            this.Date = DateTime.UtcNow;
        }

        /// <summary>
        /// Grows with every change, so "changed since revision N" finds exactly what changed
        /// after N (the full-text index catches up this way).
        /// </summary>
        [Index]
        public long Revision { get; set; }

        /// <summary>
        /// UTC.
        /// </summary>
        public DateTime Date { get; set; }

        /// <summary>
        /// A separate instance with the same revision and date.
        /// </summary>
        internal ChangeInfo Copy()
        {
            return (ChangeInfo)this.MemberwiseClone();
        }

        private static long NextRevision()
        {
            long now = DateTime.UtcNow.Ticks;
            while (true)
            {
                long last = Interlocked.Read(ref lastRevision);
                long next = now > last ? now : last + 1;
                if (Interlocked.CompareExchange(ref lastRevision, next, last) == last)
                {
                    return next;
                }
            }
        }
    }
}
