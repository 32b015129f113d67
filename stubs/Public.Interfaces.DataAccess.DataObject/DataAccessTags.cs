// Stand-in for the platform's well-known context and parameter tags (private group 0x3001).
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public enum DataAccessTags : uint
    {
        /// <summary>Home directory of a file plug-in.</summary>
        ContextHomeDir = 0x30011024u,
        /// <summary>Service address handed to a plug-in as its object location.</summary>
        ServiceUri = 0x300115EFu,
        ServerName = 0x300115F1u,
        ServerPort = 0x300115F2u,
        ServiceUriSuffix = 0x300115F3u,
        ServerChunkSize = 0x300115F4u,
        /// <summary>In-parameter flag: apply the preferred presentation state.</summary>
        ApplyPreferredPS = 0x300115F5u,
    }
}
