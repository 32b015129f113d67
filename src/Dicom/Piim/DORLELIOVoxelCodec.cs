/*
 * Converts between a composite multi-frame object and a list of per-voxel data objects for
 * spectroscopy data. CompositeToVoxels creates one voxel object per voxel, numbers each within its
 * frame, and gives each a window on the composite's voxel-location and voxel-value bulks.
 * VoxelsToComposite gathers those per-voxel bulks back into one vector attribute on the composite.
 * Both directions first store a broker in the shared contextBroker field, and the helpers that
 * create objects read it, so that assignment must come before them.
 */
using System;
using System.Collections;

using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

using Broker = Zentevik.EvvaVex.Private.Base.Utilities.Brokering.Broker;
using Log = Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log;
using IPkgDataObject = Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject.IPkgDataObject;

using FM = Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DataModelItem.FrameMap;

using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;

using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim {
    public class DORLELIOVoxelCodec : IVoxelCodec {
        #region IVoxelCodec Member

        /// <summary>
        /// Tag of the 1-based position of a voxel within its frame, written on each voxel object.
        /// </summary>
        private const uint VoxelNumberInFrameTag = 0x200110DFu;

        /// <summary>
        /// Set at the start of each public conversion: "DORLELIO_DICOM" when splitting, "DICOM"
        /// when joining. CreateVoxelObject and SetSpectroscopyDataInImage create their instances
        /// from it.
        /// </summary>
        private IBroker contextBroker;

        /// <summary>
        /// Returns the new voxel objects in composite order and removes each converted voxel tag
        /// from attrTable, so the caller does not copy that attribute again.
        /// </summary>
        public virtual IList CompositeToVoxels(IDataObject compositeObject, string brokerAliasForNormalized, IDataDictionary dataDictForNormalized, IDataObjectFactory dataObjectFactory, UIntKeyDictionary<IDataAttribute> attrTable) {
            int numberOfVoxels = MultiFrameUtils.GetNrOfVoxels(compositeObject);
            int numberOfFFramesInFGSQ = MultiFrameUtils.GetNrOfFrames(compositeObject, true);
            if (numberOfVoxels < 0) {
                ThrowFailException("Number of voxels is invalid numberOfVoxels=" + numberOfVoxels);
            }
            // Stays zero when there are no voxels, so the division below and the modulo in the
            // loop are never reached with a zero divisor.
            int voxelsPerFrame = 0;
            if (numberOfVoxels > 0) {
                if (numberOfFFramesInFGSQ <= 0) {
                    ThrowFailException("Number of frames is invalid numberOfFrames=" + numberOfFFramesInFGSQ);
                }
                // Integer division: 10 voxels over 4 frames gives 2, while 3 voxels over 4 frames
                // gives 0, which fails just below.
                voxelsPerFrame = numberOfVoxels / numberOfFFramesInFGSQ;
                if (voxelsPerFrame <= 0) {
                    ThrowFailException("Number of voxels per frame is invalid numberOfVoxels=" + numberOfVoxels + " numberOfFrames=" + numberOfFFramesInFGSQ);
                }
            }
            ArrayList voxelList = new ArrayList(numberOfVoxels);
            int sizeofVoxel = MultiFrameUtils.GetVoxelSize(compositeObject);

            contextBroker = Broker.GetBroker("DORLELIO_DICOM");
            string objType = "Voxel";
            IDataObject tempVoxelObj = null;

            int iterator = 0;            // number of voxels
            uint currentVoxelLoc = 0;

            while (iterator < numberOfVoxels) {
                currentVoxelLoc++;
                // Numbers count from 1 to voxelsPerFrame and wrap: with 3 per frame,
                // currentVoxelLoc goes 1, 2, 3, 1, 2, 3. The wrap fires when the incremented count
                // leaves remainder 1, at 4, 7 and so on. With 1 per frame the remainder is never
                // 1, so the first test keeps every number at 1.
                if (voxelsPerFrame == 1 || currentVoxelLoc % voxelsPerFrame == 1) {
                    currentVoxelLoc = 1;
                }
                // When no factory is given this relies on contextBroker, which was set just above.
                tempVoxelObj = CreateVoxelObject(dataDictForNormalized, objType, dataObjectFactory, brokerAliasForNormalized);
                DataItemsFactoryUtil.SetIUInt32((IDataObjectWriteAccess)tempVoxelObj, VoxelNumberInFrameTag, currentVoxelLoc);
                voxelList.Add(tempVoxelObj);
                iterator++;
            }

            // The voxel type definition decides which attributes are looked at; only the
            // voxel-location and voxel-value tags are converted here.
            IDataObjectTypeDefinition typeDefObj = null;
            try {
                typeDefObj = dataDictForNormalized.GetObjectTypeDefinition(objType);
            }
            catch (NotPresentException dfEx) {
                ThrowFailException("Unable to obtain voxel object type from the dictionary " + dfEx.Message);
            }
            IList attrDef = typeDefObj.AttributeDefinitions;
            IDataAttributeDefinition currAttrd = null;

            for (int i = 0; i < attrDef.Count; i++) {
                currAttrd = (IDataAttributeDefinition)attrDef[i];
                uint currAttrTag = currAttrd.Tag;

                try {

                    //Separating the voxel location & the voxel values not doable.
                    //ZentevikPrivateMRVoxelLocation(1442840592) = Voxel Location
                    //ZentevikPrivateMRVoxelValues(1442840608) = Voxel Value
                    if (currAttrd.Tag == FM.DAVoxelTag.ZentevikPrivateMRVoxelValues || currAttrd.Tag == FM.DAVoxelTag.ZentevikPrivateMRVoxelLocation) {
                        // Each matching tag is read as one bulk from the composite and split
                        // across all voxels. With zero voxels, SetSpectroscopyDataInVoxel fails
                        // for any matching tag.
                        SetSpectroscopyDataInVoxel(voxelList, sizeofVoxel, currAttrTag, DAIUtil.GetBulkDataValue(compositeObject, currAttrTag));
                        attrTable.Remove(currAttrTag);
                    }
                }
                catch (FailException fEx) {
                    // Both exception kinds are logged with their stack trace and rethrown
                    // unchanged, so the caller still receives the original exception.
                    Log.LogNonRecoverableError(LogEvent.dorlelioVoxelCodec, "FailException " + fEx.StackTrace, fEx);
                    throw;
                }
                catch (InConstraintException icfEx) {
                    Log.LogNonRecoverableError(LogEvent.dorlelioVoxelCodec, "FailException " + icfEx.StackTrace, icfEx);
                    throw;
                }
            }
            return voxelList;

        }

        /// <summary>
        /// Fails on a null or empty list. Only the tags on the first voxel are checked, so a voxel
        /// tag that appears on later voxels but not on the first is not written to the composite.
        /// </summary>
        public virtual void VoxelsToComposite(IList voxelList, IDataObject composite) {
            if (voxelList == null || voxelList.Count <= 0) {
                ThrowFailException("No voxels to Convert to composite.");
            }

            // SetSpectroscopyDataInImage creates its vector from this broker.
            contextBroker = Broker.GetBroker("DICOM");

            uint phMRVoxelLocation = FM.DAVoxelTag.ZentevikPrivateMRVoxelLocation; //Voxel Location tag as defined in the header
            uint phMRVoxelValues = FM.DAVoxelTag.ZentevikPrivateMRVoxelValues; //Voxel Value tag as defined in the header
            foreach (uint attrTag in ((IDataObject)voxelList[0]).AttributeTags) {
                if (attrTag == phMRVoxelValues || attrTag == phMRVoxelLocation) {
                    SetSpectroscopyDataInImage(composite, voxelList, attrTag);
                }
            }
        }
        #region CompositeToVoxels support methods

        #region SetSpectroscopyDataInVoxel

        /// <summary>
        /// Gives voxel i the window [voxelSize*i, voxelSize*(i+1)) of floatData. If floatData is
        /// null, nothing is set. Stream windows are chained like the volume windows in
        /// DORLELIOVolumeCodec.
        /// </summary>
        public virtual void SetSpectroscopyDataInVoxel(IList voxelList, int voxelSize, uint voxelTag, IBulkData floatData) {
            // bulkWindow holds the window made in the previous step (the predecessor), and
            // successorBulkWindow holds the one already created for the next voxel.
            IBulkDataWindowStream bulkWindow = null;
            IBulkDataWindowStream successorBulkWindow = null;
            int voxelCount = voxelList.Count;

            if (voxelSize <= 0) {
                ThrowFailException("Voxelsize for MR Spectroscopy data is not invalid.");
            }
            if (voxelCount <= 0) {
                ThrowFailException("Number of voxels for MR Spectroscopy data  is invalid.");
            }
            // The type of floatData is checked for each voxel. A bulk that is neither random nor
            // stream access leaves every voxel without the attribute.
            if (floatData != null) {
                int floatSize = (int)floatData.Size;
                for (int i = 0; i < voxelCount; i++) {
                    if (floatData is IBulkDataRandomAccess) {
                        // Random access gives each voxel an independent window: with voxelSize 64,
                        // voxel 2 covers bytes 128 to 191.
                        IBulkDataWindow bulkWin = (IBulkDataWindow)Broker.GetBroker("DORLELIO_DICOM").CreateInstance("IBulkDataWindow");
                        bulkWin.Init((voxelSize * i), voxelSize, floatData);
                        ((IDataObjectAttributeModify)voxelList[i]).SetAttributeValue(voxelTag,
                        VR.OB, 26, (IDataAttributeValue)bulkWin);
                    } else if (floatData is IBulkDataStreamAccess) {
                        IBulkDataWindowStream bulkWin = null;
                        // The first window is created fresh with no predecessor. A successor is
                        // created in advance only when more voxels follow.
                        if (i == 0) {
                            bulkWindow = null;
                            bulkWin = (IBulkDataWindowStream)Broker.GetBroker("DORLELIO_DICOM").CreateInstance("IBulkDataWindowStream");
                            if (voxelCount > 1) {
                                successorBulkWindow = (IBulkDataWindowStream)Broker.GetBroker("DORLELIO_DICOM").CreateInstance("IBulkDataWindowStream");
                            } else {
                                // there is no successor since it is the single volume definition
                                successorBulkWindow = null;
                            }
                        } else {
                            // Later voxels take the successor made in the previous step, so each
                            // window is the same instance its predecessor was linked to. The last
                            // voxel leaves the successor null, which ends the chain.
                            if (i == voxelCount - 1) {
                                bulkWin = successorBulkWindow;
                                successorBulkWindow = null;
                            } else {
                                bulkWin = successorBulkWindow;
                                successorBulkWindow = (IBulkDataWindowStream)Broker.GetBroker("DORLELIO_DICOM").CreateInstance("IBulkDataWindowStream");
                            }
                        }
                        bulkWin.Init((voxelSize * i), voxelSize, (IBulkDataStreamAccess)floatData, false, bulkWindow, successorBulkWindow, false);
                        ((IDataObjectAttributeModify)voxelList[i]).SetAttributeValue(voxelTag, VR.FL, 26, (IDataAttributeValue)bulkWin);
                        // The window just initialised becomes the predecessor passed to the next
                        // voxel's Init.
                        bulkWindow = bulkWin;
                    }
                }
            }
        }
        #endregion

        #region VoxelsToComposite support methods

        #region VoxelsToCompositeSpec
        #region Populate Data

        /// <summary>
        /// Reads the bulk of voxelTag from every voxel, in list order, into one vector that is set
        /// on the composite under the same tag. Relies on contextBroker having been set, as
        /// VoxelsToComposite does, and on the first voxel having a bulk for the tag.
        /// </summary>
        public virtual void SetSpectroscopyDataInImage(IDataObject composite, IList voxelList, uint voxelTag) {
            int numberOfVoxels = MultiFrameUtils.GetNrOfVoxels(composite);
            int sizeofVoxel = MultiFrameUtils.GetVoxelSize(composite);

            ArrayList floatBulk = new ArrayList(voxelList.Count);
            for (int i = 0; i < voxelList.Count; i++) {
                IDataObject currVoxel = (IDataObject)voxelList[i];
                IBulkData volList = DAIUtil.GetBulkDataValue(currVoxel, voxelTag);
                floatBulk.Add(volList);
            }
            IBulkData data = (IBulkData)floatBulk[0];
            int size = (int)data.Size;
            // The first bulk alone decides the kind of vector: random access yields an
            // IBulkDataVector, and anything else a stream vector.
            bool BulkDataRandomAccessVector = (((IBulkData)floatBulk[0]) is IBulkDataRandomAccess);
            if (BulkDataRandomAccessVector) {
                IBulkDataVector vector = (IBulkDataVector)contextBroker.CreateInstance("IBulkDataVector");
                vector.Init(floatBulk);
                ((IDataObjectAttributeModify)composite).SetAttributeValue(voxelTag,
                               VR.OB, 26, (IDataAttributeValue)vector);
            } else {
                IBulkDataVectorStream streamVector = (IBulkDataVectorStream)contextBroker.CreateInstance("IBulkDataVectorStream");
                streamVector.Init(floatBulk, true);
                ((IDataObjectAttributeModify)composite).SetAttributeValue(voxelTag,
                               VR.OB, 26, (IDataAttributeValue)streamVector);
            }
        }
        #endregion

        #endregion
        #endregion


        #endregion
        #endregion

        #region Voxel codec helper functions
        #region Create Voxel object

        #region Error code handling
        /// <summary>
        /// Logs the message as a non-recoverable error and throws, so code after a call runs only
        /// if the check passed.
        /// </summary>
        private void ThrowFailException(string message) {
            Log.LogNonRecoverableError(LogEvent.dorlelioVoxelCodec, message);
            throw new FailException(message);
        }
        #endregion
        /// <summary>
        /// Uses the factory when one is given. Otherwise it creates the instance by brokerAlias
        /// through contextBroker and initialises it with the type name and dictionary.
        /// </summary>
        private IDataObject CreateVoxelObject(IDataDictionary dictionary, string objectType, IDataObjectFactory dataObjectFactory, string brokerAlias) {
            IDataObject result = null;
            if (dataObjectFactory != null) {
                result = dataObjectFactory.CreateDataObject(objectType);
            } else {
                result = (IDataObject)contextBroker.CreateInstance(brokerAlias);
                ((IPkgDataObject)result).Init(objectType, dictionary);
            }
            // populate vo
            return result;
        }

        #endregion
        #endregion
    }
}
