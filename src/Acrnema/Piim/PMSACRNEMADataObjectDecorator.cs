using System;
using System.Collections;
using System.Globalization;
using System.Text;

using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Connectivity.Acrnema;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Piim;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;

namespace Zentevik.EvvaVex.Private.Connectivity.Acrnema.Piim
{
	/// <summary>
	/// PMSACRNEMADataObjectDecorator has a reference to the DataObject from ACRNEMA Parsing:
	/// it only returns the attributes of that DataObject known to the dictionary while ModeFullAccess = false.
	/// If ModeFullAccess = true, the attributes are taken from the full-access normalized DataObject.
	/// </summary>
	[Serializable]
	public class PMSACRNEMADataObjectDecorator : DICOMReadOnlyDataObject, IDataObjectReadAccess, IDataObject, IDataObjectCheapAccess, IDataObjectLazyBulk, IGetDataDictionary, IViewMode, IViewAllTags
	{
		#region private attributes
		protected IDataDictionary dataDictionary;
		private IList delegators;
		private IList attributes;
		private IList cheapAttributes;
		private bool modeFullAccess;
		private IDataObject FullAccessObject;
		protected IDataAccess fullAccessProvider;
		private string objectType;
		private IDataAttributeValue[] identifyingKeys;
		private uint[] identifyingTags;

		private bool showAllTags = true;
		#endregion

		protected PMSACRNEMADataObjectDecorator(IDataDictionary dictionary, IList referencedDataObjects)
		{
			this.dataDictionary = dictionary;
			this.delegators = referencedDataObjects;
		}

		//
		// IDataObject interface
		//
		public override void Init(string dataObjectType)
		{
			// Decorators are built only through the constructor; re-initialising is refused.
			throw new FailException("Not supported");
		}

		public override void InitFrom(IDataObject dataObject)
		{
			throw new FailException("Not supported");
		}

		public override bool IsKindOfType(string anObjectType)
		{
			// Type names compare case-insensitively, and supertypes are walked up to the root.
			if (string.Compare(anObjectType, this.Type, true) == 0)
				return true;

			if (this.dataDictionary == null)
				return false;

			IDataObjectTypeDefinition objectTypeDef = this.dataDictionary.GetObjectTypeDefinition(this.Type);
			if (objectTypeDef == null)
				return false;

			for (IDataObjectTypeDefinition super = objectTypeDef.Super; super != null; super = super.Super)
			{
				if (string.Compare(anObjectType, super.Name, true) == 0)
					return true;
			}

			return false;
		}

		/// <summary>
		/// NumberOfAttributes of internal ViewAttributes list
		/// </summary>
		public override int NumberOfAttributes
		{
			get
			{
				if (this.attributes == null)
					this.attributes = Attributes;
				int num = 0;
				if (this.attributes != null)
					num = this.attributes.Count;
				return num;
			}
		}

		public override string Type
		{
			get { return this.objectType; }
			set { this.objectType = value; }
		}

		/// <summary>
		/// Attributes to show to the DIMSE part. This is what the toolkit clients see.
		/// </summary>
		public override IList Attributes
		{
			get
			{
				if (this.attributes != null)
					return this.attributes;

				// The result is cached until ModeFullAccess, ShowAllTags or FullAccessProvider
				// reset it.
				if (modeFullAccess)
					this.attributes = GetAttributes(this.dataDictionary, NativeObject, false);
				else
					this.attributes = AttributesCheap;
				return this.attributes;
			}
		}

		public override bool HasAttribute(uint tag)
		{
			return this.HasAttribute(tag, false);
		}

		/// <summary>
		/// Gets the list of tags in the attribute list
		/// </summary>
		public override uint[] AttributeTags
		{
			get
			{
				if (this.attributes == null)
					this.attributes = Attributes;
				return PMSACRNEMADataObjectDecorator.GetAttributeTags(this.attributes);
			}
		}

		public override IDataAttribute GetAttribute(uint tag)
		{
			IDataAttribute requestedAttribute = null;

			// Before the full-access object is built, the limited list is tried first, so a tag
			// found there avoids a full parse; only misses fall through to the full list.
			if ((this.attributes == null) && (this.FullAccessObject == null) && modeFullAccess)
			{
				requestedAttribute = GetAttribute(tag, AttributesCheap);
			}
			if (requestedAttribute == null)
			{
				if (this.attributes == null)
					this.attributes = Attributes;
				requestedAttribute = GetAttribute(tag, this.attributes);
			}
			return requestedAttribute;
		}

