// Stand-in for the platform's repository client: pulls the selected objects and their hierarchy from a source connection, one by one.
using System.Text;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository.Client
{
    public interface IPullClient
    {
        /// <summary>Reads the objects of the ROIDs with their parents and children, in the order they are pulled.</summary>
        void InitializePull(string[] selection, bool allowFrameSelection, ITransferSettings transferSettings);

        /// <summary>Adds objects of more ROIDs (with their parents and children) to the end of the run.</summary>
        void AddAdditionalRoids(string[] selection, bool allowFrameSelection);

        /// <summary>Adds the cached objects of the type to completed (pulled) or failed (not pulled).</summary>
        void GetPulledStatus(string objectType, ISet completedObjects, ISet failedObjects);

        /// <summary>The object that belongs with the object (an object referring to it), or null.</summary>
        object GetAssociatedObject(IDataObject dataObject);

        void ToStringBuilder(StringBuilder sb);

        void Close();
    }
}
