// Stand-in for the platform information model's performer out-status object: tags of a performer's out-params.
namespace Zentevik.EvvaVex.Public.InformationModels
{
    public enum POSODOM : uint
    {
        /// <summary>Out-param: status of the performer's run (0 done, 0x3001 done with failed sub-operations).</summary>
        priPerformerStatus = 0x30017250u
    }
}
