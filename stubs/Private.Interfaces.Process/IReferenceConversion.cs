// Stand-in for the platform's reference converter: keeps the UID mappings made while single-frame objects become multi-frame (and back), so references between objects can be rewritten.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Interfaces.Process
{
    public interface IReferenceConversion
    {
        string ActivePatientID { get; set; }
        string MFReference { get; set; }
        void SetSOPInstanceUIDMappingForSFReference(string sfSopInstanceUID, string mfSopInstanceUID);
        void SetmfSOPInstance2mfSOPClassMapping(string mfSopInstanceUID, string mfSopClassUID);
        void SetOld2NewSopInstanceMapping(string oldSopInstanceUID, string newSopInstanceUID);
        void SetNewSOPInstance2NewSOPClassMapping(string newSopInstanceUID, string newSopClassUID);
        void SetMappingForSFFrameReference(IDataObject normalizedSFPosition);
        void SetMappingForSFReference(IDataObject derivedSFImage);
        /// <summary>The composite with its references to single-frame instances rewritten to the multi-frame ones they went into; converted tells whether any was.</summary>
        IDataObject ConvertSFReference2MFReference(IDataObject composite, IDataObject storeSettings, IDataDictionary dictionary,
            Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository.IDataRepositoryConnection sourceConnection, ref bool converted);
    }
}
