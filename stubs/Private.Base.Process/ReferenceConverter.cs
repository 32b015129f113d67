// Stand-in for the platform's reference converter: keeps the single-frame to multi-frame UID mappings of a transfer and rewrites references (0008,1155 / 0008,1150) by them.
using System.Collections.Generic;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.Process;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Base.Process
{
    public class ReferenceConverter : IReferenceConversion
    {
        private readonly Dictionary<string, string> instanceMap = new Dictionary<string, string>();
        private readonly Dictionary<string, string> classMap = new Dictionary<string, string>();
        private readonly Dictionary<string, string> sfToMf = new Dictionary<string, string>();
        private readonly Dictionary<string, List<string>> oldToNew = new Dictionary<string, List<string>>();

        public string ActivePatientID { get; set; }
        public string MFReference { get; set; }
        public string SFReference { get; set; }

        private readonly Dictionary<string, List<string>> mfToSf = new Dictionary<string, List<string>>();

        public void SetMappingForMFReference(IDataObject sfObject, string mfSopInstanceUID)
        {
            string sf = DAIUtil.GetStringValue(sfObject, 0x00080018u);
            if (sf == null || mfSopInstanceUID == null) return;
            List<string> frames;
            if (!mfToSf.TryGetValue(mfSopInstanceUID, out frames)) mfToSf[mfSopInstanceUID] = frames = new List<string>();
            frames.Add(sf);
        }

        /// <summary>A reference (0008,1155) to a split multi-frame instance points at the single-frame instance of its referenced frame (0008,1160; the first without one), of class SFReference.</summary>
        public IDataObject ConvertMFReference2SFReference(IDataObject dataObject, bool recursive)
        {
            if (dataObject == null) return null;
            string uid = DAIUtil.GetStringValue(dataObject, 0x00081155u);
            List<string> frames;
            if (uid != null && mfToSf.TryGetValue(uid, out frames) && frames.Count > 0)
            {
                int frame = dataObject.HasAttribute(0x00081160u) ? DAIUtil.GetInt32Value(dataObject, 0x00081160u) : 1;
                DAIUtil.SetStringValue(dataObject, 0x00081155u, frames[frame >= 1 && frame <= frames.Count ? frame - 1 : 0]);
                if (SFReference != null) DAIUtil.SetStringValue(dataObject, 0x00081150u, SFReference);
                if (dataObject.HasAttribute(0x00081160u)) ((IDataObjectWriteAccess)dataObject).RemoveTag(0x00081160u);
            }
            if (recursive)
                foreach (uint tag in dataObject.AttributeTags)
                {
                    int r = dataObject.GetDORLELIORepresentation(tag);
                    if (r != 19 && r != 20) continue;
                    IDataObject[] items = dataObject.GetDataObject(tag);
                    if (items != null)
                        foreach (IDataObject item in items) ConvertMFReference2SFReference(item, true);
                }
            return dataObject;
        }

        public void ClearHashMapping()
        {
            instanceMap.Clear();
            classMap.Clear();
            mfToSf.Clear();
            sfToMf.Clear();
            oldToNew.Clear();
        }

        public void SetSOPInstanceUIDMappingForSFReference(string sfSopInstanceUID, string mfSopInstanceUID) { Put(instanceMap, sfSopInstanceUID, mfSopInstanceUID); Put(sfToMf, sfSopInstanceUID, mfSopInstanceUID); }
        public void SetmfSOPInstance2mfSOPClassMapping(string mfSopInstanceUID, string mfSopClassUID) { Put(classMap, mfSopInstanceUID, mfSopClassUID); }
        public void SetOld2NewSopInstanceMapping(string oldSopInstanceUID, string newSopInstanceUID)
        {
            Put(instanceMap, oldSopInstanceUID, newSopInstanceUID);
            if (oldSopInstanceUID == null || newSopInstanceUID == null) return;
            List<string> news;
            if (!oldToNew.TryGetValue(oldSopInstanceUID, out news)) oldToNew[oldSopInstanceUID] = news = new List<string>();
            if (!news.Contains(newSopInstanceUID)) news.Add(newSopInstanceUID);
        }

        /// <summary>The new SOP instances made from the old one (several when it was split), or null.</summary>
        public System.Collections.IList GetNewSopInstanceUIDForOldSopInstance(string oldSopInstanceUID)
        {
            List<string> news;
            return oldSopInstanceUID != null && oldToNew.TryGetValue(oldSopInstanceUID, out news) ? news : null;
        }

        /// <summary>The multi-frame instance the single-frame instance went into, or null.</summary>
        public string GetSOPInstanceUIDMappingForSFReference(string sfSopInstanceUID) { return Get(sfToMf, sfSopInstanceUID); }
        public string GetmfSOPInstance2mfSOPClassMapping(string mfSopInstanceUID) { return Get(classMap, mfSopInstanceUID); }
        public string GetNewSOPInstance2NewSOPClassMapping(string newSopInstanceUID) { return Get(classMap, newSopInstanceUID); }

        private static string Get(Dictionary<string, string> map, string key)
        {
            string value;
            return key != null && map.TryGetValue(key, out value) ? value : null;
        }
        public void SetNewSOPInstance2NewSOPClassMapping(string newSopInstanceUID, string newSopClassUID) { Put(classMap, newSopInstanceUID, newSopClassUID); }

        /// <summary>Maps the SOP instance of a frame position object (0008,0018) to the multi-frame instance of MFReference's class being built.</summary>
        public void SetMappingForSFFrameReference(IDataObject normalizedSFPosition) { MapToMF(normalizedSFPosition); }
        public void SetMappingForSFReference(IDataObject derivedSFImage) { MapToMF(derivedSFImage); }

        public IDataObject ConvertSFReference2MFReference(IDataObject composite, IDataObject storeSettings, IDataDictionary dictionary, IDataRepositoryConnection sourceConnection, ref bool converted)
        {
            if (composite != null) converted |= Rewrite(composite);
            return composite;
        }

        private void MapToMF(IDataObject sfObject)
        {
            string sf = DAIUtil.GetStringValue(sfObject, 0x00080018u);
            if (sf != null && MFReference != null && !instanceMap.ContainsKey(sf)) classMap[sf] = MFReference;
        }

        private static void Put(Dictionary<string, string> map, string key, string value)
        {
            if (key != null && value != null) map[key] = value;
        }

        private bool Rewrite(IDataObject dataObject)
        {
            bool changed = false;
            string uid = DAIUtil.GetStringValue(dataObject, 0x00081155u), mf, cls;
            if (uid != null && instanceMap.TryGetValue(uid, out mf))
            {
                DAIUtil.SetStringValue(dataObject, 0x00081155u, mf);
                if (classMap.TryGetValue(mf, out cls)) DAIUtil.SetStringValue(dataObject, 0x00081150u, cls);
                changed = true;
            }
            foreach (uint tag in dataObject.AttributeTags)
            {
                int r = dataObject.GetDORLELIORepresentation(tag);
                if (r != 19 && r != 20) continue;
                IDataObject[] items = dataObject.GetDataObject(tag);
                if (items == null) continue;
                foreach (IDataObject item in items)
                    if (item != null && Rewrite(item)) changed = true;
            }
            return changed;
        }
    }
}
