// Stand-in for the platform's DIMSE C-FIND response statuses (PS3.4 C.4.1.1.4).
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public static class DICOMCommandStatusConstants
    {
        /// <summary>Pending: matches are continuing, all optional keys supported.</summary>
        public const ushort PENDING = 0xFF00;
        /// <summary>Pending: matches are continuing, one or more optional keys not supported.</summary>
        public const ushort PENDING_KEY_NOT_MATCHED = 0xFF01;
    }
}
