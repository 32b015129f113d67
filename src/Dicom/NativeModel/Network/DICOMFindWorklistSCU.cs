using System;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network
{
    /// <summary>
    /// The C-FIND SCU of the Modality Worklist Information Model: queries as DICOMFindSCU does, under
    /// the worklist FIND SOP class instead of a query/retrieve model.
    /// </summary>
    public class DICOMFindWorklistSCU : DICOMFindSCU
    {
        /// <summary>Modality Worklist Information Model - FIND (PS3.4 K.6).</summary>
        public const String MODALITY_WORKLIST_FIND_SOP_CLASS_UID = "1.2.840.10008.5.1.4.31";

        /// <summary>
        /// A worklist query always goes under the worklist SOP class the association negotiated.
        /// </summary>
        protected internal override void DetermineRootSOPClassUID()
        {
            rootSOPClassUID = MODALITY_WORKLIST_FIND_SOP_CLASS_UID;
        }
    }
}