		public override IDataAttributeValue GetAttributeValue(uint tag)
		{
			IDataAttribute requestedAttribute = GetAttribute(tag);
			if (requestedAttribute == null)
				return null;
			return requestedAttribute.Value;
		}
		#region IDataObjectCheapAccess members

		// get hold of the delegator's attribute list, check against the type hierarchy
		public virtual IList AttributesCheap
		{
			get
			{
				if (this.cheapAttributes != null)
					return this.cheapAttributes;

				// Only the first delegator is read; the list must hold at least one object or this
				// throws.
				IList copyOfDelegatorAttributes = ((IDataObject)delegators[0]).Attributes;

				IDataObjectTypeDefinition theDefinition = null;

				string thisType = Type;
				// This method is also called on imported FOREIGN objects.
				// Cast it on the normalized object type instead on FOREIGN. This should have no consequence on the original object
				if (string.Compare(thisType, "FOREIGN", true) == 0)
				{
					thisType = "Image";
				}
				theDefinition = this.dataDictionary.GetObjectTypeDefinition(thisType);
				if (theDefinition == null)
					throw new FailException("NotPresent: " + thisType);

				this.cheapAttributes = Factory.CreateIOrderedCollection();
				for (int i = 0; i < copyOfDelegatorAttributes.Count; i++)
				{
					uint tag = ((IDataAttribute)copyOfDelegatorAttributes[i]).Tag;
					if (theDefinition.HasAttributeDefinition(tag))
						this.cheapAttributes.Add((IDataAttribute)copyOfDelegatorAttributes[i]);
				}

				// This parsing tweak is required to view the DORLELIO KOS objects.
				if (string.Compare(((IDataObject)delegators[0]).Type, "OKey", true, CultureInfo.InvariantCulture) == 0)
				{
					try
					{
						IDataObject parent = ((IHierarchicalDataObject)delegators[0]).Parent;
						copyOfDelegatorAttributes = parent.Attributes;
						for (int j = 0; j < copyOfDelegatorAttributes.Count; j++)
						{
							uint tag = ((IDataAttribute)copyOfDelegatorAttributes[j]).Tag;
							if (theDefinition.HasAttributeDefinition(tag) && (!((IDataObject)delegators[0]).HasAttribute(tag)))
								this.cheapAttributes.Add((IDataAttribute)copyOfDelegatorAttributes[j]);
						}
					}
					catch (NotPresentException)
					{
						// no parent: nothing to add.
					}
				}

				// May add an attribute or throw; runs only when the list is built, since the
				// result is cached.
				ApplyLimitedViewMappingRules(this.cheapAttributes);
				return this.cheapAttributes;
			}

		}

		/// <summary>
		/// Gets the list of tags in the cheap attribute list
		/// </summary>
		public virtual uint[] AttributeTagsCheap
		{
			get
			{
				if (this.cheapAttributes == null)
					this.cheapAttributes = AttributesCheap;
				return PMSACRNEMADataObjectDecorator.GetAttributeTags(this.cheapAttributes);
			}
		}
		#endregion

		#region IDataObjectLazyBulk Members

		public override void CloseLazyBulkData()
		{
			if (FullAccessObject != null)
			{
				if (FullAccessObject is IDataObjectLazyBulk)
					((IDataObjectLazyBulk)FullAccessObject).CloseLazyBulkData();
			}
		}

		#endregion

		#region IGetDataDictionary members
		public override string DataDictionaryIdVersion
		{
			get
			{
				return this.dataDictionary.DataDictionaryIdVersion;
			}
		}

		public override string DataDictionaryIdIssuer
		{
			get
			{
				return this.dataDictionary.DataDictionaryIdIssuer;
			}
		}

		public override String DataDictionaryIdModality
		{
			get
			{
				return dataDictionary.DataDictionaryIdModality;
			}
		}

		public override IDataDictionary Dictionary
		{
			get
			{
				return this.dataDictionary;
			}
		}
		#endregion
		#region IViewMode Members

