namespace Flashback.Application.Spaces.Migrations
{
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.1.3-40302")]
    public sealed class DocumentContentHashIndexAdded : DbMigration, IMigrationMetadata
    {
        public override void Up()
        {
            CreateIndex("dbo.Snapshots", "DocumentContentHash");
        }
        
        public override void Down()
        {
            DropIndex("dbo.Snapshots", new[] { "DocumentContentHash" });
        }
        
        string IMigrationMetadata.Id
        {
            get { return "201508162252057_DocumentContentHashIndexAdded"; }
        }
        
        string IMigrationMetadata.Source
        {
            get { return null; }
        }
        
        string IMigrationMetadata.Target
        {
            get { return Resources.GetString("Target"); }
        }

        private readonly ResourceManager Resources = new global::System.Resources.ResourceManager(typeof(DocumentContentHashIndexAdded));
    }
}
