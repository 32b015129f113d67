// Stand-in for the platform's streamer constants: the tags whose values are not written to logs (patient-identifying attributes, PS3.15 E.1-1 basic profile subset).
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.Streamer
{
    public static class DataObjectStreamerConstants
    {
        private static readonly uint[] filterTags =
        {
            0x00100010u, // Patient's Name
            0x00100020u, // Patient ID
            0x00100030u, // Patient's Birth Date
            0x00100032u, // Patient's Birth Time
            0x00100040u, // Patient's Sex
            0x00101000u, // Other Patient IDs
            0x00101001u, // Other Patient Names
            0x00101040u, // Patient's Address
            0x00102154u, // Patient's Telephone Numbers
            0x00080090u, // Referring Physician's Name
            0x00080080u, // Institution Name
            0x00080081u, // Institution Address
        };

        /// <summary>A new set of the tags whose values logs leave out.</summary>
        public static GenericSet<uint> GetFilterTags()
        {
            return new GenericSet<uint>(filterTags);
        }
    }
}
