// Stand-in for the platform's storage-device access: query of the device's patient/study/series/instance index, store, fetch and delete of composite objects.
using System.Collections.Generic;
using Zentevik.MiveLio.DicomFactory;

namespace Zentevik.EvvaVex.Public.Interfaces.DeviceAccess.Repository
{
    public interface IDeviceAccess
    {
        IDeviceCapabilities Capabilities { get; }
        /// <summary>Index entries of the level whose attributes match every value of the filter (all when the filter is null).</summary>
        IList<IndexDicomObject> GetPatient(DicomObject filter);
        IList<IndexDicomObject> GetStudy(DicomObject filter);
        IList<IndexDicomObject> GetSeries(DicomObject filter);
        IList<IndexDicomObject> GetLeaf(DicomObject filter);
        IList<IndexDicomObject> GetChildren(string indexURI);
        IndexDicomObject GetParent(string indexURI);
        /// <summary>The composite URI (for a loader) of the instance with the index URI.</summary>
        string Fetch(string indexURI, string transferSyntaxUID);
        /// <summary>Stores the object; returns its index URI (null on failure) and gives its composite URI.</summary>
        string Store(DicomObject dicomObject, out string compositeURI);
        void Delete(string indexURI);
        /// <summary>Fetches the instances on another thread: ProgressChanged per instance, then FetchCompleted, both with the userState.</summary>
        void FetchAsync(string[] indexURIs, string transferSyntaxUID, object userState);
        event System.EventHandler<FetchProgressChangedEventArgs> ProgressChanged;
        event System.EventHandler<FetchCompleteEventArgs> FetchCompleted;
    }
}
