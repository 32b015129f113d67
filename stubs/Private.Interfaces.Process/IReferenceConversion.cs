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
        /// <summary>The SOP class of the single-frame instances multi-frame ones are split into.</summary>
        string SFReference { get; set; }
        /// <summary>Notes that the single-frame object was made from the next frame of the multi-frame instance.</summary>
        void SetMappingForMFReference(IDataObject sfObject, string mfSopInstanceUID);
        /// <summary>The object with its references to multi-frame instances rewritten to the single-frame ones made from them.</summary>
        IDataObject ConvertMFReference2SFReference(IDataObject dataObject, bool recursive);
        System.Collections.IList GetNewSopInstanceUIDForOldSopInstance(string oldSopInstanceUID);
        string GetSOPInstanceUIDMappingForSFReference(string sfSopInstanceUID);
        string GetmfSOPInstance2mfSOPClassMapping(string mfSopInstanceUID);
        string GetNewSOPInstance2NewSOPClassMapping(string newSopInstanceUID);
        /// <summary>Forgets all mappings.</summary>
        void ClearHashMapping();
    }
}
