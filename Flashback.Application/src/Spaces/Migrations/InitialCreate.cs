using System;
using System.CodeDom.Compiler;
using System.Data.Entity.Migrations;
using System.Data.Entity.Migrations.Infrastructure;
using System.Resources;

namespace Flashback.Application.Spaces.Migrations {
    [GeneratedCode("EntityFramework.Migrations", "6.1.3-40302")]
    public sealed class InitialCreate : DbMigration, IMigrationMetadata {
        private readonly ResourceManager Resources = new ResourceManager(typeof(InitialCreate));

        string IMigrationMetadata.Id {
            get { return "201506290057160_InitialCreate"; }
        }

        string IMigrationMetadata.Source {
            get { return null; }
        }

        string IMigrationMetadata.Target {
            get { return Resources.GetString("Target"); }
        }

        public override void Up() {
            CreateTable(
                "dbo.Links",
                c => new {
                    SourceUriHash = c.String(nullable: false, maxLength: 40),
                    SourceUri = c.String(maxLength: 4000),
                    TargetUriHash = c.String(maxLength: 40),
                    TargetUri = c.String(maxLength: 4000),
                    Mime = c.String(maxLength: 40),
                    Title = c.String(maxLength: 4000),
                    IsProtected = c.Boolean(nullable: false),
                    CreationInfo_Revision = c.Guid(nullable: false),
                    CreationInfo_Timestamp = c.Long(nullable: false),
                    LastChangeInfo_Revision = c.Guid(nullable: false),
                    LastChangeInfo_Timestamp = c.Long(nullable: false),
                })
                .PrimaryKey(t => t.SourceUriHash)
                .Index(t => t.SourceUriHash)
                .Index(t => t.TargetUriHash)
                .Index(t => t.CreationInfo_Revision)
                .Index(t => t.LastChangeInfo_Revision);
            
            CreateTable(
                "dbo.Locators",
                c => new {
                    SnapshotId = c.Guid(nullable: false),
                    UriHash = c.String(nullable: false, maxLength: 40),
                    Uri = c.String(maxLength: 4000),
                    Rank = c.Byte(nullable: false),
                })
                .PrimaryKey(t => new { t.SnapshotId, t.UriHash })
                .ForeignKey("dbo.Snapshots", t => t.SnapshotId, cascadeDelete: true)
                .Index(t => t.SnapshotId)
                .Index(t => t.UriHash);
            
            CreateTable(
                "dbo.Snapshots",
                c => new {
                    Id = c.Guid(nullable: false),
                    Version = c.Int(nullable: false),
                    Uri = c.String(maxLength: 4000),
                    Mime = c.String(maxLength: 128),
                    Serie = c.String(),
                    Event = c.String(maxLength: 64),
                    Origin = c.String(),
                    Author = c.String(maxLength: 64),
                    Contributor = c.String(),
                    IsProtected = c.Boolean(nullable: false),
                    IsReadOnly = c.Boolean(nullable: false),
                    Title = c.String(maxLength: 255),
                    Description = c.String(maxLength: 255),
                    Content = c.String(maxLength: 4000),
                    CreationInfo_Revision = c.Guid(nullable: false),
                    CreationInfo_Timestamp = c.Long(nullable: false),
                    LastChangeInfo_Revision = c.Guid(nullable: false),
                    LastChangeInfo_Timestamp = c.Long(nullable: false),
                    TopicId = c.String(nullable: false, maxLength: 128),
                })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.Topics", t => t.TopicId)
                .Index(t => t.TopicId)
                .Index(t => t.CreationInfo_Revision)
                .Index(t => t.LastChangeInfo_Revision);
            
            CreateTable(
                "dbo.Tombstones",
                c => new {
                    ItemId = c.Guid(nullable: false),
                    Type = c.Guid(nullable: false),
                    DeletionInfo_Revision = c.Guid(nullable: false),
                    DeletionInfo_Timestamp = c.Long(nullable: false),
                })
                .PrimaryKey(t => t.ItemId)
                .Index(t => t.DeletionInfo_Revision);
            
            CreateTable(
                "dbo.Topics",
                c => new {
                    Id = c.String(nullable: false, maxLength: 128),
                    IsProtected = c.Boolean(nullable: false),
                    IsReadOnly = c.Boolean(nullable: false),
                    Name = c.String(maxLength: 255),
                    Description = c.String(maxLength: 255),
                    Uri = c.String(maxLength: 4000),
                    CreationInfo_Revision = c.Guid(nullable: false),
                    CreationInfo_Timestamp = c.Long(nullable: false),
                    LastChangeInfo_Revision = c.Guid(nullable: false),
                    LastChangeInfo_Timestamp = c.Long(nullable: false),
                })
                .PrimaryKey(t => t.Id)
                .Index(t => t.CreationInfo_Revision)
                .Index(t => t.LastChangeInfo_Revision);
            
        }
        
        public override void Down() {
            DropForeignKey("dbo.Snapshots", "TopicId", "dbo.Topics");
            DropForeignKey("dbo.Locators", "SnapshotId", "dbo.Snapshots");
            DropIndex("dbo.Tombstones", new[] { "DeletionInfo_Revision" });
            DropIndex("dbo.Topics", new[] { "LastChangeInfo_Revision" });
            DropIndex("dbo.Topics", new[] { "CreationInfo_Revision" });
            DropIndex("dbo.Snapshots", new[] { "LastChangeInfo_Revision" });
            DropIndex("dbo.Snapshots", new[] { "CreationInfo_Revision" });
            DropIndex("dbo.Snapshots", new[] { "TopicId" });
            DropIndex("dbo.Locators", new[] { "UriHash" });
            DropIndex("dbo.Locators", new[] { "SnapshotId" });
            DropIndex("dbo.Links", new[] { "LastChangeInfo_Revision" });
            DropIndex("dbo.Links", new[] { "CreationInfo_Revision" });
            DropIndex("dbo.Links", new[] { "TargetUriHash" });
            DropIndex("dbo.Links", new[] { "SourceUriHash" });
            DropTable("dbo.Tombstones");
            DropTable("dbo.Topics");
            DropTable("dbo.Snapshots");
            DropTable("dbo.Locators");
            DropTable("dbo.Links");
        }
    }
}
