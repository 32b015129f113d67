// Stand-in for the platform's pull client: reads the selected objects with their parents and children from the source connection and hands out their cache entries one by one (a copy of each object), each with the sequence number of its parent in the run (0: top).
using System;
using System.Collections;
using System.Text;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository.Client;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Base.Repository.Client
{
    public class PullClient : IPullClient, IDataSourceConnection, IGetNrOfLeaves, IGetHierarchySize
    {
        private readonly RepositoryClient client;
        // The run: the objects in pull order and, per object, the 1-based index of its parent in the run (0: top).
        private readonly ArrayList run = new ArrayList();
        private readonly ArrayList parents = new ArrayList();
        private readonly Hashtable indexByRoid = new Hashtable();
        private int next;
        private int nrOfLeaves;
        private long estimatedSize;

        public PullClient(RepositoryClient client)
        {
            this.client = client;
        }

        public bool SizeEstimationEnabled { get; set; }
        public int NrOfLeaves { get { return nrOfLeaves; } }
        public long EstimatedTotalPullSize { get { return estimatedSize; } }
        public int ProgressUnitCount { get { return run.Count; } }

        public void InitializePull(string[] selection, bool allowFrameSelection, ITransferSettings transferSettings)
        {
            run.Clear(); parents.Clear(); indexByRoid.Clear();
            next = 0; nrOfLeaves = 0; estimatedSize = 0;
            AddAdditionalRoids(selection, allowFrameSelection);
        }

        public void AddAdditionalRoids(string[] selection, bool allowFrameSelection)
        {
            if (selection == null)
                return;
            lock (run)
            foreach (string roid in selection)
            {
                IHierarchicalDataObject selected = client.AccessStorableObjectForROID(roid);
                if (!allowFrameSelection && selected.IsKindOfType("Frame") && selected.Parent != null)
                    selected = selected.Parent;
                // The parents first, top down, each once per run.
                ArrayList ancestors = new ArrayList();
                // The repository root (the object without a parent) is not pulled: the objects below it go under the target's root.
                // A patient is no root, also where it is the top of the objects reached (a PIIM object accessed by its ROID).
                for (IHierarchicalDataObject p = selected.Parent; p != null && (p.Parent != null || ((IDataObject)p).IsKindOfType("Patient")) && p is IPersistentDataObject; p = p.Parent)
                    ancestors.Insert(0, p);
                int parentIndex = 0;
                foreach (IHierarchicalDataObject ancestor in ancestors)
                    parentIndex = Add(ancestor, parentIndex);
                AddWithChildren(selected, parentIndex);
            }
        }

        private int Add(IHierarchicalDataObject dataObject, int parentIndex)
        {
            string roid = ((IPersistentDataObject)dataObject).ROID;
            if (indexByRoid.ContainsKey(roid))
                return (int)indexByRoid[roid];
            StorableObject entry = (StorableObject)client.RepositoryCache.AddStorableObject(dataObject);
            run.Add(dataObject);
            parents.Add(parentIndex);
            indexByRoid[roid] = run.Count;
            entry.PullSequenceNumber = run.Count;
            entry.ParentPullSequenceNumber = parentIndex;
            if (dataObject.NumberOfChildren == 0)
            {
                nrOfLeaves++;
                if (SizeEstimationEnabled)
                {
                    foreach (uint tag in dataObject.AttributeTags)
                    {
                        IBulkData[] bulk = dataObject.GetBulkData(tag);
                        if (bulk != null)
                            foreach (IBulkData b in bulk)
                                if (b != null) estimatedSize += b.Size;
                    }
                }
            }
            return run.Count;
        }

        private void AddWithChildren(IHierarchicalDataObject dataObject, int parentIndex)
        {
            int index = Add(dataObject, parentIndex);
            IList children = dataObject.Children;
            if (children == null)
                return;
            foreach (object child in children)
                AddWithChildren((IHierarchicalDataObject)child, index);
        }

        /// <summary>The cache entry of the next object of the run (holding its own copy of the object); null when the run is done: transferControl STOP after a run pulled to its end, START when there was nothing to pull.</summary>
        public IDataObject PullObject(out int parentSequenceNumber, out int transferControl)
        {
            lock (run)
            {
                if (next >= run.Count)
                {
                    parentSequenceNumber = 0;
                    transferControl = run.Count > 0 ? TransferControlConstants.STOP : TransferControlConstants.START;
                    return null;
                }
                IDataObject dataObject = (IDataObject)run[next];
                parentSequenceNumber = (int)parents[next];
                if (run.Count == 1)
                    transferControl = TransferControlConstants.START_STOP;
                else if (next == 0)
                    transferControl = TransferControlConstants.START;
                else if (next == run.Count - 1)
                    transferControl = TransferControlConstants.STOP;
                else
                    transferControl = TransferControlConstants.CONTINUE;
                next++;
                StorableObject entry = client.RepositoryCache.GetStorableObject(((IPersistentDataObject)dataObject).ROID);
                entry.IsPulled = true;
                entry.ForceCopyNow();
                // A leaf that refers to another object (an index object of DAIStar) has its bulk data in that one: its copy is that object's, of the leaf's type.
                IRefObjectROID reference = dataObject as IRefObjectROID;
                if (((IHierarchicalDataObject)dataObject).NumberOfChildren == 0 && reference != null && reference.RefObjectROID != null && reference.RefObjectROID != entry.ROID)
                {
                    entry.InitFrom((IDataAttributeValue)((IDataAccess)client.Connection).AccessObject(reference.RefObjectROID));
                    entry.Init(dataObject.Type);
                }
                return entry;
            }
        }

        public IList PullObjects(out int parentSequenceNumber, out int transferControl)
        {
            IDataObject dataObject = PullObject(out parentSequenceNumber, out transferControl);
            return dataObject == null ? null : new ArrayList { dataObject };
        }

        public void CloseSourceConnection()
        {
            Close();
        }

        /// <summary>The objects of the run under the object of the ROID (null: the top ones), each with the bulk-data bytes of it and its descendants.</summary>
        public RoidVsSize[] GetChildrenSizesOfRoid(string roid)
        {
            lock (run)
            {
                int parentIndex = roid == null ? 0 : indexByRoid.ContainsKey(roid) ? (int)indexByRoid[roid] : -1;
                ArrayList result = new ArrayList();
                for (int i = 0; i < run.Count; i++)
                    if ((int)parents[i] == parentIndex)
                        result.Add(new RoidVsSize(((IPersistentDataObject)run[i]).ROID, SizeBelow(i)));
                return (RoidVsSize[])result.ToArray(typeof(RoidVsSize));
            }
        }

        private long SizeBelow(int index)
        {
            long size = 0;
            IDataObject dataObject = (IDataObject)run[index];
            foreach (uint tag in dataObject.AttributeTags)
            {
                IBulkData[] bulk = dataObject.GetDORLELIORepresentation(tag) == 21 ? dataObject.GetBulkData(tag) : null;
                if (bulk != null)
                    foreach (IBulkData b in bulk)
                        if (b != null) size += b.Size;
            }
            for (int i = index + 1; i < run.Count; i++)
                if ((int)parents[i] == index + 1) size += SizeBelow(i);
            return size;
        }

        public void GetPulledStatus(string objectType, ISet completedObjects, ISet failedObjects)
        {
            foreach (StorableObject entry in client.RepositoryCache.StorableObjects)
            {
                if (!entry.IsKindOfObjectType(objectType))
                    continue;
                if (entry.IsPulled) completedObjects.Add(entry);
                else failedObjects.Add(entry);
            }
        }

        /// <summary>No object of the source has an associated object here (a leaf's referred object is copied into its entry when pulled).</summary>
        public object GetAssociatedObject(IDataObject dataObject)
        {
            return null;
        }

        public void ToStringBuilder(StringBuilder sb)
        {
            sb.Append("PullClient: ").Append(next).Append(" of ").Append(run.Count).Append(" objects pulled, ").Append(nrOfLeaves).Append(" leaves");
        }

        public void Close()
        {
            lock (run)
            {
                next = run.Count;
            }
        }
    }
}
