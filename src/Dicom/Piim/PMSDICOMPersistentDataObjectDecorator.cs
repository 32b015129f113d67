using System;
using System.Collections;
using System.Globalization;
using System.Text;

using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;

using Zentevik.EvvaVex.Public.Utilities;
using System.Collections.Generic;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim 
{
    ///<summary>
    ///PMSDICOMPersistentDataObjectDecorator implements IDICOMPersistentDataObject
    ///for the PIIM.
    ///</summary>
    [Serializable]
    public class PMSDICOMPersistentDataObjectDecorator : PMSDICOMHierarchicalDataObjectDecorator, IPersistentDataObject
    {
        /// <summary>
        /// Private attribute tags read to build ROIDs: the format name for re-imported
        /// examinations, and the frame, voxel and volume numbers.
        /// </summary>
        private const uint formatNameTag = 0x2001116C;
        private const uint frameNumberTag = 0x2001107C;
        private const uint voxelNumberTag = 0x200110DF;
        private const uint volumeNumberTag = 0x2001702D;

        private string uniqueUID = null;
        private string roid = null;
        /// <summary>
        /// Static, so the fallback volume numbers are shared by every instance in the process and
        /// never reset. It is changed only under volNumLock, which is shared by every instance.
        /// </summary>
        private static uint volNum = 0;
        private static readonly object volNumLock = new object();

        #region // Constructor

        public PMSDICOMPersistentDataObjectDecorator(IDataDictionary dictionary, 
                                                    IPersistentDataObject referencedPersistentDataObject)
            : base(dictionary, referencedPersistentDataObject)
        {}

        /// <summary>
        /// The persistent object this decorator was built on.
        /// </summary>
        public new IPersistentDataObject Delegator
        {
            get { return (IPersistentDataObject)base.Delegator; }
        }

        #endregion //Constructor

        #region implements  PMSDICOMHierarchicalDataObjectDecorator
        
        /// <summary>  
        /// Loads all the attributes and makes them accessible.
        /// </summary>
        public virtual void Load() 
        {        	
            // Without a full-access provider, nothing is loaded and the object stays in its
            // current access mode.
            if ( fullAccessProvider != null )
            {
            	Statistics.CountLoad();
            	
            	SetupFullAccess();
                ModeFullAccess = true;
  			}
		}         

        /// <summary>  
        /// Forces a loading of all the attributes and makes them accessible.
        /// </summary>
        public virtual void ForceLoad() 
        {    
			// Individual frames, voxels and volume definitions cannot be reloaded on their own, so
			// they fail instead of loading partly.
			if ( IsKindOfType("Frame")
			     || IsKindOfType("SpectroscopyFrame")
			     || IsKindOfType("Voxel")
			     || IsKindOfType("VolumeDefinition") ) 
			{
				throw new FailException("Method 'ForceLoad' not implemented for individual frames / voxels / Volume " +
										"definition");
			}
			
			// Cached full access is dropped first, so the reload below reads fresh data rather
			// than the cached attributes.
			ForgetFullAccess();

			// The reload goes down the decorator chain to the innermost persistent object. At the
			// bottom of the chain, the object loads itself.
			if((linkDown != null) && (linkDown is IPersistentDataObject))
				((IPersistentDataObject) linkDown).ForceLoad();
            else
                Load();				
       	}     
       	
        /// <summary>  
        /// Save all the attributes to the persistent storage.
        /// </summary>
        public virtual void Save() 
        {
			throw new FailException("Method 'Save' not implemented.");
		}       	

        public virtual string ROID 
        { 
        	get 
        	{    
                Statistics.CountGetRoid();      

				// workaround:  force new 2nd level roid so we'll have only one 2nd-level data object
				bool mixedSeries = IsKindOfType("Series") && MustSplitMixedSeries;

				// Fast path without the lock. Split mixed series never use the cached value and
				// get a new ROID on every read.
				if (!String.IsNullOrEmpty(roid) && !mixedSeries)
					return roid;

				lock (this)
				{
					// Checked again inside the lock because another thread may have built the ROID
					// while this one was waiting.
					if (!String.IsNullOrEmpty(roid) && !mixedSeries)
						return roid;

	                Statistics.CountCreateRoid();
									
					string newRoid = Type;
					if (newRoid != null)
					{
					    // The ROID starts with the upper-cased topmost super type; for example a
					    // frame type becomes its top type in capitals, then "+" and the key.
					    newRoid = DAIDictionaryUtil.GetTopSuperObjectType(newRoid, Dictionary);
					    newRoid = newRoid.ToUpper(CultureInfo.InvariantCulture);
					}
					else
						newRoid = "?";
					    				
					// Without a delegator, the ROID is only the type prefix, such as "?" when no
					// type is set.
					if (delegator != null)
					{
				   		string keyExtension = "";
				   		const string separator = "+";
						
						// Force an 'overkill' ROID for the Examination level
						if (IsKindOfType("Examination"))
						{
							try
							{
								PMSDICOMPersistentDataObjectDecorator parent = (PMSDICOMPersistentDataObjectDecorator) Parent;
								keyExtension = parent.Delegator.ROID;

								// If this Examination was imported and will be reimported, then the ROID must be
								// extended with the Format-Name and UID of this examination.
								if (ACPImportContext)
								{
									IDataAttributeValue av = GetAttributeValue(formatNameTag);
									string formatName = null;
									if (av != null) formatName = ((IString)av).Value;  
									// Example result: parentRoid + "@@" + formatName + uid. The
									// uid is created once per instance, so later reads reuse it.
									if (formatName != null) keyExtension += "@@" + (formatName!=null?formatName:"");
									if (uniqueUID == null) 
										uniqueUID = DicomUIDGenerator.DicomUID;
									keyExtension += uniqueUID;
								}
							}
							catch (NotPresentException e)
							{
								Log.LogWarning(LogEvent.decorater, "DataObject is no longer in DataRepository", e);
							}

						} 
						// Force a correct ROID for Frame and SpectroscopyFrame
						else if (IsKindOfType("Frame") || IsKindOfType("SpectroscopyFrame"))
						{	
							IDataAttributeValue av = GetAttributeValue(frameNumberTag);
							if (av != null) 
							{
								uint frameNumber = ((IUInt32)av).Value;  
								// Example: type "X" with frame number 7 and parent ROID "P" gives
								// "X+7+P". Without the tag, the result is "X+P".
								newRoid += separator + frameNumber;	
							}
							
							try
							{
								PMSDICOMPersistentDataObjectDecorator parent = (PMSDICOMPersistentDataObjectDecorator) Parent;
								keyExtension = parent.Delegator.ROID;
							}
							catch (NotPresentException e)
							{
								Log.LogWarning(LogEvent.decorater, "DataObject is no longer in DataRepository", e);
							}						
						}					
						else if (IsKindOfType("Voxel"))
						{
							IDataAttributeValue av = GetAttributeValue(voxelNumberTag);
							// No null check here, so a voxel without the voxel number tag fails
							// with an exception instead of getting a shorter ROID.
							uint voxelNumber = ((IUInt32)av).Value;
							newRoid += separator + voxelNumber;						

							try
							{
								keyExtension = ((IPersistentDataObject) Parent).ROID;
							}
							catch (NotPresentException e)
							{
								Log.LogWarning(LogEvent.decorater, "DataObject is no longer in DataRepository", e);
							}						
						}					
						else if (IsKindOfType("VolumeDefinition"))
						{				
							IDataAttributeValue myvolumenumber = GetAttributeValue(volumeNumberTag);
	                        uint actualVNO = 0;
							if (myvolumenumber != null) 
	                        {
								actualVNO = ((IUInt32)myvolumenumber).Value;  
	                        }
	                        else {
	                            // Volumes without a volume number tag get increasing numbers in
	                            // the order their ROIDs are first built, so the same volume can
	                            // get a different ROID in another run.
	                            lock (volNumLock) { actualVNO = volNum++; }
	                        }
							newRoid += separator + actualVNO;	
						}					
						else if (IsKindOfType("Patient")
						         && (((IDataObject)delegator).IsKindOfType("FindStudyRoot_STUDY") ||((IDataObject)delegator).IsKindOfType("STUDY")))
						{
							// Truncated data set includes series without Study UID:
							// we have multiple studies attached to a decorator Patient
							// the situation where we have multiple studies attached to the patient occurs only with truncated data set for the moment
							// in that situation we "build" a composed roid	
							IList objs = GetChildren();
							if (objs != null) 
							{
								bool firstChildrenatt = false; 
								// here we should add the roids of the children 
								for( int i=0; i< objs.Count; i++)
								{
									string childRoid = ((IPersistentDataObject)objs[i]).ROID;
									
									if(firstChildrenatt)
									{
										// The first child contributes the text after its last "+".
										// Each later child contributes the text after its last
										// '>', with '\' in front.
										childRoid = childRoid.Substring(childRoid.LastIndexOf('>')+1, childRoid.Length-(childRoid.LastIndexOf('>')+1));
										keyExtension += ('\\' + childRoid);

									}
									else
									{
										childRoid = childRoid.Substring(childRoid.LastIndexOf(separator)+1, childRoid.Length-(childRoid.LastIndexOf(separator)+1));
										keyExtension = childRoid;
										firstChildrenatt = true;
									}
								}
							}
						}
						else
						{
							keyExtension = ((IPersistentDataObject) delegator).ROID;
						}
						
						// For mixed series, a per-instance UID and the type are added so that each
						// part gets a distinct ROID.
						if ( mixedSeries ) 
						{
							if (uniqueUID == null) 
								uniqueUID = DicomUIDGenerator.DicomUID;
							keyExtension = keyExtension + "@@" + uniqueUID + "@@" + Type;
						}
						
						newRoid += separator + keyExtension;						
					}
					
					// Cached for later reads; mixed series ignore this cache and rebuild the ROID
					// each time.
					roid = newRoid;
					return roid;
				}
        	} 
        }

		/// <summary>
		///  returns the ROID of the known parent
		/// </summary>
		public virtual string ParentROID
		{
			get
			{
				string parentROID = null;
				IHierarchicalDataObject parent = null;
				try
				{
					parent = Parent;
				}
				catch (NotPresentException)
				{
					// we'll just return null 
				}

				if (parent is IPersistentDataObject)
				{
                    parentROID = ((IPersistentDataObject)parent).ROID;
				}
				return parentROID;
			}
		}        	

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder("PMSDICOMPersistentDataObjectDecorator ");
			// The ROID can hold patient details, so it is anonymized before it appears in the
			// text. Building it here may also create and cache the ROID.
			sb.Append(PatientAnonymization.AnonymizePatientInfoForDeployment(ROID));
			sb.Append(" -> ");
			sb.Append(base.ToString());
			return sb.ToString();
		}
        #endregion // implements  PMSDICOMHierarchicalDataObjectDecorator
    }
}