		/// <summary>
		/// In limited view mode don't import image pixels, don't import complex (not simple) sequences.
		/// </summary>
		public virtual bool ModeFullAccess
		{
			set
			{
				// Any change clears the cached view, even when the new mode is refused below.
				if (value != this.modeFullAccess)
					this.attributes = null;

				// Full access can only be switched on once a provider is set; without one the mode
				// stays as it was.
				if (this.fullAccessProvider != null)
					this.modeFullAccess = value;
			}
			get
			{
				return this.modeFullAccess;
			}
		}
		#endregion
		#region IViewAllTags Members

		public virtual bool ShowAllTags
		{
			get
			{
				return this.showAllTags;
			}
			set
			{
				if (value != this.showAllTags)
				{
					this.showAllTags = value;
					this.attributes = null;
					this.cheapAttributes = null;
				}
			}
		}


		#endregion
		#region Read Access to all tags
		internal virtual IDataAccess FullAccessProvider
		{
			set
			{
				this.fullAccessProvider = value;
				this.attributes = null;
				this.cheapAttributes = null;
				// Clearing the provider also forces the limited view, so the mode never refers to
				// a missing provider.
				if (this.fullAccessProvider == null)
					this.modeFullAccess = false;
			}
		}

		protected virtual void SetupFullAccess()
		{
			if (FullAccessObject == null)
			{
				try
				{
					((PMSACRNEMAReadImportController)this.fullAccessProvider).FullAccessObject((PMSACRNEMAHierarchicalDataObjectDecorator)this);
				}
				catch (NotPresentException exc)
				{
					throw new FailException(exc.Message, exc);
				}
			}
		}
		#endregion

		#region Public implementation of IPrivateDataObject
		public virtual void SetFullAccessVector(IList fullAccessNormObjects, int index)
		{
			bool collectAttributes = false;
			// a) is the object that is parsed a deeper type of the normalized object.
			// Example: the toplevel object type is Examination; but the normalized version is a Patient.
			//          In that case the delegator keeps the Examination attributes; the normalized
			// ACRNTEMA Series case:
			// See below... SetFullAccessVector is invoked repeatedly however; the normalized result may not actually be the one to
			// reference.
			//
			if ((this.FullAccessObject != null) && this.IsKindOfType("Series"))
			{
				bool isSame = true;
				try
				{
					isSame = PIIMUtils.EqualKeyAttributes(this.FullAccessObject, (IDataObject)fullAccessNormObjects[index]);
				}
				catch (NotPresentException exc)
				{
					// IE.W was crashing when trying to import bad data.  Was originally
					// throwing an uncaught NotPresentException from EqualKeyAttributes which
					// was killing BitManager.  Now will handle the exception 
					string newMessage = "Series level has no Key attribute";
					Log.LogWarning(LogEvent.typemismatch, newMessage, exc);
					throw new FailException(newMessage, exc);
				}

				// A key mismatch forces the full-access object to be replaced below and the cached
				// view list to be rebuilt on next access.
				if (!isSame)
				{
					// One ROID is supposed to match exactly one DicomSeriesInstance
					// As soon as different ids are found, the ext.roid must be amended.
					// NOTE: this can also happen without preceding getIndex calls. This
					// is the case when decorators already passed the getIndex check, and
					// are next passed for actual content parsing.
					string[] mrId = { "?" };

					// Add Extra Info for MR Series
					if (this is PMSACRNEMAPersistentDataObjectDecorator)
					{
						try
						{
							mrId = ((IDataObjectReadAccess)fullAccessNormObjects[index]).GetString(Tag.TAG_DICOMSERIESINSTANCEUID) ?? mrId;
						}
						catch (NotPresentException)
						{
							// ignore.
						}
						((PMSACRNEMAPersistentDataObjectDecorator)this).ExtraRoidInfo = "dicomSeriesInstanceUID=" + mrId[0];
					}
					collectAttributes = true;
					this.attributes = null; // re-invent the cheap attribute vector
				}
				if (LogEvent.acrnemaSeries.isOn)
				{
					string sameOrDifferent = isSame ? "same" : "different";
					string roidForLog = (this is IPersistentDataObject) ? ((IPersistentDataObject)this).ROID : "-";
					Log.LogInfo(LogEvent.acrnemaSeries, "Finding acr/nema Series " + sameOrDifferent + " (roid " + PatientAnonymization.AnonymizePatientInfoForDeployment(roidForLog) + ")");
				}
			}

			// The first call always adopts the given object and takes its type, so Type can change
			// from the parsed type to the normalized one.
			if ((FullAccessObject == null) || collectAttributes)
			{
				FullAccessObject = (IDataObject)fullAccessNormObjects[index];
				string newType = FullAccessObject.Type;
				if (LogEvent.typemismatch.isOn)
				{
					// Give a fat warning now.
					bool typesAreSame = string.Compare(this.Type, newType, true) == 0;
					string comment = null;

					if (!typesAreSame)
					{
						comment = "Full-access normalized object '" + newType + "' at index " + index + " instead of assumed '" + this.Type + "'";
						Log.LogInfo(LogEvent.typemismatch, comment);
					}
				}

				this.objectType = newType;
			}
			else if (this.IsKindOfType("Patient"))
			{
				EnsureSamePatient((IDataObject)fullAccessNormObjects[index]);
			}
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder("PMSACRNEMADataObjectDecorator, mode " + (this.modeFullAccess ? "Full Access" : "Limited View"));
			sb.Append(SystemConstants.eol);
			sb.Append("   delegator: ");
			sb.Append(this.delegators[0].ToString());
			sb.Append(SystemConstants.eol);
			sb.Append("   full access: ");
			if (FullAccessObject != null)
				sb.Append(FullAccessObject.ToString());
			else
			{
				sb.Append("<not available>");
				sb.Append(SystemConstants.eol);
			}

			return sb.ToString();
		}
		#endregion
		#region Private bits

