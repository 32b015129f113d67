// Stand-in for the DICOM object toolkit's attribute over a DICOM object whose value is bulk data loaded elsewhere (pixel data of a stored composite).
using System;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.DataAccess.InformationModels;
using Zentevik.MiveLio.DicomFactory;

namespace Zentevik.EvvaVex.Public.Connectivity.Foundation.DicomObjectToolKit
{
    public class DataAttributeWrapper : IDataAttribute
    {
        private readonly DicomObject dicomObject;
        private readonly IDictTag dictTag;
        private readonly uint tag;
        private readonly IBulkData bulkData;
        private readonly int size;

        public DataAttributeWrapper(DicomObject dicomObject, IDictTag dictTag, uint tag, IBulkData bulkData, int size)
        {
            this.dicomObject = dicomObject;
            this.dictTag = dictTag;
            this.tag = tag;
            this.bulkData = bulkData;
            this.size = size;
        }

        public uint Tag { get { return tag; } }
        public ushort Group { get { return (ushort)(tag >> 16); } }
        public ushort Element { get { return (ushort)tag; } }
        public int DORLELIORepresentation { get { StandardDataDictionary.Entry e = StandardDataDictionary.Instance.Find(tag); return e == null ? 0 : e.Representation; } }
        public int DICOMRepresentation { get { StandardDataDictionary.Entry e = StandardDataDictionary.Instance.Find(tag); return e == null ? -1 : e.DICOMRepresentation; } }
        public IDataAttributeValue Value { get { return bulkData; } }
        public int NrOfElements { get { return 1; } }
        public int Size { get { return size; } }

        public void InitFrom(IDataAttribute dataAttribute)
        {
            throw new NotSupportedException("The attribute " + dictTag + " of a stored DICOM object cannot be changed");
        }
    }
}
