/*
 * Sends feedback or a diagnostic report asynchronously; the report's email and description default
 * to empty strings.
 */
using System.Threading.Tasks;

namespace Flashback.Application
{
	public interface IFeedbackSender
	{
		Task SendFeedback(string tag, string email, string text);
		Task<int> SendDiagnosticReport(string tag, string email = "", string description = "");
	}
}