		private IDataObject NativeObject
		{
			get
			{
				IDataObject tmpDataObject = (IDataObject)this.delegators[0];
				// Only hierarchical decorators switch to the full-access object; other subtypes
				// always read the delegator.
				if (this.modeFullAccess && (this is PMSACRNEMAHierarchicalDataObjectDecorator))
				{
					SetupFullAccess();
					tmpDataObject = FullAccessObject;
				}
				return tmpDataObject;
			}
		}

		private bool HasAttribute(uint tag, bool cheap)
		{
			// With ShowAllTags off, a tag must be defined both in the dictionary and in this
			// object's type to be reported.
			if (!this.showAllTags)
			{
				if (this.dataDictionary == null)
					return false;
				if (!this.dataDictionary.HasAttributeDefinition(tag))
					return false;
				IDataObjectTypeDefinition def = this.dataDictionary.GetObjectTypeDefinition(Type);
				if (def == null)
					return false;
				if (!def.HasAttributeDefinition(tag))
					return false;
			}

			IDataAttribute atv = null;
			// In cheap mode only the limited list is searched; otherwise a miss there falls
			// through to the full list.
			if ((this.attributes == null) || cheap)
			{
				atv = GetAttribute(tag, AttributesCheap);
				if (atv != null)
					return true;
				if (cheap)
					return false;
			}

			if (this.attributes == null)
				this.attributes = Attributes;
			atv = GetAttribute(tag, this.attributes);
			return (atv != null);
		}

		private IDataAttribute GetAttribute(uint tag, IList theAttributes)
		{
			int nElements = 0;
			if (theAttributes != null)
				nElements = theAttributes.Count;
			for (int i = 0; i < nElements; i++)
			{
				IDataAttribute hisAttr = (IDataAttribute)theAttributes[i];
				if (hisAttr.Tag == tag)
					return hisAttr;
			}
			return null;
		}

		/// <summary>
		/// Makes the attribute export dependent on the selection made with the show tags
		/// </summary>
		/// <param name="theDictionary"></param>
		/// <param name="theDelegator"></param>
		/// <param name="cheap">use in cheap mode; not available in all tags mode</param>
		/// <returns></returns>
		private IList GetAttributes(IDataDictionary theDictionary, IDataObject theDelegator, bool cheap)
		{
			IList allAttributes = theDelegator.Attributes;

			// In the limited path every tag is filtered and wrapped with the dictionary; full
			// access returns the delegator list as is.
			if ((cheap) || (!this.modeFullAccess))
			{
				// Note that this may add to the delegator's own list before filtering.
				ApplyLimitedViewMappingRules(allAttributes);
				IList viewableAttributes = Factory.CreateIOrderedCollection();

				int nElements = 0;
				if (allAttributes != null)
					nElements = allAttributes.Count;

				for (int i = 0; i < nElements; i++)
				{
					IDataAttribute hisAttr = (IDataAttribute)allAttributes[i];
					uint tag = hisAttr.Tag;

					// it must be present in the normalized object model
					if (HasAttribute(tag, cheap))
					{
						IDataAttribute t = new PMSDICOMDataAttributeDecorator(theDictionary, hisAttr);
						viewableAttributes.Add(t);
					}
				}
				return viewableAttributes;
			}
			else
			{
				return allAttributes;
			}
		}

