using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;

namespace Zentevik.EvvaVex.Private.Connectivity.MultiFormat
{
	/// <summary>
	/// Defines the id of each faultpoint used in the MultiFormat library
	/// </summary>
	public sealed class LogEvent : BaseLogEvent
	{
		/// <summary>
		/// Every event below shares this OID. Each fault point number must be unique within it.
		/// </summary>
		private const int OID = 10300;

		internal static readonly BaseLogEvent unknown = new LogEvent().Init(OID, 0, "UNKNOWN");   // fp number 0
		internal static readonly BaseLogEvent multiformatDetails = new LogEvent().Init(OID, 1, "MULTIFORMAT_DETAILS");   // fp number 1
		internal static readonly BaseLogEvent multiformatWrite = new LogEvent().Init(OID, 2, "MULTIFORMAT_WRITE");   // fp number 2
		internal static readonly BaseLogEvent repository = new LogEvent().Init(OID, 3, "REPOSITORY");   // fp number 3
		internal static readonly BaseLogEvent repositoryConnection = new LogEvent().Init(OID, 4, "REPOSITORYCONNECTION");   // fp number 4
		/// <summary>
		/// Each streamer logs under fault point 5. Its name is lowercase, unlike the others.
		/// </summary>
		internal static readonly BaseLogEvent streamer = new LogEvent().Init(OID, 5, "streamer");   // fp number 5
		internal static readonly BaseLogEvent movieDetails = new LogEvent().Init(OID, 6, "MOVIE_DETAILS");   // fp number 6

		/// <summary>
		/// The private constructor allows only the static instances above.
		/// </summary>
		private LogEvent()// prevents the compiler from creating a default constructor
		{}
	}
}
