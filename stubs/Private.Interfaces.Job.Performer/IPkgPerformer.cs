// Stand-in for the platform's marker of a performer delivered in a package (the job scheduler loads it by alias); it asks no members of its own.
namespace Zentevik.EvvaVex.Private.Interfaces.Job.Performer
{
	public interface IPkgPerformer
	{
	}
}
