/*
 * Configures Entity Framework migrations for SpaceDataContext: automatic migrations are off and
 * Seed adds no data.
 */
namespace Flashback.Application.Spaces.Migrations
{
    using System.Data.Entity.Migrations;
    internal sealed class SpaceDataContextConfiguration : DbMigrationsConfiguration<SpaceDataContext>
    {
        public SpaceDataContextConfiguration()
        {
            AutomaticMigrationsEnabled = false;
            // Relative folder where new migration classes get scaffolded.
            MigrationsDirectory = @"Spaces\Migrations";
        }
        protected override void Seed(SpaceDataContext context)
        {            
        }
    }
}
