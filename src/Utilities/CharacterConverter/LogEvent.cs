/*
 * Declares the character converter's log events, each made through the private constructor and
 * Init with the shared constant, its own number and a name.
 */
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;

namespace Zentevik.EvvaVex.Private.Connectivity.Utilities.CharacterConverter
{
	public sealed class LogEvent : BaseLogEvent
	{
		private LogEvent()
		{
		}

		private const int oid = 10245;
		internal static readonly BaseLogEvent unknown = new LogEvent().Init(oid, 0, "unknown");
		internal static readonly BaseLogEvent charsetDetails = new LogEvent().Init(oid, 1, "charsetDetails");
	}
}
