namespace Flashback.Application.Spaces.Migrations
{
    using System;
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.1.3-40302")]
    public sealed class DocumentContentExtensionAdded : DbMigration, IMigrationMetadata
    {
        public override void Up()
        {
            AddColumn("dbo.Snapshots", "DocumentContentExtension", c => c.String(maxLength: 32));
        }
        
        public override void Down()
        {
            DropColumn("dbo.Snapshots", "DocumentContentExtension");
        }
        
        string IMigrationMetadata.Id
        {
            get { return "201508100622359_DocumentContentExtensionAdded"; }
        }
        
        string IMigrationMetadata.Source
        {
            get { return null; }
        }
        
        string IMigrationMetadata.Target
        {
            get { return Resources.GetString("Target"); }
        }

        private readonly ResourceManager Resources = new global::System.Resources.ResourceManager(typeof(DocumentContentExtensionAdded));
    }
}
