using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using System.Collections;
using System.Text;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Piim;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim
{
	[System.Serializable]
	public class PMSDICOMDataAttributeDecorator : System.MarshalByRefObject, IDataAttribute, IDataAttributeReadAccess
	{
		protected internal IDataDictionary dataDictionary;
		IDataAttribute delegator;
		IDataAttributeReadAccess delegatorReadAccess;

		/// <summary>
		/// Decorator that forwards all reads to the wrapped attribute. It cannot be initialized
		/// again, and a null attribute is rejected. The wrapped attribute must also implement
		/// IDataAttributeReadAccess, or the cast fails here.
		/// </summary>
		public PMSDICOMDataAttributeDecorator( IDataDictionary dictionary, IDataAttribute referencedDataAttribute )
		{
			dataDictionary = dictionary;
			delegator = referencedDataAttribute;
			if( delegator == null )
				throw new FailException( "delegator is null!" );
			delegatorReadAccess = ( IDataAttributeReadAccess )delegator;
		}

		public virtual void Init( uint tag )
		{
			throw new FailException( "Object is already initialized" );
		}

		public virtual void InitFrom( IDataAttribute dataAttribute )
		{
			throw new FailException( "Object is already initialized" );
		}

		public virtual uint Tag
		{
			get
			{
				return delegator.Tag;
			}
		}

		public virtual int DORLELIORepresentation
		{
			get
			{
				return delegator.DORLELIORepresentation;
			}
		}

		public virtual int DICOMRepresentation
		{
			get
			{
				return delegator.DICOMRepresentation;
			}
		}

		public virtual int NrOfElements
		{
			get
			{
				return delegator.NrOfElements;
			}
		}

		/// <summary>
		/// Gets the size of the attribute value from the file (or other context).
		/// </summary>
		public virtual int Size
		{
			get
			{
				return delegator.Size;
			}
		}

		public virtual IDataAttributeValue Value
		{
			get
			{
				return delegator.Value;
			}
		}

		public virtual byte[] Byte
		{
			get
			{
				return delegatorReadAccess.Byte;
			}
		}

		public virtual short[] Int16
		{
			get
			{
				return delegatorReadAccess.Int16;
			}
		}

		public virtual ushort[] UInt16
		{
			get
			{
				return delegatorReadAccess.UInt16;
			}
		}

		public virtual int[] Int32
		{
			get
			{
				return delegatorReadAccess.Int32;
			}
		}

		public virtual uint[] UInt32
		{
			get
			{
				return delegatorReadAccess.UInt32;
			}
		}

		public virtual long[] Int64
		{
			get
			{
				return delegatorReadAccess.Int64;
			}
		}

		public virtual float[] Single
		{
			get
			{
				return delegatorReadAccess.Single;
			}
		}

		public virtual double[] Double
		{
			get
			{
				return delegatorReadAccess.Double;
			}
		}

		public virtual string[] String
		{
			get
			{
				return delegatorReadAccess.String;
			}
		}

		public virtual string[] DataROID
		{
			get
			{
				return delegatorReadAccess.DataROID;
			}
		}

		public virtual IDataObject[] DataObject
		{
			get
			{
				return delegatorReadAccess.DataObject;
			}
		}

		public virtual Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk.IBulkData[] BulkData
		{
			get
			{
				return delegatorReadAccess.BulkData;
			}
		}
	}

	/// <summary>
	/// Wrapper for a data object that is read from DICOM file media.
	/// This wrapper only invites for either 1) <code>DICOMReadOnlyDataObject</code>, 
	/// for low resource need reading for PIIM <code>DisplaySetEx</code>, or 2) 
	/// acquiring a normalized, fully populated, <code>AbstractDICOMDataObject</code> for 
	/// backup with the same options as for 1). When modeFullAccess is true, then on 
	/// every attribute or attributes request, full access to the DICOM file is 
	/// established and the resulting AbstractDICOMDataObject data substitutes 
	/// the base class data. If the data dictionary provider is not set, then 
	/// a dummy, no-op behavior results.
	/// Note: Attribute retrieval is also in full access mode always returning  
	/// attribute flagged data. If accessed standalone, without the repository 
	/// or hierarchy infrastructure, a supporting data dictionary provider 
	/// e.g. IDataModelReader is mandatory for obtaining the attribute flags.
	/// </summary>
	[System.Serializable]
	public class PMSDICOMDataObjectDecorator : DICOMReadOnlyDataObject, IDataObjectReadAccess, IDataObject, IDataAttributeValue, IGetDataDictionary, IDataObjectCheapAccess, IDataObjectLazyBulk, IViewMode, IViewAllTags, ISplitMixedSeries
	{
		/// <summary>
		/// These settings are read once, when the type is initialized. Changing the configuration
		/// afterwards has no effect on running instances.
		/// </summary>
		static bool noFullAccessByAttributeAccess =
			Wall.RootGetBoolean ("Connectivity", "NoFullAccessByAttributeAccess", false);
		static bool seriesTypeViaSOPClass =
			Wall.RootGetBoolean ("PMSDICOM", "seriesTypeViaSOPClass", true);
		static int seriesTypeViaSOPClassMaxChildren =
			Wall.RootGetInt ("PMSDICOM", "seriesTypeViaSOPClassMaxChildren", 50);
	
		protected internal IDataDictionary dataDictionary;
		IDataObject delegator;
		IList attributes;
		UIntKeyDictionary<IDataAttribute> attributesHashed;
		IList cheapAttributes;
		UIntKeyDictionary<IDataAttribute> cheapAttributesHashed;

		bool modeFullAccess;
		IDataObject fullAccessObject;
		protected internal IDataAccess fullAccessProvider;
		string objectType;
		bool showAllTags = true;

		// safety check
		IDataAttributeValue[] identifyingKeys;
		uint[] identifyingTags;

		bool synAttrMightBePresent = true;

		bool importContext;
		bool isMixedSeries;
		bool splitSeriesForMixed;

		public PMSDICOMDataObjectDecorator( IDataDictionary dictionary, IDataObject referencedDataObject )
		{
			dataDictionary = dictionary;
			delegator = referencedDataObject;
			if( delegator == null )
				throw new FailException( "delegator is null!" );
		}

		public override void Init( string dataObjectType )
		{
			throw new FailException( "Not supported" );
		}

		public override void InitFrom( IDataObject dataObject )
		{
			throw new FailException( "Not supported" );
		}

		public override bool IsKindOfType( string anObjectType )
		{
			string type = this.Type;

			// The comparison ignores case and also walks the supertypes. Without a dictionary, or
			// if the type is unknown, only an exact name match succeeds.
			if( string.Compare( anObjectType, type, true ) == 0 )
				return true;

			IDataDictionary dictionary = dataDictionary;
			if( dictionary == null )
				return false; // we cannot determine this

			IDataObjectTypeDefinition objectRep = dictionary.GetObjectTypeDefinition( type );
			if( objectRep == null )
				return false;

			for( IDataObjectTypeDefinition aSuper = objectRep.Super;
				 aSuper != null;
				 aSuper = aSuper.Super )
			{
				if( string.Compare( anObjectType, aSuper.Name, true ) == 0 )
					return true;
			}
			return false;
		}

		public override int NumberOfAttributes
		{
			get
			{
				// Counting builds the full attribute list, which may trigger full access in that
				// mode.
				if( attributes == null )
				{
					attributes = Attributes;
				}

				int sz = 0;
				if( attributes != null )
					sz = attributes.Count;
				return sz;
			}
		}


		public override string Type
		{
			get
			{
				if( objectType == null )
				{
					// In an import context the type is never derived from the children's SOP
					// class. The lookup is also capped at seriesTypeViaSOPClassMaxChildren
					// children, 50 by default.
					if( seriesTypeViaSOPClass && !importContext )
					{
						objectType = PIIMUtils.TryGetSeriesObjectTypeUsingChildrenSOPClass(
							delegator, dataDictionary, seriesTypeViaSOPClassMaxChildren ); // may be null for Presentation States!
					}

					// The SOP class route can return null, for example for Presentation States, so
					// the type is then converted from the attributes.
					if( objectType == null )
					{
						// determine object type from the atts
						objectType = PIIMUtils.ConvertType( delegator, dataDictionary );
					}
				}
				// The type is computed once and cached. Only the setter or SetFullAccessVector
				// replaces it.
				return objectType;
			}
			set
			{
				objectType = value;
			}
		}

		/// <summary>
		///  Note that only attributes that have an entry in the data dictionary, 
		///  and that are listed as implemented by the static entry for the object type,
		///  are returned.
		///  Note that transfer syntax attributes are not seen.
		///  WORKAROUND: But for Examination we need to construct PatientId
		///  for backwards compat; we do that by taking the parent's identifying
		///  attribute and appointing it to this examination.
		/// </summary>
		public override IList Attributes
		{
			get
			{
				if( attributes != null )
					return attributes;
				
				if( synAttrMightBePresent )
					RemoveSynAttrFromDelegator();

				// In full access mode, on a hierarchical object, this may trigger the full file
				// read.
				IDataObject natObject = NativeObject;
				attributes = GetAttributes( dataDictionary, natObject, false );
				FillAttributeHashed();
				// In limited mode both lists hold the same attributes, so one list serves both.
				// Full access mode keeps them apart.
				if( !modeFullAccess && cheapAttributes == null )
				{
					// interstingly, no matter the tag relection criteria,
					// both lists are identical, and can therefore be shared!
					cheapAttributes = attributes;
					FillCheapAttributeHashed();
				}
				return attributes;
			}
		}

		public override bool HasAttribute( uint tag )
		{
			return HasAttribute( tag, false );
		}

		public override uint[] AttributeTags
		{
			get
			{
				if( attributes == null )
					attributes = Attributes;
				return GetAttributeTags( attributes );
			}
		}

		public override IDataAttribute GetAttribute( uint tag )
		{
            IDataAttribute attribute = null;
            
            // In full access mode with nothing loaded yet, the lighter attribute set is consulted
            // first, so a tag it already holds is answered without opening the full file.
            if( ( attributes == null && fullAccessObject == null ) && modeFullAccess )
			{
				// give prio to the light, no-fullaccess-triggering variant
				cheapAttributes = AttributesCheap;
				attribute = cheapAttributesHashed[ tag ];
            }

			// Reached when the cheap set lacks the tag, or when it was never consulted because
			// attributes are loaded, full access is already established, or limited mode is
			// active.
			if( attribute == null )
			{
				if( attributes == null )
				{
				    // do NOT use properties, so no triggering!
				    if( modeFullAccess && fullAccessObject == null )
				    {
					    Statistics.CountFullAccess( Type, tag );

				        if( LogEvent.decoraterDetail.isOn )
				            Log.LogInfo(LogEvent.decoraterDetail,"Full Access triggered for the tag :" + Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess.Tag.ToString(tag)+System.Environment.NewLine+" Stack trace: "+System.Environment.StackTrace) ;
					
					    // With the NoFullAccessByAttributeAccess setting on, a tag missing from
					    // the cheap set yields null instead of loading the full object.
					    if( noFullAccessByAttributeAccess )
					    {
						    return null;
					    }
				    }
				    // trigger the two tag sets
				    attributes = Attributes;
				}
				attribute = attributesHashed[ tag ];
			}
			return attribute;
		}

		public override IDataAttributeValue GetAttributeValue( uint tag )
		{
			IDataAttribute attribute = GetAttribute( tag );
			if( attribute == null )
				return null;
			return attribute.Value;
		}

		public override CompareResult Compare( IDataAttributeValue compareValue )
		{
			return CompareUtil.Compare( this, ( IDataObject )compareValue );
		}

		public override int NrOfElements
		{
			get
			{
				// A data object used as a value always counts as a single element.
				return 1;
			}
		}

		public override void InitFrom( IDataAttributeValue dataAttributeValue )
		{
			throw new FailException( "Cannot modify query result" );
		}

		/*  INTERFACE IDataObjectCheapAccess */
		// - not full access mode...
		// - ...always give the max light weight att set and use it!
		public virtual IList AttributesCheap
		{
			get
			{
				if( cheapAttributes != null )
					return cheapAttributes;

				if( synAttrMightBePresent )
					RemoveSynAttrFromDelegator();

				cheapAttributes = GetAttributes( dataDictionary, delegator, true );
				FillCheapAttributeHashed();
				// Mirror of the sharing in Attributes. The cheap list becomes the full list only
				// outside full access mode.
				if( !modeFullAccess && attributes == null )
				{
					// interstingly, no matter the tag relection criteria,
					// both lists are identical, and can therefore be shared!
					attributes = cheapAttributes;
					FillAttributeHashed();
				}
				return cheapAttributes;
			}
		}

		public virtual uint[] AttributeTagsCheap
		{
			get
			{
				if( cheapAttributes == null )
					cheapAttributes = AttributesCheap;
				return GetAttributeTags( cheapAttributes );
			}
		}

		public override void CloseLazyBulkData()
		{
			// if bulky read attribute decorators were handed out 
			// via an earlier attributes request, these need to find
			// the object to return to wait.
			if( fullAccessObject != null &&
			fullAccessObject is IDataObjectLazyBulk )
			{
				( ( IDataObjectLazyBulk )fullAccessObject ).CloseLazyBulkData();
			}
		}

		public override string DataDictionaryIdVersion
		{
			get
			{
				return dataDictionary.DataDictionaryIdVersion;
			}
		}

		public override string DataDictionaryIdIssuer
		{
			get
			{
				return dataDictionary.DataDictionaryIdIssuer;
			}
		}

		public override string DataDictionaryIdModality
		{
			get
			{
				return dataDictionary.DataDictionaryIdModality;
			}
		}

		/*  INTERFACE IGetDataDictionary */
		public override IDataDictionary Dictionary
		{
			get
			{
				return dataDictionary;
			}
		}

		public virtual bool ModeFullAccess
		{
			get
			{
				return modeFullAccess;
			}
			set
			{
				// Only the full attribute list is dropped, and it is dropped even when the mode is
				// not allowed to change. The cheap list stays valid in both modes.
				if( value != modeFullAccess )
				{
					// throw away handed out attributes and reset
					// switch, so that on next access the appr attribute
					// set is acquired, and all other ones remain lazy inits.
					attributes = null;
				}
				// Without a full access provider the mode stays false, so full access can never be
				// switched on without one.
				if( fullAccessProvider != null )
				{
					modeFullAccess = value;
				}
			}
		}

		/// <summary>
		///  If set to true, the view mode shall not be respected, 
		///  returning all attributes and ignoring the data dictionary 
		///  attribute property object type view purpose limitations.
		/// Default: true
		/// </summary>
		public virtual bool ShowAllTags
		{
			get
			{
				return showAllTags;
			}
			set
			{
				// Both lists depend on the view filter, so both are dropped and rebuilt lazily on
				// next access.
				if( value != showAllTags )
				{
					// throw away handed out attributes and reset
					// switch, so that on next access the appr attribute
					// set is acquired, and all other ones remain lazy inits.
					showAllTags = value;
					attributes = null;
					cheapAttributes = null;
				}
			}
		}

		protected internal virtual IDataAccess FullAccessProvider
		{
			set
			{
				// A new provider makes all previously built attribute lists stale. Removing the
				// provider also forces limited mode.
				fullAccessProvider = value;
				attributes = null;
				cheapAttributes = null;
				if( fullAccessProvider == null )
				{
					modeFullAccess = false;
				}
			}
		}

		/// <summary>
		///  For later call-backs from the data dictionary, 
		///  the view mode is switched to full acess.
		/// </summary>
		protected internal virtual void SetupFullAccess()
		{
			if( fullAccessObject == null && fullAccessProvider != null )
			{
				try
				{
					// forces back-call for full access
					( ( PMSDICOMReadImportController )fullAccessProvider ).FullAccessObject( ( PMSDICOMHierarchicalDataObjectDecorator )this );
				}
				catch( NotPresentException x )
				{
					// A missing object during full access setup is reported as a failure rather
					// than as not present.
					throw new FailException( "setupFullAccess", x, 5 );
				}
			}
		}

		protected internal virtual void ForgetFullAccess()
		{
			// Only the full list is dropped. The cheap list was built from the delegator and stays
			// valid.
			fullAccessObject = null;
			attributes = null;
		}

		/// <summary>
		/// The first call adopts the normalized object and its type, and that type then overrides
		/// the one derived before. Later calls keep that first object. For a Patient, they only
		/// check that the new object describes the same patient.
		/// </summary>
		public virtual void SetFullAccessVector( IList fullAccessNormObjects, int index )
		{
			if( fullAccessObject == null )
			{
				fullAccessObject = ( IDataObject )fullAccessNormObjects[ index ];
				// A type mismatch is only logged, and only when that log event is on. The full
				// object's type always wins.
				string fullType = fullAccessObject.Type;

				if( LogEvent.typeMismatch.isOn )
				{
					bool sameType = string.Compare( Type, fullType, true ) == 0;
					string msg = null;
					if( !sameType )
					{
						msg =
							"Full-access normalized object '" +
							fullType +
							"' at index " + index + ( " instead of assumed '" + Type + "'" );
						Log.LogInfo( LogEvent.typeMismatch, msg );
					}
				}
				objectType = fullType;
			}
			else
			{
				if( IsKindOfType( "Patient" ) )
					EnsureSamePatient( ( IDataObject )fullAccessNormObjects[ index ] );
			}
		}

		protected internal virtual bool FullAccessAlreadyAvailable
		{
			get
			{
				return fullAccessObject != null;
			}
		}

		/*  INTERFACE ACPImportContext */
		public virtual bool ACPImportContext
		{
			get
			{
				return importContext;
			}
			set
			{
				importContext = value;
			}
		}

		/*  INTERFACE ISplitMixedSeries */
		public virtual bool MustSplitMixedSeries
		{
			get
			{
				// Splitting is required only for a mixed series, and only in an import context or
				// when splitting was requested.
				return IsMixedSeries && ( ACPImportContext || SplitMixedSeries );
			}
		}

		public virtual bool SplitMixedSeries
		{
			get
			{
				return splitSeriesForMixed;
			}
			set
			{
				splitSeriesForMixed = value;
			}
		}

		public bool IsMixedSeries
		{
			get
			{
				return isMixedSeries;
			}
			set
			{
				isMixedSeries = value;
			}
		}

		/// <summary>
		/// Splits this series into mixed type subseries.
		/// </summary>
		public virtual IList LoadMixedSeries()
		{
			// no implementation here
			return null;
		}

		/*  INTERFACE IStringConvert */
		public override string ToString()
		{
			StringBuilder name = new StringBuilder( "PMSDICOMDataObjectDecorator, mode " +
													  ( modeFullAccess ? "Full Access" : "Limited View" ) );
			name.Append( SystemConstants.eol );
			name.Append( "   delegator: " );
			name.Append( delegator.ToString() );
			name.Append( SystemConstants.eol );
			name.Append( "   full access: " );
			// Only the absent case adds a line break after itself.
			if( fullAccessObject != null )
				name.Append( fullAccessObject.ToString() );
			else
			{
				name.Append( "<not available>" );
				name.Append( SystemConstants.eol );
			}

			return name.ToString();
		}

		/// <summary>
		/// Returns the data object where data should be taken from, that is,
		/// depending on the view mode: either the limited view attribute set 
		/// or the full access object.
		/// Another side-effect of the internal call of setupFullAccessthis is that the 
		/// first call to the IDataDictionary will cause attribute verify/complement service 
		/// operations !!
		/// </summary>
		IDataObject NativeObject
		{
			get
			{
				IDataObject result = delegator;
				// Only hierarchical decorators ever set up full access. Any other subclass always
				// reads from the delegator.
				if( modeFullAccess && this is PMSDICOMHierarchicalDataObjectDecorator )
				{
					// in design time decision, full access will only deal with 
					// a hierarchical object, as every subobject vis acpi are  
					// constructors at the level of the hierarchical object.
					SetupFullAccess();
					// If setup produced no full object, data still comes from the delegator.
					if( fullAccessObject != null )
						result = fullAccessObject;
				}
				return result;
			}
		}

		bool HasAttribute( uint tag, bool cheap )
		{
			// When view filtering is active, a tag must be defined both in the dictionary and for
			// this object type. If there is no dictionary, every tag is rejected.
			if( !showAllTags )
			{
				// Only generate attributes this object type view is interested in
				// DMS additional: this now must be done inverted by calling
				// the right object, the dictionary...
				if( dataDictionary == null )
					return false;
				if( !dataDictionary.HasAttributeDefinition( tag ) )
					return false;

				IDataObjectTypeDefinition dataType = null;
				try
				{
					// WORKAROUND: Foreign image is see by PIIM as just image
					string type = Type;
					// A null or FOREIGN type is checked against the IMAGE definition.
					if( type == null || 0 == string.Compare( type, "FOREIGN", true ) )
						type = "IMAGE";
					if( dataDictionary.HasObjectTypeDefinition( type ) )
						dataType = dataDictionary.GetObjectTypeDefinition( type );
					else
						return false;
				}
				catch( NotPresentException )
				{
					return false;
				}

				if( !dataType.HasAttributeDefinition( tag ) )
					return false;
			}

			if( synAttrMightBePresent )
				RemoveSynAttrFromDelegator();

			// Before any list is built, the delegator answers first. A cheap query stops there, so
			// it never reaches the native object.
			if( attributes == null )
			{
				if( delegator.HasAttribute( tag ) )
					return true;
				if( cheap )
					return false;
			}

			// fine: only in fallback way, the delegator is asked
			if( modeFullAccess && fullAccessObject == null )
			{
				Statistics.CountFullAccess( Type, tag );

				if( noFullAccessByAttributeAccess )
				{
					return false;
				}
			}

			// fall-back: indirection to native object
			return NativeObject.HasAttribute( tag );
		}

		IList ExaminationAttributes
		{
			get
			{
				// KLUDGE (undocumented) ***************************************
				// PatientId Attribute needs to be created from study
				PMSDICOMHierarchicalDataObjectDecorator ourself = ( PMSDICOMHierarchicalDataObjectDecorator )this;
				PMSDICOMHierarchicalDataObjectDecorator parent = (PMSDICOMHierarchicalDataObjectDecorator)(ourself.Parent);
				IOrderedCollection attributes = null;
				uint attrNo=0x2001116C; //for Patient Id.
				if( attrNo != 0 )
				{
					uint tag = attrNo;
					string iId = DAIUtil.GetStringValue( parent, 0x0020000D );
					// The attribute is created even when the parent holds the tag with a null
					// string value.
					if( iId != null || parent.HasAttribute( 0x0020000D ) )
					{
						DataItemsFactoryUtil.SetIString( ( IDataObjectWriteAccess )delegator, tag, iId );
						IDataAttribute idAttr = delegator.GetAttribute( tag );
						if( attributes == null )
							attributes = Factory.CreateIOrderedCollection();
						attributes.Add( idAttr );
					}
				}
				return attributes;
			}
		}

		private IList GetAttributes( IDataDictionary theDictionary, IDataObject theDelegator, bool cheap )
		{
		    IList atts = theDelegator.Attributes;
			// Filtering and wrapping apply to cheap requests and to limited mode. In full access
			// mode the native list is returned unwrapped.
			if( cheap || !modeFullAccess )
			{
				// Only generate attributes this object type view is interested in
				int sz = 0;
				if( atts != null )
					sz = atts.Count;
				// Only an Examination with no attributes of its own gets the synthesized attribute
				// list.
				if( sz == 0 && "Examination".Equals(Type) )
				{
					atts = ExaminationAttributes;
					if( atts != null )
						sz = atts.Count;
				}
				
				OrderedCollection collection = new OrderedCollection( sz );
			    for( int i = 0; i < sz ; ++i )
			    {
				    IDataAttribute aDAttr = ( IDataAttribute )atts[ i ];
                    uint tagForAttribute = aDAttr.Tag;

				    // Each kept attribute is wrapped, so callers get read-only views that reject
				    // Init and InitFrom.
				    if( HasAttribute( tagForAttribute, cheap ) )
				    {
					    IDataAttribute aDAttr2 = new PMSDICOMDataAttributeDecorator( theDictionary, aDAttr );
					    collection.Add( aDAttr2 );
				    }
			    }
			    return collection;
			}
			return atts;
		}

		static uint[] GetAttributeTags( IList theAttributes )
		{
			// Returns null, not an empty array, when there is no list.
			uint[] tags = null;
			if( theAttributes != null )
			{
				tags = new uint[ theAttributes.Count ];
				for( int i = 0; i < theAttributes.Count; i++ )
				{
					tags[ i ] = ( ( IDataAttribute )theAttributes[ i ] ).Tag;
				}
			}
			return tags;
		}

		/// <summary>
		/// The identifying keys and tags come from the first full access object and are computed
		/// once. Every later object is compared against them.
		/// </summary>
		void EnsureSamePatient( IDataObject otherFullAccess )
		{
			if( identifyingKeys == null )
			{
				// use know via object type and its view itself
				identifyingKeys = PIIMUtils.GetKeyAttributes( fullAccessObject,
															  "Patient",
															  dataDictionary,
															  out identifyingTags );
			}
			bool equal = PIIMUtils.HasEqualAttributeValues( otherFullAccess,
															  identifyingKeys,
															  identifyingTags );
				
			// The SafetyCheckMediaRead setting defaults to true. Turning it off makes a patient
			// mismatch pass silently.
			if( !equal &&
				Wall.RootGetBoolean( "SafetyCheckMediaRead", true ) )
			{
				StringBuilder message = new StringBuilder( "Safety problem: " );
				message.Append( "during read, two objects with same patientID " );
				message.Append( "have different identifying PIIM keys" );
				message.Append( SystemConstants.eol );
				if( LogEvent.decorater.isOn )
				{
					message.Append( "    **FIRST**" );
					message.Append( SystemConstants.eol );
					message.Append( fullAccessObject.ToString() );
					message.Append( "    **SECOND**" );
					message.Append( SystemConstants.eol );
					message.Append( otherFullAccess.ToString() );
					message.Append( SystemConstants.eol );
				}
				string msg = message.ToString();
						
				// The error is logged here as non-recoverable and then marked as already logged,
				// so callers should not log it again.
				FailException fe = new FailException( msg );
				fe.ErrorCode = 2;
				fe.SubErrorCode = 1;
				Log.LogNonRecoverableError( LogEvent.decorater, msg );
				fe.AlreadyLogged = true;
				throw fe;
			}
		}

		void FillAttributeHashed()
		{
			attributesHashed = new UIntKeyDictionary<IDataAttribute>( attributes.Count );
			FillAttributesHash( attributes, attributesHashed );
		}

		void FillCheapAttributeHashed()
		{
			cheapAttributesHashed = new UIntKeyDictionary<IDataAttribute>( cheapAttributes.Count );
			FillAttributesHash( cheapAttributes, cheapAttributesHashed );
		}

		void FillAttributesHash( IList attributes, UIntKeyDictionary<IDataAttribute> hash )
		{
			int imax = attributes.Count;
			for( int i = 0; i < imax; i++ )
			{
				IDataAttribute attributeObject = ( IDataAttribute )attributes[ i ];
				hash.Add( attributeObject.Tag, attributeObject );
			}
		}

		/// <summary>
		/// Only if the transfer syntax comes from file media, and only
		/// for an attribute set gathering (unless desperate).
		/// Rationale: data object updates, even with view config in mind, 
		/// robustly require the TS attribs.
		/// </summary>
		void RemoveSynAttrFromDelegator()
		{
			// Syntax attributes are removed only while in limited mode and before full access
			// exists. In full access mode the delegator keeps them.
			if( !modeFullAccess && fullAccessObject == null )
			{
				// The flag is cleared only when removal happened. For other delegator types the
				// check repeats on every attribute gathering.
				if( delegator is IDICOMDataObject )
				{
					// removal of the two syntax's on attribute column get flag #
					( ( IDICOMDataObject )delegator ).RemoveDICOMSyntaxAttributes();
					// no need to ask again:
					synAttrMightBePresent = false;
				}
			}
		}
	}
}
