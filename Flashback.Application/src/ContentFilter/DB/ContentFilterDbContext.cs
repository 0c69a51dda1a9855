/*
 * Entity Framework context over a caller-supplied connection; when contextOwnsConnection is true,
 * disposing the context also disposes that connection.
 */
using System.Data.Entity;

namespace Flashback.Application.ContentFilter.DB
{
	public class ContentFilterDbContext : DbContext
	{
		public DbSet<WebSiteRecord> WebSiteRecords { get; set; }

		public ContentFilterDbContext(System.Data.Common.DbConnection existingConnection, bool contextOwnsConnection)
			: base(existingConnection, contextOwnsConnection)
		{
		}
	}
}
