/*
 * One content filter row: a required domain of up to 512 characters, indexed for lookups, and a
 * required category name of up to 128.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flashback.Application.ContentFilter.DB
{
	public class WebSiteRecord
	{
		public int Id { get; set; }

		[Index]
		[MaxLength(512)]
		[Required]
		public string Domain { get; set; }

		[MaxLength(128)]
		[Required]
		public string Category { get; set; }
	}
}
