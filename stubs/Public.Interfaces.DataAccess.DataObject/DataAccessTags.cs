// Stand-in for the platform's well-known context and parameter tags (private group 0x3001).
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public enum DataAccessTags : uint
    {
        /// <summary>Home directory of a file plug-in.</summary>
        ContextHomeDir = 0x30011024u,
        /// <summary>Service address handed to a plug-in as its object location (805377263).</summary>
        ServiceUri = 0x300114EFu,
        /// <summary>Host name that overrides the one in ServiceUri (805376049).</summary>
        ServerName = 0x30011031u,
        /// <summary>Port that overrides the one in ServiceUri (805376041).</summary>
        ServerPort = 0x30011029u,
        /// <summary>Replaces the first path segment of the service name (805397410).</summary>
        ServiceUriSuffix = 0x300163A2u,
        /// <summary>Chunk size in kilobytes for remote reads and writes (805377264).</summary>
        ServerChunkSize = 0x300114F0u,
        /// <summary>In-parameter flag: apply the preferred presentation state.</summary>
        ApplyPreferredPS = 0x300115F5u,
    }
}
