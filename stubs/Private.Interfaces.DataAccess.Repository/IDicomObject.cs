// Stand-in for the platform's DICOM object of a repository object: its meta header and either its DICOM stream or its DICOM data sets.
using System.Collections;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository
{
    public interface IDicomObject
    {
        /// <summary>ROID of the repository object.</summary>
        string Roid { get; }

        /// <summary>The file meta information (SOP class and instance, transfer syntax).</summary>
        IDataObject MetaHeader { get; }

        /// <summary>The encoded data set, or null when the object comes as data objects.</summary>
        IByteInputStream DicomStream { get; }

        /// <summary>The data sets, when there is no stream.</summary>
        IList DicomDataObjects { get; }
    }
}
