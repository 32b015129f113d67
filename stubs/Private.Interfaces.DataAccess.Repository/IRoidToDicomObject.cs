// Stand-in for the platform's interface of a repository that gives the DICOM object of a ROID.
using System.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository
{
    public interface IRoidToDicomObject
    {
        /// <summary>Sets the source and target settings the DICOM objects are made for.</summary>
        void InitializeTransferSettings(ITransferSettings transferSettings);

        /// <summary>The IDicomObject of each ROID.</summary>
        IList GetDicomObjects(string[] roids);
    }
}
