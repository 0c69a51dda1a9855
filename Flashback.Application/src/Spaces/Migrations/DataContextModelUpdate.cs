namespace Flashback.Application.Spaces.Migrations
{
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;

    /// <summary>
    /// Brings the InitialCreate schema to the entity model before AddCaptureLevel. Scaffolded
    /// from the model difference, then changed where SQL Server Compact cannot convert:
    /// uniqueidentifier revisions become bigint by drop and add (filled from the old timestamps),
    /// and Links.Key is filled before it becomes the primary key. Dates of existing rows are
    /// unknown and get the migration time.
    /// </summary>
    public sealed class DataContextModelUpdate : DbMigration, IMigrationMetadata
    {
        private static readonly string[] RevisionColumns =
        {
            "Links.CreationInfo", "Links.LastChangeInfo", "Snapshots.CreationInfo", "Snapshots.LastChangeInfo",
            "Topics.CreationInfo", "Topics.LastChangeInfo", "Tombstones.DeletionInfo"
        };

        public override void Up()
        {
            DropForeignKey("dbo.Snapshots", "TopicId", "dbo.Topics");
            DropIndex("dbo.Links", new[] { "SourceUriHash" });
            DropIndex("dbo.Snapshots", new[] { "TopicId" });
            DropPrimaryKey("dbo.Links");
            DropPrimaryKey("dbo.Topics");

            foreach (string tableAndPrefix in RevisionColumns)
            {
                string table = tableAndPrefix.Split('.')[0];
                string prefix = tableAndPrefix.Split('.')[1];
                DropIndex("dbo." + table, new[] { prefix + "_Revision" });
                DropColumn("dbo." + table, prefix + "_Revision");
                AddColumn("dbo." + table, prefix + "_Revision", c => c.Long(nullable: false, defaultValue: 0L));
                Sql(string.Format("Update {0} Set {1}_Revision = {1}_Timestamp", table, prefix));
                AddColumn("dbo." + table, prefix + "_Date", c => c.DateTime(nullable: false, defaultValueSql: "GETDATE()"));
                CreateIndex("dbo." + table, prefix + "_Revision");
            }

            AddColumn("dbo.Links", "Key", c => c.String(nullable: false, maxLength: 81));
            AddColumn("dbo.Links", "IsImplicit", c => c.Boolean(nullable: false, defaultValue: false));
            AddColumn("dbo.Snapshots", "Type", c => c.Int(nullable: false, defaultValue: 0));
            AddColumn("dbo.Snapshots", "IsAutoRecorded", c => c.Boolean(nullable: false, defaultValue: false));
            AddColumn("dbo.Snapshots", "Notes", c => c.String());
            AddColumn("dbo.Snapshots", "SelectionText", c => c.String());
            AddColumn("dbo.Snapshots", "ScreenshotMarkup", c => c.String());
            AddColumn("dbo.Snapshots", "ScreenshotImageHash", c => c.String(maxLength: 64));
            AddColumn("dbo.Snapshots", "DocumentTextHash", c => c.String(maxLength: 64));
            AddColumn("dbo.Snapshots", "DocumentHtmlHash", c => c.String(maxLength: 64));
            AddColumn("dbo.Snapshots", "ApplicationInfo_ExeName", c => c.String(maxLength: 255));
            AddColumn("dbo.Snapshots", "ApplicationInfo_Version", c => c.String(maxLength: 128));
            AddColumn("dbo.Snapshots", "ScreenShotFocusX", c => c.Double());
            AddColumn("dbo.Snapshots", "ScreenShotFocusY", c => c.Double());
            AddColumn("dbo.Snapshots", "WindowScrollX", c => c.Double());
            AddColumn("dbo.Snapshots", "WindowScrollY", c => c.Double());

            // The old key was SourceUriHash alone, so these keys are unique.
            Sql("Update Links Set [Key] = SourceUriHash || '-' || COALESCE(TargetUriHash, '')");

            AlterColumn("dbo.Links", "SourceUriHash", c => c.String(maxLength: 40));
            AlterColumn("dbo.Snapshots", "TopicId", c => c.Guid());
            AlterColumn("dbo.Topics", "Id", c => c.Guid(nullable: false));
            AddPrimaryKey("dbo.Links", "Key");
            AddPrimaryKey("dbo.Topics", "Id");
            CreateIndex("dbo.Links", "SourceUriHash");
            CreateIndex("dbo.Snapshots", "TopicId");
            AddForeignKey("dbo.Snapshots", "TopicId", "dbo.Topics", "Id");

            DropColumn("dbo.Links", "Mime");
            DropColumn("dbo.Links", "Title");
            DropColumn("dbo.Links", "IsProtected");
            DropColumn("dbo.Links", "CreationInfo_Timestamp");
            DropColumn("dbo.Links", "LastChangeInfo_Timestamp");
            DropColumn("dbo.Snapshots", "Version");
            DropColumn("dbo.Snapshots", "Uri");
            DropColumn("dbo.Snapshots", "Mime");
            DropColumn("dbo.Snapshots", "Serie");
            DropColumn("dbo.Snapshots", "Event");
            DropColumn("dbo.Snapshots", "Origin");
            DropColumn("dbo.Snapshots", "Author");
            DropColumn("dbo.Snapshots", "Contributor");
            DropColumn("dbo.Snapshots", "IsProtected");
            DropColumn("dbo.Snapshots", "IsReadOnly");
            DropColumn("dbo.Snapshots", "Description");
            DropColumn("dbo.Snapshots", "Content");
            DropColumn("dbo.Snapshots", "CreationInfo_Timestamp");
            DropColumn("dbo.Snapshots", "LastChangeInfo_Timestamp");
            DropColumn("dbo.Topics", "IsProtected");
            DropColumn("dbo.Topics", "IsReadOnly");
            DropColumn("dbo.Topics", "Description");
            DropColumn("dbo.Topics", "Uri");
            DropColumn("dbo.Topics", "CreationInfo_Timestamp");
            DropColumn("dbo.Topics", "LastChangeInfo_Timestamp");
            DropColumn("dbo.Tombstones", "Type");
            DropColumn("dbo.Tombstones", "DeletionInfo_Timestamp");
        }

        /// <summary>
        /// Restores the InitialCreate columns but not their data; fails when topic-less
        /// snapshots or several links per source address exist.
        /// </summary>
        public override void Down()
        {
            AddColumn("dbo.Tombstones", "DeletionInfo_Timestamp", c => c.Long(nullable: false));
            AddColumn("dbo.Tombstones", "Type", c => c.Guid(nullable: false));
            AddColumn("dbo.Topics", "LastChangeInfo_Timestamp", c => c.Long(nullable: false));
            AddColumn("dbo.Topics", "CreationInfo_Timestamp", c => c.Long(nullable: false));
            AddColumn("dbo.Topics", "Uri", c => c.String(maxLength: 4000));
            AddColumn("dbo.Topics", "Description", c => c.String(maxLength: 255));
            AddColumn("dbo.Topics", "IsReadOnly", c => c.Boolean(nullable: false));
            AddColumn("dbo.Topics", "IsProtected", c => c.Boolean(nullable: false));
            AddColumn("dbo.Snapshots", "LastChangeInfo_Timestamp", c => c.Long(nullable: false));
            AddColumn("dbo.Snapshots", "CreationInfo_Timestamp", c => c.Long(nullable: false));
            AddColumn("dbo.Snapshots", "Content", c => c.String(maxLength: 4000));
            AddColumn("dbo.Snapshots", "Description", c => c.String(maxLength: 255));
            AddColumn("dbo.Snapshots", "IsReadOnly", c => c.Boolean(nullable: false));
            AddColumn("dbo.Snapshots", "IsProtected", c => c.Boolean(nullable: false));
            AddColumn("dbo.Snapshots", "Contributor", c => c.String());
            AddColumn("dbo.Snapshots", "Author", c => c.String(maxLength: 64));
            AddColumn("dbo.Snapshots", "Origin", c => c.String());
            AddColumn("dbo.Snapshots", "Event", c => c.String(maxLength: 64));
            AddColumn("dbo.Snapshots", "Serie", c => c.String());
            AddColumn("dbo.Snapshots", "Mime", c => c.String(maxLength: 128));
            AddColumn("dbo.Snapshots", "Uri", c => c.String(maxLength: 4000));
            AddColumn("dbo.Snapshots", "Version", c => c.Int(nullable: false));
            AddColumn("dbo.Links", "LastChangeInfo_Timestamp", c => c.Long(nullable: false));
            AddColumn("dbo.Links", "CreationInfo_Timestamp", c => c.Long(nullable: false));
            AddColumn("dbo.Links", "IsProtected", c => c.Boolean(nullable: false));
            AddColumn("dbo.Links", "Title", c => c.String(maxLength: 4000));
            AddColumn("dbo.Links", "Mime", c => c.String(maxLength: 40));

            DropForeignKey("dbo.Snapshots", "TopicId", "dbo.Topics");
            DropIndex("dbo.Snapshots", new[] { "TopicId" });
            DropIndex("dbo.Links", new[] { "SourceUriHash" });
            DropPrimaryKey("dbo.Topics");
            DropPrimaryKey("dbo.Links");
            AlterColumn("dbo.Topics", "Id", c => c.String(nullable: false, maxLength: 128));
            AlterColumn("dbo.Snapshots", "TopicId", c => c.String(nullable: false, maxLength: 128));
            AlterColumn("dbo.Links", "SourceUriHash", c => c.String(nullable: false, maxLength: 40));

            foreach (string tableAndPrefix in RevisionColumns)
            {
                string table = tableAndPrefix.Split('.')[0];
                string prefix = tableAndPrefix.Split('.')[1];
                DropIndex("dbo." + table, new[] { prefix + "_Revision" });
                DropColumn("dbo." + table, prefix + "_Date");
                DropColumn("dbo." + table, prefix + "_Revision");
                AddColumn("dbo." + table, prefix + "_Revision", c => c.Guid(nullable: false));
                CreateIndex("dbo." + table, prefix + "_Revision");
            }

            DropColumn("dbo.Snapshots", "WindowScrollY");
            DropColumn("dbo.Snapshots", "WindowScrollX");
            DropColumn("dbo.Snapshots", "ScreenShotFocusY");
            DropColumn("dbo.Snapshots", "ScreenShotFocusX");
            DropColumn("dbo.Snapshots", "ApplicationInfo_Version");
            DropColumn("dbo.Snapshots", "ApplicationInfo_ExeName");
            DropColumn("dbo.Snapshots", "DocumentHtmlHash");
            DropColumn("dbo.Snapshots", "DocumentTextHash");
            DropColumn("dbo.Snapshots", "ScreenshotImageHash");
            DropColumn("dbo.Snapshots", "ScreenshotMarkup");
            DropColumn("dbo.Snapshots", "SelectionText");
            DropColumn("dbo.Snapshots", "Notes");
            DropColumn("dbo.Snapshots", "IsAutoRecorded");
            DropColumn("dbo.Snapshots", "Type");
            DropColumn("dbo.Links", "IsImplicit");
            DropColumn("dbo.Links", "Key");

            AddPrimaryKey("dbo.Topics", "Id");
            AddPrimaryKey("dbo.Links", "SourceUriHash");
            CreateIndex("dbo.Snapshots", "TopicId");
            CreateIndex("dbo.Links", "SourceUriHash");
            AddForeignKey("dbo.Snapshots", "TopicId", "dbo.Topics", "Id");
        }

        string IMigrationMetadata.Id
        {
            get { return "201507150000000_DataContextModelUpdate"; }
        }

        string IMigrationMetadata.Source
        {
            get { return null; }
        }

        string IMigrationMetadata.Target
        {
            get { return Resources.GetString("Target"); }
        }

        private readonly ResourceManager Resources = new global::System.Resources.ResourceManager(typeof(DataContextModelUpdate));
    }
}
