/*
 * Converts a Research to text for a named style, or to an RTF string given a WPF FlowDocument.
 */
using System.Windows.Documents;
using Flashback.Entities.Old;

namespace Flashback.Application.Converters
{
	public interface IResearchConverter
	{
		string ConvertToText(Research research, string styleName);
		string ConvertToRtf(Research research, FlowDocument flowDocument);
	}
}
