namespace Flashback.Application.Migrations.Space2to3
{
    using System.IO;

    /// <summary>
    /// Brings a version 2 space to version 3. The database already follows the model through its
    /// EF migrations, and the V3 full-text index is built from the database by the searcher when
    /// it starts on the new, empty index folder; what is left of V2 is its index folder.
    /// </summary>
    public class SpaceV2ToV3Migrator
    {
        private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

        public void MigrateSpace(ISpace space, string oldFtsFolder)
        {
            if (Directory.Exists(oldFtsFolder))
            {
                Log.Debug("Deleting the V2 index of space {0}", space.Id);
                Directory.Delete(oldFtsFolder, true);
            }
        }
    }
}
