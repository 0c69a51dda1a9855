/*
 * Holds two fixed Guid identifiers for special spaces; they are static readonly, so each is
 * created once per process.
 */
namespace Flashback.Application
{
    using System;

    public static class WellKnownSpaces
    {
        #region Static Fields

        public static readonly Guid TempHistorySpaceId = new Guid("1CB6ECE5-DAD7-4F86-8739-0FFA61C86CFF");

        public static readonly Guid AllSpacesSpaceId = new Guid("A37B5E62-6229-4FD6-838C-C67AEFE111BD");

        #endregion
    }
}
