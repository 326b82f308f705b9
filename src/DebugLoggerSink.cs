/*
 * A Serilog sink whose Emit discards every event it receives.
 */
using Serilog.Core;
using Serilog.Events;

namespace TransferAgentService
{
	public class DebugLoggerSink : ILogEventSink
	{
		public void Emit(LogEvent logEvent)
		{
		}
	}
}