		private static uint[] GetAttributeTags(IList theAttributes)
		{
			int nElements = 0;
			uint[] returnVector = null;

			// Returns null, not an empty array, when there is no list.
			if (theAttributes != null)
			{
				nElements = theAttributes.Count;
				returnVector = new uint[nElements];
				for (int i = 0; i < nElements; i++)
				{
					returnVector[i] = ((IDataAttribute)theAttributes[i]).Tag;
				}
			}
			return returnVector;
		}

		/// <summary>
		/// This method is executed when the user elects only the "Limited View" of the
		/// acrnema object.  When we do this we don't do a full parse of the entire IDT file.
		/// Sometimes we get broken acrnema data.  There is nothing we can do to stop the 
		/// export of the data except make sure it has enough attributes to successfully
		/// normalize the object.  Basically we want to make sure certain attributes are in
		/// the object's "cheap" attributes.
		/// </summary>
		/// <param name="attr">Set of attributes to be included in the cheap attribute list.  See
		/// method "AttributesCheap".</param>
		private void ApplyLimitedViewMappingRules(IList attr)
		{
			if (IsKindOfType("Examination"))
			{
				IDataObject pdataObject = null;
				try
				{
					pdataObject = ((IHierarchicalDataObject)this).Parent;
				}
				catch (NotPresentException)
				{
					// no grandfather, so no images below it: nothing to worry about, so return.
					return;
				}

				EnsureAttribute(attr, 0x2001116Cu, pdataObject, 0x0020000Du);
			}
		}

		private void EnsureAttribute(IList attr, uint requiredTag, IDataObject fallback, uint fallbackTag)
		{
			if (GetAttribute(requiredTag, attr) != null)
				return;

			IDataAttribute fallbackAttribute = null;
			IDataAttribute missingAttribute = null;
			bool success = false;
			string failureMessage = "";

			try
			{
				fallbackAttribute = fallback.GetAttribute(fallbackTag);
				if (fallbackAttribute != null)
				{
					// Just use the presence of the missingAttribute
					missingAttribute = DataItemsFactoryUtil.CreateIDataAttribute(DataItemsFactoryUtil.DorlelioACRNEMAModContext);
					((IPkgDataAttribute)missingAttribute).Init(requiredTag, this.dataDictionary);
					// With no dictionary, Init cannot fix the representation, so it is copied from
					// the fallback, which guarantees the representation check below passes.
					if (this.dataDictionary == null)
						((IPkgDataAttribute)missingAttribute).DORLELIORepresentation = fallbackAttribute.DORLELIORepresentation;

					// Sanity check: DORLELIO representation match?
					if (fallbackAttribute.DORLELIORepresentation == missingAttribute.DORLELIORepresentation)
					{
						// The value is taken from a fresh copy initialised from the fallback, so
						// the parent's own attribute is not handed to this list.
						IDataAttribute fallbackClone = DataItemsFactoryUtil.CreateIDataAttribute(DataItemsFactoryUtil.DorlelioACRNEMAModContext);
						fallbackClone.InitFrom(fallbackAttribute);
						((IDataAttributeModifyValue)missingAttribute).Value = fallbackClone.Value;
						success = true;
					}
					else
					{
						failureMessage = "DORLELIO representations don't match.";
					}
				}
				else
				{
					success = false;
					failureMessage = "NotPresent: " + Tag.ToString(fallbackTag);
				}
			}
			catch (Exception e)
			{
				success = false;
				failureMessage = e.GetType().FullName;
			}

			if (success)
			{
				attr.Add(missingAttribute);
			}
			else
			{
				// Data is not valid, warn about it and reject...
				String gripe = "Can't ensure presence of tag " + Tag.ToString(requiredTag) + ",Caught exception: " + failureMessage;
				Log.LogNonRecoverableError(LogEvent.pmsconverter, gripe);
				throw new FailException(gripe);
			}
		}

