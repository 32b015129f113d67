// Stand-in for the platform's data-access constants: representation codes of the writes and the tags (IIDs) of referenced-image attributes.
using Zentevik.EvvaVex.Public.Types;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public static class DataAccessConstants
    {
        public const int UI_VR = (int)DorlelioVR.Type.CS;
        public const int SS_VR = (int)DorlelioVR.Type.SS;
        public const int SQ_VR = (int)DorlelioVR.Type.SQ_ARRAY;

        public const uint ReferencedImageSequenceEnt_IID = 0x00081140;
        public const uint ReferencedSOPClassUIDEnt_IID = 0x00081150;
        public const uint ReferencedSOPInstanceUIDEnt_IID = 0x00081155;
        /// <summary>Private attributes of a service request: the SOP class and instance a request is made for.</summary>
        public const uint DestinationSOPClassUIDEnt_IID = 0x30017010;
        public const uint DestinationSOPInstanceUIDEnt_IID = 0x30017011;
    }
}
