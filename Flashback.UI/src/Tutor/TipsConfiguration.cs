/*
 * Holds flags for which one-time tips have already been shown, saved as settings. Clone returns a
 * new instance with both flags copied through a static AutoMapper self-map.
 */
using AutoMapper;
using Flashback.Common;

namespace Flashback.UI.Tutor
{
	public class TipsConfiguration : ISettingsBase
	{
		private static readonly IMapper Mapper;

		static TipsConfiguration()
		{
			Mapper = new MapperConfiguration(c => c.CreateMap<TipsConfiguration, TipsConfiguration>()).CreateMapper();
		}

		public bool ShowedAppClosingTip { get; set; }

		public bool ShowedWelcomeTour { get; set; }

		public virtual ISettingsBase Clone()
		{
			return Mapper.Map<TipsConfiguration, TipsConfiguration>(this);
		}
	}
}