		// Sometimes full access is not available (yet). when image type is present then we can parse a lot more specifically than with FOREIGN.
		private static string ConvertImageTypeToSubType(IDataObject dataObject, IDataDictionary piimDictionary)
		{
			string imageType = DAIUtil.GetStringValue(dataObject, Tag.TAG_DICOMSOPCLASSUID);
			if ((imageType != null) && (piimDictionary != null))
			{
				string normalized = ((ISopTypeMapping)piimDictionary).SopClassUIDToDataObjectType(imageType);
				if (normalized != null)
					return normalized;
			}
			// FOREIGN is returned when there is no SOP class, no dictionary, or no mapping for the
			// value.
			return "FOREIGN";
		}

		// Foreign Acr/nema model series objects are part of MR or CR. This by standard. When such a usage is not found, assume General.
		private static string ConvertSeriesTypeToSubType(IDataObject dataObject)
		{
			string subTypeForSeriesObject = "GeneralSeries";
			// The modality may sit on an ancestor, so the hierarchy is searched; unknown or
			// missing modality gives GeneralSeries.
			dataObject = DAIUtil.FindTagInHierarchy(dataObject, Tag.TAG_DICOMMODALITY);
			if (dataObject != null)
			{
				IString modality = (IString)DAIUtil.GetAttributeValue(dataObject, Tag.TAG_DICOMMODALITY);
				if (modality != null)
				{
					string mod = modality.Value;
					// Matching is exact and case-sensitive, so "mr" gives GeneralSeries.
					if (mod.Equals("MR"))
					{
						subTypeForSeriesObject = "MRSeries";
					}
					else if (mod.Equals("CT"))
					{
						subTypeForSeriesObject = "CTSeries";
					}
					else if (mod.Equals("CR"))
					{
						subTypeForSeriesObject = "CRSeries";
					}
					else if (mod.Equals("SC"))
					{
						subTypeForSeriesObject = "SCSeries";
					}
				}
			}
			return subTypeForSeriesObject;
		}

		private void EnsureSamePatient(IDataObject otherFullAccess)
		{
			// The key values and tags are read once from the first full-access object and reused
			// for every later comparison.
			if (this.identifyingKeys == null)
				this.identifyingKeys = PIIMUtils.GetKeyAttributes(this.FullAccessObject, "Patient", this.dataDictionary, out this.identifyingTags);
			bool hasEqualIdentifiers = PIIMUtils.HasEqualAttributeValues(otherFullAccess, this.identifyingKeys, this.identifyingTags);
			// The check is on unless the "SafetyCheckMediaRead" setting is false; a mismatch then
			// throws with ErrorCode 2 and SubErrorCode 1.
			if (!hasEqualIdentifiers && Wall.RootGetBoolean("SafetyCheckMediaRead", true))
			{
				// Report
				StringBuilder gripe = new StringBuilder("Safety problem: ");
				gripe.Append("during read, two objects for same PATIENT (PKey)");
				gripe.Append("have different identifying PIIM keys:");
				gripe.Append(SystemConstants.eol);
				// Both objects are dumped only when Decorator logging is on, keeping patient data
				// out of the message otherwise.
				if (LogEvent.Decorator.isOn)
				{
					gripe.Append("    **FIRST**");
					gripe.Append(SystemConstants.eol);
					gripe.Append(this.FullAccessObject.ToString());
					gripe.Append("    **SECOND**");
					gripe.Append(SystemConstants.eol);
					gripe.Append(otherFullAccess.ToString());
					gripe.Append(SystemConstants.eol);
				}
				string gripeStr = gripe.ToString();
				Log.LogNonRecoverableError(LogEvent.Decorator, gripeStr);
				FailException failEx = new FailException(gripeStr);
				// Marked as already logged so callers do not log the same error again.
				failEx.AlreadyLogged = true;
				failEx.ErrorCode = 2;
				failEx.SubErrorCode = 1;
				throw failEx;
			}
		}
		#endregion

		#region Temporary feature: Nov 2004; for now in ACRNEMA image parsing.
		// Temporary feature: Nov 2004; for now embedded in acrnema
		protected static bool mrHasChangedItsMind = Wall.RootGetBoolean("mrHasChangedItsAcrNemaMind", true);

		#endregion
	}
}
