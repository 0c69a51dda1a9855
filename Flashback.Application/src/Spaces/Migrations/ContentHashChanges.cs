namespace Flashback.Application.Spaces.Migrations
{
    using System;
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.1.3-40302")]
    public sealed class ContentHashChanges : DbMigration, IMigrationMetadata
    {
        public override void Up()
        {
            AddColumn("dbo.Snapshots", "DocumentContentHash", c => c.String(maxLength: 64));
            Sql("Update Snapshots Set DocumentContentHash = DocumentTextHash where DocumentTextHash is not null");
            Sql("Update Snapshots Set DocumentContentHash = DocumentHtmlHash where DocumentHtmlHash is not null");            
            DropColumn("dbo.Snapshots", "DocumentTextHash");
            DropColumn("dbo.Snapshots", "DocumentHtmlHash");            
        }
        
        public override void Down()
        {
            AddColumn("dbo.Snapshots", "DocumentHtmlHash", c => c.String(maxLength: 64));
            AddColumn("dbo.Snapshots", "DocumentTextHash", c => c.String(maxLength: 64));
            DropColumn("dbo.Snapshots", "DocumentContentHash");
        }
        
        string IMigrationMetadata.Id
        {
            get { return "201508032206298_ContentHashChanges"; }
        }
        
        string IMigrationMetadata.Source
        {
            get { return null; }
        }
        
        string IMigrationMetadata.Target
        {
            get { return Resources.GetString("Target"); }
        }

        private readonly ResourceManager Resources = new global::System.Resources.ResourceManager(typeof(ContentHashChanges));
    }
}
