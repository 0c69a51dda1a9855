namespace Flashback.Application.Spaces.Migrations
{
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.1.3-40302")]
    public sealed class AddCaptureLevel : DbMigration, IMigrationMetadata
    {
        public override void Up()
        {
		    AddColumn("dbo.Snapshots", "CaptureLevel", c => c.Int(nullable: false, defaultValue: 0));
            Sql(string.Format("Update Snapshots Set CaptureLevel={0} where IsAutoRecorded = 1", 0));
            Sql(string.Format("Update Snapshots Set CaptureLevel={0} where IsAutoRecorded = 0", 20));
        }
        
        public override void Down()
        {
            DropColumn("dbo.Snapshots", "CaptureLevel");
        }
        
        string IMigrationMetadata.Id
        {
            get { return "201508012348005_AddCaptureLevel"; }
        }
        
        string IMigrationMetadata.Source
        {
            get { return null; }
        }
        
        string IMigrationMetadata.Target
        {
            get { return Resources.GetString("Target"); }
        }

        private readonly ResourceManager Resources = new global::System.Resources.ResourceManager(typeof(AddCaptureLevel));
    }
}
