/*
 * Space paths kept through the configuration manager: the personal space, the history space and
 * every space that was open at the last Stop. SpaceManager fills them in on Start and rewrites
 * them on Stop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using AutoMapper;
using Flashback.Common;

namespace Flashback.Application
{
	public class SpaceSettings : ISettingsBase
	{
		private static readonly IMapper Mapper;

		static SpaceSettings()
		{
			// One shared self-map that Clone uses to copy an instance into a new SpaceSettings.
			Mapper = new MapperConfiguration(c => c.CreateMap<SpaceSettings, SpaceSettings>()).CreateMapper();
		}

		public SpaceSettings()
		{
			// Paths are compared ordinal and case-insensitive, so "C:\Spaces\A" and "c:\spaces\a"
			// count as one entry.
			this.OpenLocalSpacePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		}

		public HashSet<string> OpenLocalSpacePaths { get; set; }

		public string PersonalSpacePath { get; set; }

		public string HistorySpacePath { get; set; }

		public virtual ISettingsBase Clone()
		{
			return Mapper.Map<SpaceSettings, SpaceSettings>(this);
		}

		public override string ToString()
		{
			Contract.Ensures(Contract.Result<string>() != null);

			return string.Format("OpenLocalSpacePaths: {0}, PersonalSpacePath: {1}, HistorySpacePath: {2}", string.Join(", ", this.OpenLocalSpacePaths), this.PersonalSpacePath, this.HistorySpacePath);
		}
	}
}
