namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Performer
{
	public interface ITransferPerformer
	{
	}
}
