// Stand-in for the DICOM object toolkit's conversion of a data object into a DICOM object (VRs from the standard dictionary, sequences and bulk data included).
using System;
using Zentevik.EvvaVex.Private.Base.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.MiveLio.DicomFactory;

namespace Zentevik.EvvaVex.Public.Connectivity.Foundation.DicomObjectToolKit
{
    public static class DicomObjectFromDataObject
    {
        /// <summary>Pixel, float pixel, double float pixel and waveform data: the tags held as bulk data.</summary>
        private static readonly uint[] BulkTags = { 0x7FE00010u, 0x7FE00008u, 0x7FE00009u, 0x54001010u };

        public static DicomObject GetDicomObject(IDataObjectWriteAccess dataObject)
        {
            IDataObject source = (IDataObject)dataObject;
            DataObjectOnDicomObject wrapped = dataObject as DataObjectOnDicomObject;
            if (wrapped != null)
            {
                // The wrapper's own values, plus bulk data it may hold beside its DICOM object.
                DicomObject copy = wrapped.DicomObject.Clone();
                foreach (uint tag in BulkTags)
                {
                    if (copy.Contains(tag)) continue;
                    IBulkData[] bulk = source.GetBulkData(tag);
                    if (bulk != null && bulk.Length > 0 && bulk[0] != null && bulk[0].Size > 0) copy.SetValues(tag, VROf(tag, bulk), BytesOf(bulk[0]));
                }
                return copy;
            }
            DicomObject result = DicomObjectFactory.CreateDicomObject();
            foreach (uint tag in source.AttributeTags)
            {
                Array values;
                try { values = DataObjectUtil.GetValues(source, tag); }
                catch (Exception) { continue; }
                if (values == null) continue;
                IDataAttribute attribute = source.GetAttribute(tag);
                result.SetValues(tag, VROf(tag, values, attribute == null ? -1 : attribute.DICOMRepresentation), ToDicomValues(values));
            }
            return result;
        }

        /// <summary>Values as a DICOM object holds them: items as DICOM objects, bulk data as bytes.</summary>
        public static Array ToDicomValues(Array values)
        {
            IDataObject[] items = values as IDataObject[];
            if (items != null)
            {
                DicomObject[] converted = new DicomObject[items.Length];
                for (int i = 0; i < items.Length; i++) converted[i] = GetDicomObject(items[i]);
                return converted;
            }
            IBulkData[] bulk = values as IBulkData[];
            if (bulk != null) return bulk.Length == 0 ? new byte[0] : BytesOf(bulk[0]);
            return values;
        }

        public static byte[] BytesOf(IBulkData bulk)
        {
            byte[] bytes = null;
            IBulkDataRandomAccess random = bulk as IBulkDataRandomAccess;
            IBulkDataStreamAccess stream = bulk as IBulkDataStreamAccess;
            if (random == null && stream != null)
            {
                // Bulk data that can only be streamed (e.g. as it came in over the network) is read once, in order.
                bytes = new byte[bulk.Size];
                long done = 0;
                bool atEnd = false;
                while (done < bytes.Length && !atEnd)
                {
                    long n = stream.ReadNext(1, bytes.Length - done, ref bytes, done, out atEnd);
                    if (n <= 0) break;
                    done += n;
                }
                if (done < bytes.Length) throw new System.IO.IOException("Bulk data ended after " + done + " of " + bytes.Length + " bytes");
                return bytes;
            }
            if (random == null) throw new NotSupportedException("Bulk data " + bulk.GetType().Name + " cannot be read at random");
            bytes = new byte[bulk.Size];
            random.GetBulkSegment(0, bulk.Size, ref bytes, 0);
            return bytes;
        }

        /// <summary>The VR of the tag from the standard dictionary, else the DICOM representation given, else one that fits the values.</summary>
        public static string VROf(uint tag, Array values, int dicomRepresentation = -1)
        {
            StandardDataDictionary.Entry entry = StandardDataDictionary.Instance.Find(tag);
            if (entry != null && entry.VR.Length == 2 && !entry.VR.Contains("or")) return entry.VR;
            string[] names = Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess.DicomValueRepresentationStrings.dicomVRStrings;
            if (entry == null && dicomRepresentation >= 0 && dicomRepresentation < names.Length) return names[dicomRepresentation];
            if (values is IDataObject[] || values is DicomObject[]) return "SQ";
            if (values is byte[] || values is IBulkData[]) return "OB";
            if (values is ushort[]) return "US";
            if (values is short[]) return "SS";
            if (values is uint[]) return "UL";
            if (values is int[]) return "SL";
            if (values is float[]) return "FL";
            if (values is double[]) return "FD";
            return "LO";
        }
    }
}
