/*
 * One observation: salted locator hash, indexed for lookups, UTC time, and whether recorded
 * manually.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flashback.Application.Statistics.DB
{
    public class LocatorRecord
    {
        public long Id { get; set; }
        [Index]
        public string LocatorHash { get; set; }
        public DateTime Date { get; set; }
        public bool IsManuallyRecorded { get; set; }
    }
}
