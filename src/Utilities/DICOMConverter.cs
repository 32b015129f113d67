/*
 * Converts between DICOM files or streams and the application's hierarchical data objects. Reading
 * goes from file or stream through DICOMCodec to a composite object, which the PMSDICOMCodec field
 * splits into a chain of normalized objects, lowest level first, plus optional frame and voxel
 * lists. Convert(string) then stores these in a lazily opened in-memory repository cache and links
 * them by parent and child keys. Writing runs the other way: Normalized2Composite gathers an
 * object and its ancestors into the same list shape, the codec turns that into composite objects,
 * and each one is encoded to a file or byte stream. Convert(string) keeps the previous call's
 * results in fields, so calls on one instance are not independent.
 */
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using System;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Repository.Client;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;

using System.Collections;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Connectivity.Utilities
{
    /// <summary>
    /// Also acts as the IDataObjectFactory that the codec is handed in Normalized2Composite.
    /// </summary>
    public class DICOMConverter : IDICOMConverter, IDataObjectFactory
    {
        /// <summary>
        /// The repository definition, client and cache stay null until the first Convert(string)
        /// call creates them in InitDataObjectToDICOM; the cache turns each data object into a
        /// keyed storable object.
        /// </summary>
        private IRepositoryDefinition definition = null;
        private IRepositoryClient client  = null;
        private IRepositoryCache cache = null;
        /// <summary>
        /// Built with the PIIM and DICOM dictionaries at construction; Init replaces it with one
        /// built on the chosen normalized dictionary.
        /// </summary>
        private Zentevik.EvvaVex.Private.Interfaces.Dicom.Piim.ICodec dorlelioDicomCodec = new PMSDICOMCodec(Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DAIDictionaryUtil.PIIMDictionary, Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DAIDictionaryUtil.DICOMDictionary, null);
        /// <summary>
        /// Results of the last Convert(string) call, kept index for index. InitDataObjectToDICOM
        /// sets both to empty arrays of 10, so the first call finds no matches.
        /// </summary>
        private IDataObject[] previousNormalizedObjects = null;
        private IStorableObject[] previousStorableObjects = null;
        private IDataDictionary dataDictionary = null;
        /// <summary>
        /// Set by Init so that a second Init call fails.
        /// </summary>
        private bool initialized = false;

        public DICOMConverter()
        {
        }

        /// <summary>
        /// A null dictionary falls back to the PIIM dictionary. The flag is set before any other
        /// work, so even a call that fails later counts as the one allowed call.
        /// InitDataObjectToDICOM turns VerifyComposites off only on the codec present at the first
        /// Convert(string), so a codec built here after that does not get the setting.
        /// </summary>
        public virtual void Init(IDataDictionary dataDictForNormalized)
        {
            if(this.initialized)
            {
               throw new Public.Exceptions.FailException("DICOMConverter is already intialised.");    
            }
            this.initialized = true;
            this.dataDictionary = dataDictForNormalized;
            if (this.dataDictionary == null) {
                this.dataDictionary =  Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DAIDictionaryUtil.PIIMDictionary;
            }
            this.dorlelioDicomCodec = new PMSDICOMCodec(this.dataDictionary, Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DAIDictionaryUtil.DICOMDictionary, null);
        }

        /// <summary>
        /// The codec calls back into this while building composite objects, because this instance
        /// is passed as the factory in Normalized2Composite; objects are made against the DICOM
        /// dictionary.
        /// </summary>
        public IDataObject CreateDataObject(string type)
        {
            return DataItemsFactoryUtil.CreateDataObject(type, DAIDictionaryUtil.DICOMDictionary, "DICOM");
        }

        /// <summary>
        /// Reads the file and splits it into normalized objects plus frames and voxels. It adds
        /// them all to the repository cache and returns the storable for the lowest level, which
        /// holds the frames as children.
        /// </summary>
        public IDataObject Convert(string dicomURL)
        {
            InitDataObjectToDICOM();
            IDataObject dicomDataObject = ReadDataObjectFromDICOMFile(dicomURL);
            IList frames = new ArrayList();
            IList voxels = new ArrayList();
            // frames and voxels are filled in by Composite2Normalized and stay empty when the
            // codec returns no nested lists.
            IDataObject[] normalizedObjects = Composite2Normalized(dicomDataObject, frames, voxels);
            IStorableObject[] storableObjects = new IStorableObject[normalizedObjects.Length];
            IStorableObject[] storableVoxels = new IStorableObject[voxels.Count];

            for (int i = 0; i < voxels.Count; i++)
            {
                storableVoxels[i] = cache.AddStorableObject((IDataObject)voxels[i]);
            }

            IStorableObject[] storableFrames = new IStorableObject[frames.Count];
            for (int i = 0; i < frames.Count; i++)
            {
                storableFrames[i] = cache.AddStorableObject((IDataObject)frames[i]);
            }

            // When the codec hands back the very object that sat at this index on the previous
            // call, that call's storable is reused instead of being added to the cache again.
            for (int i = 0; i < normalizedObjects.Length; i++)
            {
                if (normalizedObjects[i] != previousNormalizedObjects[i])
                {
                    storableObjects[i] = cache.AddStorableObject(normalizedObjects[i]);
                }
                else
                {
                    storableObjects[i] = previousStorableObjects[i];
                }
            }

            // Voxels are shared evenly among the frames in order. For example, 12 voxels and 3
            // frames give 4 each: frame 0 takes voxels 0 to 3, frame 1 takes 4 to 7 and frame 2
            // takes 8 to 11.
            int voxelChildrenCount = 0;
            int voxelOffset = 0;
            if(voxels.Count>0)
            {
                voxelChildrenCount = voxels.Count / frames.Count;
            }

            for (int i = 0; i < storableFrames.Length; i++)
            {
                // Frames hang under storableObjects[0], the lowest normalized level.
                if (storableFrames[i] != null && storableObjects[0]!=null)
                {
                    storableFrames[i].ParentKey = storableObjects[0].Key;
                    storableObjects[0].AddChildKey(storableFrames[i].Key);

                    if (voxelChildrenCount > 0)
                    {
                        for (int voxelIndex = voxelOffset; voxelIndex < (voxelOffset + voxelChildrenCount); voxelIndex++)
                        {
                            storableVoxels[voxelIndex].ParentKey = storableFrames[i].Key;
                            storableFrames[i].AddChildKey(storableVoxels[voxelIndex].Key);
                        }
                        // Moves the window to the next frame's block of voxels.
                        voxelOffset = voxelOffset + voxelChildrenCount;
                    }
                }
            }

            // Each object's parent is the next one up the array. For objects A, B, C, A's parent
            // becomes B and B's parent becomes C, while C's parent is not set here.
            for (int i = 0; i < storableObjects.Length - 1; i++)
            {
                if (storableObjects[i] != null && storableObjects[i + 1] != null)
                {
                    storableObjects[i].ParentKey = storableObjects[i + 1].Key;
                }
            }

            // The mirror pass walks from the top down: C gets B as a child, and B gets A.
            for (int i = storableObjects.Length - 1; i > 0; i--)
            {
                if(storableObjects[i] != null && storableObjects[i-1] != null)
                {
                storableObjects[i].AddChildKey(storableObjects[i - 1].Key);
                }
            }

            // Kept for the reuse check on the next call.
            previousStorableObjects = storableObjects;
            previousNormalizedObjects = normalizedObjects;

            return storableObjects[0];
        }

        /// <summary>
        /// Every composite object is written to the same URL, each through its own newly opened
        /// stream; a null result writes nothing.
        /// </summary>
        public void Convert(IDataObject dataObject, string dicomURL)
        {
            IDataObject[] compositeObjects = Normalized2Composite(dataObject);
            for (int i = 0; compositeObjects != null && i < compositeObjects.Length; i++)
            {
                WriteDataObjectToDICOMFile(compositeObjects[i], dicomURL);
            }
        }

        public IDataObject ReadDataObjectFromDICOMFile(string url)
        {
            return ReadDataObjectFromDICOMFile(url, true);
        }

        /// <summary>
        /// With preferRandomBulk, the codec reads without import context and is told to assure
        /// random bulk access; without it, import context is on. A null url returns null. Package
        /// data objects also have DeduceType(null) called on them before return.
        /// </summary>
        public IDataObject ReadDataObjectFromDICOMFile(string url, bool preferRandomBulk)
        {
            IDataObject dataObject = null;
            if (url != null)
            {
                Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOMCodec dicomCodec =
                    new Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOMCodec(url);
                dicomCodec.ImportContext = !preferRandomBulk;
                if(preferRandomBulk)
                {
                    dicomCodec.AssureRandomBulk();
                }
                dataObject = dicomCodec.DataObject;
                if ((dataObject as IPkgDataObject) != null)
                {
                    (dataObject as IPkgDataObject).DeduceType(null);
                }
            }
            return dataObject;
        }

        /// <summary>
        /// Always asks for random bulk access and leaves ImportContext untouched; unlike the file
        /// reader, it calls no DeduceType. A null stream returns null.
        /// </summary>
        public IDataObject ReadDataObjectFromDICOMStream(Zentevik.EvvaVex.Private.Interfaces.Utilities.IO.IByteInputStream byteInputStream)
        {
            IDataObject dataObject = null;
            if (byteInputStream != null) {
                Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOMCodec dicomCodec =
                    new Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOMCodec();
                dicomCodec.AssureRandomBulk();
                dataObject = dicomCodec.ReadDICOMStream(byteInputStream);
            }
            return dataObject;
        }

        /// <summary>
        /// Reads only the length bytes starting at startOffset. It does this by wrapping the stream
        /// in a windowed read-only view and adapting that to the byte input stream the codec reads.
        /// The same preferRandomBulk rules as the file reader apply.
        /// </summary>
        public IDataObject ReadDataObjectFromDICOMStream(System.IO.Stream stream, int startOffset, int length , bool preferRandomBulk)
        {
            IDataObject dataObject = null;
            Zentevik.EvvaVex.Private.Base.Utilities.IO.WindowedReadOnlyStream windowedStream = new Zentevik.EvvaVex.Private.Base.Utilities.IO.WindowedReadOnlyStream(stream, startOffset, length);
            
            Private.Base.Utilities.IO.StreamToByteInputStreamConverter streamConverter = new Zentevik.EvvaVex.Private.Base.Utilities.IO.StreamToByteInputStreamConverter(windowedStream);
            Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOMCodec dicomCodec =
            new Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOMCodec();
            dicomCodec.ImportContext = !preferRandomBulk;
            if (preferRandomBulk)
            {
                dicomCodec.AssureRandomBulk();
            }
            dataObject = dicomCodec.ReadDICOMStream(streamConverter);
            return dataObject;
        }

        /// <summary>
        /// Composite objects are written one after another into the same stream, which stays open
        /// for the caller.
        /// </summary>
        public void Convert(IDataObject dataObject, Private.Interfaces.Utilities.IO.IByteOutputStream stream)
        {
            IDataObject[] compositeObjects = Normalized2Composite(dataObject);
            for (int i = 0; compositeObjects != null && i < compositeObjects.Length; i++)
            {
                WriteDataObjectToDICOMStream(compositeObjects[i], stream);
            }
        }

        /// <summary>
        /// A null url does nothing. The stream is closed in the finally block whether or not
        /// encoding succeeds.
        /// </summary>
        public void WriteDataObjectToDICOMFile(IDataObject dataObject, string url)
        {
            if (url != null)
            {
                System.IO.Stream stream = Base.Utilities.DataAccess.StreamerUtil.GetOutputStream(url);
                Viewing.DisplayAdapter.Codec.DICOMCodec dicomCodec = new Viewing.DisplayAdapter.Codec.DICOMCodec(dataObject);
                try
                {
                    dicomCodec.WriteDicomStream(stream);
                }
                finally
                {
                    stream.Close();
                }
            }
        }

        /// <summary>
        /// Encodes the whole object into a memory buffer first, then hands it to the output stream
        /// in one WriteBytes call of the buffer's length from offset 0. A null stream does nothing,
        /// and the stream is not closed here.
        /// </summary>
        public void WriteDataObjectToDICOMStream(IDataObject dataObject, Private.Interfaces.Utilities.IO.IByteOutputStream stream)
        {
            if (stream != null)
            {
                Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOMCodec dicomCodec =
                    new Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOMCodec(dataObject);
                System.IO.MemoryStream ms = new System.IO.MemoryStream();
                dicomCodec.WriteDicomStream(ms);
                byte[] localBuf = ms.ToArray();
                stream.WriteBytes(localBuf.Length, 0, localBuf);
            }
        }

        /// <summary>
        /// Runs once per instance, keyed on definition being null. It builds an in-memory
        /// repository, opens the client before taking its cache, and turns off composite
        /// verification on the codec.
        /// </summary>
        private void InitDataObjectToDICOM()
        {
            if (definition == null)
            {
                definition = MemoryRepositoryUtil.CreateRepositoryDefinition();
                client = new RepositoryClient(definition);
                client.Open();
                cache = client.RepositoryCache;
                ((PMSDICOMCodec)dorlelioDicomCodec).VerifyComposites = false;
                previousNormalizedObjects = new IDataObject[10];
                previousStorableObjects = new IStorableObject[10];
            }
        }

        /// <summary>
        /// Builds the lowest-to-highest list the codec expects. For enhanced spectroscopy it is
        /// [all voxels, frames, object, ancestors...], for other multi-frame images [frames,
        /// object, ancestors...], and otherwise [object, ancestors...]. The voxel and frame entries
        /// are nested lists, the same shape the private Composite2Normalized takes apart.
        /// </summary>
        public IDataObject[] Normalized2Composite(IDataObject dataObject)
        {
            ArrayList arrayList = new ArrayList();
            // A frame is replaced by its parent, so passing one frame writes the whole object it
            // belongs to.
            if (dataObject.IsKindOfType("Frame") || dataObject.IsKindOfType("SpectroscopyFrame"))
            {
                dataObject = ((IHierarchicalDataObject)dataObject).Parent;
            }
            IHierarchicalDataObject frame = (IHierarchicalDataObject)dataObject;
            if (MultiFrameUtils.IsMultiFrameImage(dataObject) || MultiFrameUtils.IsEnhancedSpectroscopy(dataObject))
            {
                IList frames = frame.Children;
                if (MultiFrameUtils.IsEnhancedSpectroscopy(dataObject))
                {
                    IList voxelList = null;
                    IList voxels = new ArrayList();
                    // Voxels are flattened frame by frame, keeping each frame's voxels together
                    // and in order.
                    for (int i = 0; i < frames.Count; i++)
                    {
                        voxelList = ((IHierarchicalDataObject)frames[i]).Children;
                        for (int j = 0; j < voxelList.Count; j++)
                        {
                            voxels.Add(voxelList[j]);
                        }
                    }
                    arrayList.Add(voxels);
                }
                arrayList.Add(frames);
            }
            arrayList.Add(frame);
            // Walks up the Parent links until null, so every ancestor is included.
            for (IHierarchicalDataObject series = frame.Parent; series != null; series = series.Parent)
            {
                arrayList.Add(series);
            }
            IDataObject[] compositeObjects = dorlelioDicomCodec.NormalizedToComposite(arrayList, this);
            return compositeObjects;
        }

        /// <summary>
        /// Unpacks the codec's list. One leading nested list means frames, and two leading nested
        /// lists mean voxels then frames. Both are copied into the caller's lists and removed,
        /// leaving only normalized objects. A null or empty codec result returns null.
        /// </summary>
        private IDataObject[] Composite2Normalized(IDataObject dataObject, IList frames, IList voxels)
        {
            IList normalizedObjects = Composite2Normalized(dataObject, null);
            if (normalizedObjects == null || normalizedObjects.Count == 0)
            {
                return null;
            }
            if (normalizedObjects[0] is ArrayList) 
            {
                if(normalizedObjects[1] is ArrayList) 
                {
                    //ENH spectro
                    ArrayList voxelArr = (ArrayList)normalizedObjects[0];
                    //Remove the ArrayList object inside the normalizedObjects (it never goes back inside the normObjs)
                    normalizedObjects.RemoveAt(0);
                    for (int i = 0; i < voxelArr.Count; i++)
                    {
                        voxels.Add((IDataObject)voxelArr[i]);
                    }
                }
                ArrayList frameList = (ArrayList)normalizedObjects[0];
                //Remove the ArrayList object inside the normalizedObjects (it never goes back inside the normObjs)
                normalizedObjects.RemoveAt(0);
                for (int i = 0; i < frameList.Count; i++)
                {
                    frames.Add((IDataObject)frameList[i]);
                }
            }
            IDataObject[] normObj = new IDataObject[normalizedObjects.Count];
            for (int i = 0; i < normalizedObjects.Count; i++)
            {
                normObj[i] = (IDataObject)normalizedObjects[i];
            }
            return normObj;
        }

        /// <summary>
        /// Without a factory, the codec is asked to create objects by the type name
        /// IHierarchicalDataObject.
        /// </summary>
        public IList Composite2Normalized(IDataObject dataObject, IDataObjectFactory dataObjectFactory)
        {
            IList list = null;
            if (dataObjectFactory != null)
            {
                list = dorlelioDicomCodec.CompositeToNormalized(dataObject, dataObjectFactory);
            }
            else
            {
                list = dorlelioDicomCodec.CompositeToNormalized(dataObject, "IHierarchicalDataObject");
            }
            return list;
        }

    }
}
