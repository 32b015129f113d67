/*
 * Wraps a native hierarchical DICOM object (the delegator) in a decorator that builds a functional
 * tree on demand. Where the native hierarchy lacks a level, it inserts virtual Patient,
 * Examination and Series nodes. Parent and GetChildren each do their construction lazily: the work
 * runs once, guarded by parentInitialized and childrenInitialized, until RemoveChild or
 * DropChildReference resets the children flag. Every node they create comes from DecorateParent,
 * which copies the context flags, the full-access settings and the native connection onto it. When
 * SplitMixedSeries or ACPImportContext is on, composites with non-modality SOP classes are moved
 * into extra series made by AdditionalSeries and CreateMixedSeries. SetFullAccessVector works the
 * other way: it builds image and voxel children from level vectors and then forwards the vector to
 * the functional parent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.InformationModels.Dicom;
using Zentevik.EvvaVex.Public.Types;
using Zentevik.EvvaVex.Public.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Media;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Services.ServiceToolkit.Logging;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim {
	 /// <summary>
	 /// Serializable decorator that adds parent and child navigation and child modification to the
	 /// DICOM data object decorator. It keeps its own decorated parent and children apart from the
	 /// wrapped object's native ones.
	 /// </summary>
	 [Serializable()]
   public class PMSDICOMHierarchicalDataObjectDecorator : PMSDICOMDataObjectDecorator, IHierarchicalDataObjectModify, IDropChild {
    /// <summary>
    /// When true, GetChildren on an MFImage whose children are not loaded throws a FailException
    /// instead of loading.
    /// </summary>
    static private bool getChildrenToFrameFatal = false;
    /// <summary>
    /// When true (and the fatal switch is false), GetChildren on an unloaded MFImage first calls
    /// Load on this object.
    /// </summary>
    static private bool getChildrenToFrameImpliesLoad = false;
    /// <summary>
    /// When true, and the frameAccess log event is on, each GetChildren call on an MFImage logs the
    /// current stack trace.
    /// </summary>
    static private bool getChildrenToFrameShowStackTrace = false;    
    /// <summary>
    /// Together with ACPImportContext, enables touching the directory info of every composite while
    /// a Series loads its children.
    /// </summary>
    static private bool getChildrenToImageTouchDirInfoAtImport = true;
    /// <summary>
    /// Enables touching directory info while loading Series children in any context, not just at
    /// import.
    /// </summary>
    static private bool getChildrenToImageTouchDirInfoAlways = false;

    /// <summary>
    /// Configuration wall shared by all instances; it is read once by the static constructor.
    /// </summary>
    static Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping.Wall myWall = Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping.Wall.RootGetWall( "PMSDICOM");

    /// <summary>
    /// Reads the five switches from the wall. The defaults match the field initializers, so a
    /// missing setting leaves behavior unchanged.
    /// </summary>
    static PMSDICOMHierarchicalDataObjectDecorator() {
   
      getChildrenToFrameFatal = Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping.Wall.GetBoolean( myWall, "getChildrenToFrameFatal", false);
      getChildrenToFrameImpliesLoad = Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping.Wall.GetBoolean( myWall, "getChildrenToFrameImpliesLoad", false);
      getChildrenToFrameShowStackTrace = Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping.Wall.GetBoolean( myWall, "getChildrenToFrameShowStackTrace", false);
      getChildrenToImageTouchDirInfoAtImport = Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping.Wall.GetBoolean( myWall, "getChildrenToImageTouchDirInfoAtImport", true);
      getChildrenToImageTouchDirInfoAlways = Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping.Wall.GetBoolean( myWall, "getChildrenToImageTouchDirInfoAlways", false);
    }

    /// <summary>
    /// Typed reference to the wrapped native object; every read of the native parent or children
    /// goes through it.
    /// </summary>
    protected internal IHierarchicalDataObject delegator;

    /// <summary>
    /// Current parent, either decorated or native; only the Parent setter should change it, so that
    /// functionalParent stays in step.
    /// </summary>
    protected internal IHierarchicalDataObject parent;
    /// <summary>
    /// The parent when it is a decorator of this class, else null; it is used for linking down and
    /// for forwarding full-access vectors upward.
    /// </summary>
    protected internal PMSDICOMHierarchicalDataObjectDecorator functionalParent;
    /// <summary>
    /// Cached first functional child; the LinkDown getter fills it lazily, or a parent assigns it
    /// directly.
    /// </summary>
    protected internal PMSDICOMHierarchicalDataObjectDecorator linkDown;
    /// <summary>
    /// Becomes true at the start of the first Parent get, or on any set, so parent construction
    /// runs at most once.
    /// </summary>
    private bool parentInitialized;

    /// <summary>
    /// ROIDs of the children accepted by AddChild, with each value equal to its key; it rejects
    /// duplicates by ordinal comparison and is cleared when the list becomes empty.
    /// </summary>
    internal Dictionary<string,string> childrenROIDsHash = new Dictionary<string,string>(10, StringComparer.Ordinal);
    /// <summary>
    /// Decorated children; null until first filled. In the Examination case this is the same list
    /// object as a series' children.
    /// </summary>
    internal IList children;
    /// <summary>
    /// True once children were loaded or set explicitly; while true, GetChildren no longer reads
    /// the delegator's children.
    /// </summary>
    internal bool childrenInitialized = false;

    /// <summary>
    /// Native connection, cast to IDataObjectFactory wherever a virtual object is created. It must
    /// be set through SetNativeConnection before any such path runs.
    /// </summary>
    private IDataRepositoryConnection nativeReposConnection;

    /// <summary>
    /// The base receives the same object for attribute access; delegator keeps the hierarchical
    /// view of it.
    /// </summary>
    public PMSDICOMHierarchicalDataObjectDecorator(IDataDictionary dictionary, IHierarchicalDataObject referencedHierarchicalDataObject)
      : base(dictionary, referencedHierarchicalDataObject) {
      delegator = referencedHierarchicalDataObject;
    }

                            /////////////////////////////////////////////////////////
                            // IHierarchicalDataObject specific implementations... //
                            /////////////////////////////////////////////////////////
    public virtual IHierarchicalDataObject Parent {
      // Builds the functional parent chain on first access. A native STUDY parent becomes a
      // virtual EXAMINATION, with a virtual Patient wrapping the study above it. A parentless
      // persistent study gets a virtual Patient. In split or import mode, a non-modality composite
      // is re-parented into a series of its own type.
      get {
        if (!parentInitialized) {
          // Set before any work, so a nested Parent call made while building returns the current
          // value instead of starting construction again.
          parentInitialized = true;
          Statistics.CountGetParent();

          IHierarchicalDataObject delegatorParent=null;
          string delegatorParentType = null;
          // If the repository no longer holds the object, the warning is logged and
          // delegatorParent stays null, so only the parentless-study and split branches below can
          // still assign a parent.
          try {
            delegatorParent = delegator.Parent;
            if (delegatorParent != null) {
              delegatorParentType = delegatorParent.Type;
            }
						} catch (NotPresentException e) {
            Log.LogWarning( LogEvent.decorater, "DataObject is no longer in DataRepository", e);
          }
          // A native parent of type ROOT is not decorated, so top-level objects keep a null parent
          // here.
          if (delegatorParent != null && !delegatorParentType.Equals("ROOT")) {

            IHierarchicalDataObject targetForDecoratorParent;
            // The decorator class is chosen from the real study by DecorateParent, but the wrapped
            // object is a fresh EXAMINATION from the factory, which slots the extra level between
            // study and this node.
            if (delegatorParent.IsKindOfType("STUDY") && (nativeReposConnection != null) ) {
              // create a virtual EXAMINATION, so tree can be build translating STUDY to EXAMINATION
              IHierarchicalDataObject virtualExamination = (IHierarchicalDataObject) ((IDataObjectFactory) nativeReposConnection).CreateDataObject( null);
              ((IPkgDataObject) virtualExamination).Type = "EXAMINATION";
              targetForDecoratorParent = virtualExamination;
            } else {
              targetForDecoratorParent = delegatorParent;
            }

            // DecorateParent always returns a decorator, so the setter fills functionalParent, and
            // the new parent links down to this node.
            Parent = DecorateParent( delegatorParent, targetForDecoratorParent);
            if (functionalParent != null) {
              functionalParent.LinkDown = this;
            }
            // A second decorator, wrapping the real study, is placed above the virtual examination
            // with a link down to it. It is not given the examination as a child.
            if (delegatorParent.IsKindOfType("STUDY") && (nativeReposConnection != null) ) {
              // add virtual PATIENT, where (DICOM composite) PATIENT might not be persistent anyway

              PMSDICOMHierarchicalDataObjectDecorator virtualPatient = DecorateParent( delegatorParent, delegatorParent);
              functionalParent.Parent = virtualPatient;
              virtualPatient.LinkDown = functionalParent;
              // virtualPatient to provide a functional model, but do not try to link from virtualPatient yet
            }
					}
          // This runs only when no parent was found above and this is itself a persistent study.
          // The virtual Patient wraps this study's own delegator, retyped as "Patient", and holds
          // this node as its child and link-down.
          if (parent == null && IsKindOfType("STUDY") && (delegator is IPersistentDataObject)) {

            PMSDICOMHierarchicalDataObjectDecorator virtualDecorator=null;
            virtualDecorator = new PMSDICOMPersistentDataObjectDecorator( dataDictionary, (IPersistentDataObject) delegator);
            virtualDecorator.Type = "Patient";
            virtualDecorator.FullAccessProvider = this.fullAccessProvider;
            virtualDecorator.ModeFullAccess = this.ModeFullAccess;
            virtualDecorator.SetNativeConnection( nativeReposConnection, ShowAllTags);
            virtualDecorator.AddChild( this);
            virtualDecorator.LinkDown = this;
            Parent = virtualDecorator;
          }

        // This runs inside the one-time block, so re-parenting a composite happens only on the
        // first Parent access.
        if (ACPImportContext || SplitMixedSeries) {
          if ( delegator.HasAttribute( 524310)) { // Access SOPClassUID
            string sopClassUID = DAIUtil.GetStringValue( delegator, 524310);
            // Only non-modality SOP classes are re-parented; modality composites keep the series
            // found above.
            if ( DICOMSOPConstants.IsNonModalitySopClass( sopClassUID )) {
              string newObjectType = PIIMUtils.GetSeriesObjectType( Dictionary, sopClassUID);
              // The comparison ignores case and culture. If the current parent already has the
              // series type mapped from this SOP class, nothing changes.
              if (String.Compare( newObjectType, parent.Type, true, System.Globalization.CultureInfo.InvariantCulture ) != 0) {
                // The grandparent is treated as the study, and its children are the candidate
                // series to reuse.
                IHierarchicalDataObject delegatorStudy = parent.Parent;
                IList delegatorStudyChildren = delegatorStudy.Children;
                bool found = false;
                // A match needs both the target type and the same SeriesInstanceUID. For example,
                // with the parent UID X and a class mapping to type T, an existing study child of
                // type T with UID X is reused instead of a new series being made.
                string thisSeriesInstanceUID = DAIUtil.GetStringValue( parent, (uint) 2097166); // SeriesInstanceUID;
                int existingSeriesIndex=0;
                for (; existingSeriesIndex < delegatorStudyChildren.Count; existingSeriesIndex++) {
                  string existingSeriesType = ((IHierarchicalDataObject)delegatorStudyChildren[existingSeriesIndex]).Type;
                  string existingSeriesInstanceUID = DAIUtil.GetStringValue( (IDataObject) delegatorStudyChildren[existingSeriesIndex], (uint) 2097166);
                  if ( String.Compare( existingSeriesType, newObjectType, true, System.Globalization.CultureInfo.InvariantCulture ) == 0 &&
                       String.Compare( thisSeriesInstanceUID, existingSeriesInstanceUID, true, System.Globalization.CultureInfo.InvariantCulture) == 0) {
                    found = true;
                    break;
                  }
                }
                // With no match, AdditionalSeries gets the single SOP class and returns one new
                // series. ACPImportContext decides whether that series hangs under a fresh
                // intermediate examination. This cast requires the grandparent to be a decorator.
                if (!found) {
                  IList sopClasses = new ArrayList();
                  sopClasses.Add( sopClassUID);
                  IList newSeriesObjects = AdditionalSeries( sopClasses, (PMSDICOMHierarchicalDataObjectDecorator)delegatorStudy, delegator.Parent, ACPImportContext);
                  Parent = (IHierarchicalDataObject) newSeriesObjects[0];
                }
                else {
                  Parent = (IHierarchicalDataObject)delegatorStudyChildren[existingSeriesIndex];
                }
                // The node registers with its new functional parent; the list of the previous
                // parent is not touched here.
                if (functionalParent != null) {
                  functionalParent.AddChild( this);
                }
              }
            }
          }
        }
        }

        return parent;
      }
      // Any explicit assignment also marks the parent as initialized, so a later get will not
      // rebuild it and overwrite the value.
      set {
        if ( value == null)
          this.parent = null;
        else
          parent = value;
        if ( parent is PMSDICOMHierarchicalDataObjectDecorator)
          functionalParent = (PMSDICOMHierarchicalDataObjectDecorator) parent;
        else
          functionalParent = null;
        parentInitialized = true;
      }
    }

    // IHasAccess specific implementations...
    public virtual int NumberOfChildren {
      // Forces the lazy child load. It returns 0 when there are no children or the object left the
      // repository, and turns a missing connection into a FailException.
      get {
        try {
          if (!childrenInitialized) {
            GetChildren();
          }
          if (children == null) {
            return 0;
          }
          return children.Count;
        } catch (NotPresentException e) {
          Log.LogWarning( LogEvent.decorater, "DataObject is no longer in DataRepository: " + e.Message, e);
        } catch (NoConnectionException e) {
          throw new FailException( " connection is null.", e);
        }
        return 0;
      }
    }

    // IDataObject specific implementations...
    public virtual int GetNumberOfChildrenOfType( string dataObjectType) {
      // Returns 0 both when the type filter finds nothing and when the repository no longer holds
      // the object.
      try {
        IList resultChildren = GetChildrenOfType( dataObjectType);
        if (resultChildren != null) {
          return resultChildren.Count;
        }
        return 0;
      } catch (NotPresentException e) {
        Log.LogWarning( LogEvent.decorater, "DataObject is no longer in DataRepository: " + e.Message, e);
      }
        return 0;
    }

    public virtual IList Children {
      get {
        return GetChildren();
      }
    }

    /// <summary>
    /// Returns null rather than an empty list when the children are null. Otherwise it returns a
    /// new list whose members pass IsKindOfType, so subtypes of dataObjectType count too.
    /// </summary>
    public virtual IList GetChildrenOfType( string dataObjectType) {
      if (!childrenInitialized) {
        GetChildren();
      }
      if (children == null) {
        return null;
			}
      IList filteredChildren = new ArrayList();

      // Filter amount of DataObjects, based on DataObject.Type
      int nr = children.Count;
      for (int i = 0; i < nr; i++) {
        IDataObject childHirarchicalDataObject = (IDataObject) children[i];
        if (childHirarchicalDataObject.IsKindOfType( dataObjectType)) {
          filteredChildren.Add( childHirarchicalDataObject);
        }
      }
      return filteredChildren;
    }

    // Interface IHierarchicalDataObjectModify:
    //   AddChild(): where first the needed hierarchy has to be construced, and then the given child has to be added

    public virtual void DropChildReference( IDataObject child) {
      // Removes the child from the list and its ROID from the duplicate set. Removing the last
      // child resets childrenInitialized, so the next GetChildren reloads from the delegator.
      if ((children != null) && (child != null)) {
        children.Remove( child);
        if ( child is IPersistentDataObject) {
          string childRoid = ((IPersistentDataObject)child).ROID;
          if (!string.IsNullOrEmpty( childRoid)) {
            if (childrenROIDsHash.ContainsKey( childRoid)) {
              childrenROIDsHash.Remove( childRoid);
            }
          }
        }
        if (children.Count == 0) {
          childrenInitialized = false;
          childrenROIDsHash.Clear();
        }
      }
    }

    // Interface IHierarchicalDataObject:
    public virtual IList GetChildren() {
      // this debug code shows where an MFImage.GetChildren() is called and leads to fault, because Children objects are always filled lazily by QueryModel 
      // exhibit is the reason that MSC takes much longer when Children are actually enumerated, just because they were not loaded before
      if (getChildrenToFrameShowStackTrace && this.IsKindOfType( "MFImage") && LogEvent.frameAccess.isOn) {
        // Diagnostic only: this logs where MFImage children are requested and whether they were
        // already present; it does not change state.
        Log.LogInfo( LogEvent.frameAccess, "MFImage.getChildren to Frame detected (the frames are " +
                                           ( childrenInitialized ? "already" : "not yet") + " loaded) In (testmode) context of "
                                           + ExceptionHelper.GetStackTraceFromCurrentThread());
      }

      // These test switches apply only before the first load. Fatal throws before anything is
      // read, and ImpliesLoad requires this object to be an IPersistentDataObject.
      if (!childrenInitialized) {
        if (getChildrenToFrameFatal || getChildrenToFrameImpliesLoad) {
          if (this.IsKindOfType( "MFImage")) {
            if (getChildrenToFrameFatal) {// Test : force fault
              string textWarn = "MFImage.getChildren to Frame set to Fatal (testmode)";
              Log.LogWarning( LogEvent.frameAccess, textWarn);
              throw new FailException( textWarn);

            } else if (getChildrenToFrameImpliesLoad) {
              if (LogEvent.frameAccess.isOn) {
                Log.LogInfo( LogEvent.frameAccess, "MFImage.getChildren to Frame triggers a Load");
              }
              ((IPersistentDataObject)this).Load();
            }
          }
        }
      }

      // This runs on every call, not just the first. For a Study in split or import mode it reads
      // the SOP classes and refreshes IsMixedSeries.
      string[] sopclasses = null;
      if (IsKindOfType( "Study")) {
        if (SplitMixedSeries || ACPImportContext) {
          sopclasses = ExtractSopClassesInStudy( this, null);
        }
      }

      // Per-call cache mapping each SOP class UID to whether composites of that class stay in this
      // Series.
      Dictionary<string,bool> composedSeriesChecked = null;
      if (IsKindOfType( "Series")) {
        composedSeriesChecked = new Dictionary<string,bool>( StringComparer.Ordinal);
      }

      // One-time load; the flag is set first so that re-entrant calls return the list built so
      // far.
      if (!childrenInitialized) {
        childrenInitialized = true;
        Statistics.CountGetChildrenRequest( Type);
        IList delegatorChildren = null;
        // The Examination branch requires that the parent has children and that its first child is
        // a decorator, and that functionalParent is set.
        if (IsKindOfType( "Examination")) {
          // When this concerns an Examination, the delegator has no children (Filtered by DICOMNetworkTranslator.translateEntry() )
          // But can just get the Series, and these can be shared (this is a violation, but it is more efficient )
          // The children of the Series should then be copied to the Examination
          // Series are not shared (witch is a violation)
          PMSDICOMHierarchicalDataObjectDecorator series = (PMSDICOMHierarchicalDataObjectDecorator) parent.Children[0];
          // This assigns the same list object, so children added later through either node appear
          // in both.
          children = series.Children;
          OrderedCollection immediateChildren = new OrderedCollection();
          immediateChildren.Add( this);
          // SetChildren adds through AddChild, which applies the ROID check, and marks the
          // parent's children as initialized, so the parent will not reload them from its
          // delegator.
          functionalParent.SetChildren( immediateChildren);
          // first the stuff above, then make the next assignment, otherwise we ar inviting problems by double recursion (potential infinite recursion)

        } else {
          //     Strange, Lazy evolution but with firstEvaluation kind of flag (do not call GetChildren first time inside GetChildren)
          //     This to avoid an infinite loop.
          //     Thats about the way we mean this, anyway since it is unclear why GetChildren is called in GetChildren.
          try {
            // If the object is gone, delegatorChildren stays null and the load ends with an empty
            // list and the warning below; a missing connection becomes a FailException.
            delegatorChildren = delegator.Children;
          } catch (NotPresentException e) {
            Log.LogWarning( LogEvent.decorater, "DataObject is no longer in DataRepository: " + e.Message, e);
          } catch (NoConnectionException e) {
            throw new FailException( " connection is null.", e);
          }

          // A fresh list replaces any earlier value; children are attached through
          // series.AddChild, which keeps only children with a non-empty, unseen ROID.
          children = new ArrayList();
          int numberOfDelegatorChildren = 0;
          if (delegatorChildren != null) {
            numberOfDelegatorChildren = delegatorChildren.Count; // to avoid ACCESS when null
          }
          if (numberOfDelegatorChildren > 0) {
            PMSDICOMHierarchicalDataObjectDecorator series=null;
            // Outside import, a Study gets one intermediate examination, created once, and all
            // composites go under it. In import context, the loop below instead creates a new
            // examination for each composite.
            if (IsKindOfType( "Study") && (nativeReposConnection != null) && !ACPImportContext) {
              // in case of 'level Composite' create a virtual Series in the correct order, and then the (children as) Composites
              PMSDICOMHierarchicalDataObjectDecorator dummyExamination = IntermediateExamination( this);
              series=dummyExamination;
            } else {
              series=this;
            }
            IDICOMMediaDataRepositoryConnection mediaReposConnection = null;
            // Directory info is touched only while a Series loads children, and only when the
            // always switch is on or the at-import switch meets ACPImportContext; the connection
            // must also be a media connection.
            bool doTouchDirInfoOfChild = ((getChildrenToImageTouchDirInfoAlways || (getChildrenToImageTouchDirInfoAtImport && ACPImportContext)) && this.IsKindOfType( "Series"));
            if (doTouchDirInfoOfChild) {
              mediaReposConnection = nativeReposConnection as IDICOMMediaDataRepositoryConnection;
              if (mediaReposConnection == null) {
                doTouchDirInfoOfChild = false;
              }
              if (doTouchDirInfoOfChild && LogEvent.touchDirInfo.isOn) {
                Log.LogInfo( LogEvent.touchDirInfo, "touch " + numberOfDelegatorChildren + " children");
              }
            }
            Statistics.CountGetChildrenResult( Type, numberOfDelegatorChildren);
            for (int i = 0; i < numberOfDelegatorChildren; i++) {
              IHierarchicalDataObject nextChild = (IHierarchicalDataObject) delegatorChildren[i];
              // Both arguments are the native child, so the decorator class follows whether the
              // child itself is persistent.
              PMSDICOMHierarchicalDataObjectDecorator temp = DecorateParent( nextChild, nextChild);

              if (doTouchDirInfoOfChild) {
                try {
                  // An IOException is logged and the loop goes on to the next composite; other
                  // exceptions propagate.
                  mediaReposConnection.TouchDirInfoOfFile( nextChild); // neutral interface for instanceUid of composite for PIM.dll
                } catch (System.IO.IOException e) {
                  Log.LogWarning( LogEvent.touchDirInfo, "Cannot access all Dicom composites in GetChildren(). ", e);
                }
              }

              if ( this.IsKindOfType( "Study") && (nativeReposConnection != null) && ACPImportContext) {
                // in case of 'level Composite' create a virtual Series in the correct order, and then the (children as) Composites
                PMSDICOMHierarchicalDataObjectDecorator dummyExamination = IntermediateExamination( this);
                series = dummyExamination;
                dummyExamination.IsMixedSeries = IsMixedSeries;
              }

              // For a Study, MustSplitMixedSeries hands the child to CreateMixedSeries, with the
              // child's decorator as the current series and series as the examination; otherwise
              // the child only inherits the mixed flag.
              if ( this.IsKindOfType( "Study")) {
                if ( MustSplitMixedSeries) {
                  CreateMixedSeries( nextChild, temp, series, sopclasses);
                } else {
                  temp.IsMixedSeries = IsMixedSeries;
                }
              }

              // When a Series is split, a composite joins if its non-modality class maps to this
              // Series type, or if its class is a modality class and this Series type is not a
              // non-modality series type. For example, a modality Series skips a non-modality
              // composite mapping to another type.
              if ( this.IsKindOfType( "Series") && MustSplitMixedSeries) {
                string uid = DAIUtil.GetStringValue(nextChild, 524310);
                bool parentIsSeries = false;
                if (uid != null) {
                  if (!composedSeriesChecked.TryGetValue( uid, out parentIsSeries)) {

                    // for Ultrasound objects
                    //    imageTypeNonModality == true and objectType.Equals("ULTRASOUNDGROUP")
                    string imageTypeParent = PIIMUtils.GetSeriesObjectType( Dictionary, uid);
                    bool imageTypeNonModality = DICOMSOPConstants.IsNonModalitySopClass( uid);
                    if ((imageTypeNonModality && (String.Compare( imageTypeParent, Type, true) == 0)) ||
                        (!imageTypeNonModality && !DICOMSOPConstants.IsNonModalitySeriesType( Type))) {
                      composedSeriesChecked.Add( uid, true);
                    } else {
                      composedSeriesChecked.Add( uid, false);
                    }
                  }
                }

                // A composite without a SOP class UID is never attached while a Series is being
                // split, because no cache entry exists for it.
                if (!string.IsNullOrEmpty( uid)) {
                  bool childInSeries = false;
                  if (composedSeriesChecked.TryGetValue( uid, out childInSeries)) {
                    if (childInSeries) {
                      temp.Parent = series;
                      series.AddChild(temp);
                    }
                  }
                }
              } else {
                // Without splitting, every composite is attached to series, which is either this
                // node or the intermediate examination.
                temp.Parent = series;
                series.AddChild(temp);
              }
            }
          } else {
            // When there are no native children, this only logs (if enabled) and leaves an empty,
            // initialized list.
            if (LogEvent.decorater.isOn) {
              Log.LogWarning( LogEvent.decorater, "No Child or further linkdown Object present at level: " + delegator.Type);
            }
          }
        }
      }
      // Returns the field itself rather than a copy, so changes by callers alter this node's
      // children.
      return children;
    }

    /// <summary>
    /// Only a Series flagged as mixed is split again. It re-reads the SOP classes from the native
    /// study, and Parent must be a decorator, since it is passed as the examination. Otherwise it
    /// returns null.
    /// </summary>
    public override IList LoadMixedSeries() {
      IList newSeriesObjects = null;
      if (IsKindOfType( "Series")) {
        if (IsMixedSeries) {
          string[] sopclasses = DICOMUtils.UpdateSopClassesInStudy( delegator.Parent);

          newSeriesObjects = CreateMixedSeries( delegator, this, (PMSDICOMHierarchicalDataObjectDecorator)Parent, sopclasses);
        }
      }
      return newSeriesObjects;
    }

    /// <summary>
    /// Splits a series by SOP class. For native children with modality class A and non-modality
    /// classes N1 and N2, when the current type matches neither N1 nor N2, it returns two new
    /// series for them. With only N1 and N2, the current series takes N2's type, and one new series
    /// is made for N1.
    /// </summary>
    private IList CreateMixedSeries( IHierarchicalDataObject currentDelegator, PMSDICOMHierarchicalDataObjectDecorator currentSeries, 
                                     PMSDICOMHierarchicalDataObjectDecorator exam, string[] sopclasses) {
      IList newSeriesObjects = null;
      bool mixedObject, onlyNonModalityObject;
      // Returns the distinct non-modality SOP class UIDs of the native children, in first-seen
      // order, with flags for whether any were found and whether no modality composite was found.
      IList accessChildren = RemoveModalitySopClass( currentDelegator.Children, out mixedObject, out onlyNonModalityObject);
#pragma warning disable 162
      for (int sopclassindex = 0; sopclassindex < accessChildren.Count; sopclassindex++) {
        string typeObject =PIIMUtils.GetSeriesObjectType(Dictionary, (string)accessChildren[sopclassindex]);
        // Classes that map to the current series type are dropped, since that series already holds
        // them.
        if (String.Compare(typeObject, currentSeries.Type, true, System.Globalization.CultureInfo.InvariantCulture) == 0) {
          accessChildren.RemoveAt( sopclassindex);
        }
      }
      // Without any non-modality composite nothing changes and null is returned; the same happens
      // if only non-modality classes remain but the list is empty.
      if (mixedObject) {
        currentSeries.IsMixedSeries = true;
        if (!onlyNonModalityObject) {
          newSeriesObjects = AdditionalSeries( accessChildren, exam, currentDelegator, ACPImportContext);
        } else if (accessChildren.Count == 1) {
          currentSeries.Type = PIIMUtils.GetSeriesObjectType(Dictionary, 				(string) accessChildren[0]);
        } else if (accessChildren.Count > 1) {
            int indexLast = accessChildren.Count;
            currentSeries.Type = PIIMUtils.GetSeriesObjectType(Dictionary, (string) accessChildren[indexLast-1]);
            accessChildren.RemoveAt( indexLast -1 );
            newSeriesObjects = AdditionalSeries( accessChildren, exam, currentDelegator, ACPImportContext);
          }
        }
#pragma warning restore 162
      return newSeriesObjects;
    }

    /// <summary>
    /// Reads the study's SOP classes through DICOMUtils and sets the mixed flag on the series when
    /// one is given, else on the study. With no SOP class data, the study flag is forced false and
    /// null is returned.
    /// </summary>
    private string[] ExtractSopClassesInStudy( PMSDICOMHierarchicalDataObjectDecorator studyObject, PMSDICOMHierarchicalDataObjectDecorator seriesObject) {
      string[] sopclasses = DICOMUtils.UpdateSopClassesInStudy( studyObject.Delegator);
      bool isMixedSeries = DICOMUtils.IsMixedSeries( sopclasses);

      if (sopclasses != null) {
        if (seriesObject == null) {
          studyObject.IsMixedSeries = isMixedSeries;
        } else {
          seriesObject.IsMixedSeries = isMixedSeries;
        }
      } else {
        studyObject.IsMixedSeries = false;
        if (LogEvent.decorater.isOn) {
          Log.LogWarning( LogEvent.decorater, " No SopClassUID information present in the DICOMDIR" + "\n" + "Ignoring SplitMixedSeries config attribute");
        }
      }
      return sopclasses;
    }
    /// <summary>
    /// Remove non-modality objects from the sopclass list, but remember their presence
    /// </summary>
    /// <param name="accessChildren"></param>
    /// <param name="isMixedSeries"></param>
    /// <param name="isOnlyNonModality"></param>
    /// <returns></returns>
    private IList RemoveModalitySopClass( IList accessChildren, out bool isMixedSeries, out bool isOnlyNonModality) {
      // Collects SOP class UIDs from the composites' attribute. For an empty list it returns an
      // empty list, with isMixedSeries false and isOnlyNonModality true.
      IList mixedObjectList = new ArrayList();
      isOnlyNonModality = true;
      isMixedSeries = false;
      for (int i = 0; i < accessChildren.Count; i++) {
        string uid = DAIUtil.GetStringValue((IHierarchicalDataObject)accessChildren[i], (uint)524310);
        if (DICOMSOPConstants.IsNonModalitySopClass(uid)) {
          if (!mixedObjectList.Contains(uid))
            mixedObjectList.Add(uid);
          isMixedSeries = true;
        } else {
          isOnlyNonModality = false;
        }
      }
      return mixedObjectList;
    }
    /// <summary>
    /// Extract the SOPClassUID from a Studylevel. the sopclasses have to be extracted from every series-composite
    /// </summary>
    /// <param name="accessObject"></param>
    /// <returns></returns>
    private string[] GetSopClassesInStudyFromDICOMDir( IDataObject dataObject) {
      // The object must be a PMSDICOMDataObjectDecorator. Full-access mode is turned off only for
      // this read and then restored to the saved value. It returns null when the attribute is
      // absent.
      bool saveModeFullAccess = ((PMSDICOMDataObjectDecorator)dataObject).ModeFullAccess;
      string[] returnSopClasses = null;
      ((PMSDICOMDataObjectDecorator)dataObject).ModeFullAccess = false;
      if (dataObject.HasAttribute( DICOMDIRFailSafeTagConstants.SOPCLASSESINSTUDY)) {
        returnSopClasses = DAIUtil.GetStringArrayValue( dataObject, DICOMDIRFailSafeTagConstants.SOPCLASSESINSTUDY);
      }
      ((PMSDICOMDataObjectDecorator)dataObject).ModeFullAccess = saveModeFullAccess;
      return returnSopClasses;
    }
    /// <summary>
    /// Extract the SOPClassUIDs from a Studylevel. the sopclasses have to be extracted from every series-composite
    /// </summary>
    /// <param name="accessObject"></param>
    /// <returns></returns>
    private string[] GetSOPClassesInStudy (PMSDICOMHierarchicalDataObjectDecorator dataObject)	{

      // Walks the native study two levels deep (series, then composites) and collects the distinct
      // non-null SOP class UIDs in first-seen order. It writes them back to the study delegator
      // under the same attribute that the reader above checks.
      IList mixedObjectList = new ArrayList();
      for(int firstLevel=0;firstLevel<dataObject.delegator.NumberOfChildren;firstLevel++)		{
        IHierarchicalDataObject firstLevelObject = (IHierarchicalDataObject)dataObject.delegator.Children[firstLevel];
        for(int secondLevel=0;secondLevel<firstLevelObject.NumberOfChildren;secondLevel++) {
          IHierarchicalDataObject secondLevelObject = (IHierarchicalDataObject)firstLevelObject.Children[secondLevel];
          string uid = DAIUtil.GetStringValue( secondLevelObject, (uint) 524310);
          if (uid != null) {
            if (!mixedObjectList.Contains( uid)) {
              mixedObjectList.Add( uid);
            }
          }
        }
      }

      string[] returnSopClasses = new String[mixedObjectList.Count];
      for (int i = 0; i < mixedObjectList.Count; i++)   {
        returnSopClasses[i] = (String)mixedObjectList[i];
      }
      DAIUtil.SetStringArrayValue( (IDataObject) dataObject.delegator, DICOMDIRFailSafeTagConstants.SOPCLASSESINSTUDY, returnSopClasses);

      return returnSopClasses;
    }

    #region Obsolete
    /// <summary>
    /// ShowAllTags is false for query-model connections and true for every other connection.
    /// </summary>
    protected internal virtual void SetNativeConnection(IDataRepositoryConnection connection) {
      bool showAllTags = true;
      if (connection is IDICOMQueryModels) {
        showAllTags = false;
      }
      SetNativeConnection( connection, showAllTags);
    }
    #endregion

    protected internal virtual void SetNativeConnection(IDataRepositoryConnection connection, bool showAllTags) {
      // Stores the connection used as the factory for every virtual object, so it must be set
      // before Parent, GetChildren or SetFullAccessVector create any.
      this.nativeReposConnection = connection;
      this.ShowAllTags = showAllTags;
    }

    /// <summary>
    /// A Study passes oneChild to an examination: a new intermediate one if its children are not
    /// loaded, else its first child, which must be a decorator. Other nodes adopt oneChild directly
    /// and mark their children as initialized, so native children are not loaded afterwards.
    /// </summary>
    public virtual void SetHierarchy(PMSDICOMHierarchicalDataObjectDecorator oneChild) {
      if (IsKindOfType("Study")) {
        PMSDICOMHierarchicalDataObjectDecorator dummySeries;
        if (!childrenInitialized) {
          dummySeries = IntermediateExamination( this);
        } else {
          dummySeries = (PMSDICOMHierarchicalDataObjectDecorator) this.children[0];
        }
        dummySeries.SetHierarchy( oneChild);
        return;
      }
      oneChild.Parent = this;
      if (!childrenInitialized) {
        children = new ArrayList();
        childrenInitialized = true;
      }
      AddChild(oneChild);
    }

    /// <summary>
    /// The child must be an IPersistentDataObject. A child with a null or empty ROID, or a ROID
    /// already present, is silently skipped. The initialized flag is set even when nothing is
    /// added, which blocks a later lazy load.
    /// </summary>
    public virtual void AddChild(IDataObject child) {
      if (children == null) {
        children = new ArrayList();
      }
      string childRoid = ((IPersistentDataObject)child).ROID;
      if (!string.IsNullOrEmpty( childRoid)) {
        if (!childrenROIDsHash.ContainsKey( childRoid)) {
					children.Add( child);
          childrenROIDsHash[childRoid] = childRoid;
				}
			}
      childrenInitialized = true; // prevent lazy init of children;
    }

    // convenience Add Children
    public virtual void AddChildren(IList theChildren) {
      if (children == null) {
        children = new ArrayList();
      }
      for (int i = 0; i < theChildren.Count; i++) {
        AddChild((IDataObject)theChildren[i]);
      }
    }

    /// <summary>
    /// Same rules as DropChildReference: an empty list resets initialization and clears the ROID
    /// set, so the next access reloads from the delegator.
    /// </summary>
    public virtual void RemoveChild(IDataObject child) {
      if ((children != null) && (child != null)) {
        children.Remove( child);
        if ( child is IPersistentDataObject) {
          string childRoid = ((IPersistentDataObject)child).ROID;
          if (!string.IsNullOrEmpty( childRoid)) {
            if (childrenROIDsHash.ContainsKey( childRoid)) {
              childrenROIDsHash.Remove( childRoid);
            }
          }
        }
        if (children.Count == 0) {
          childrenInitialized = false;
          childrenROIDsHash.Clear();
        }
      }
    }
    /// <summary>
    /// Caches the first child as the link down. Multi-frame images, enhanced spectroscopy and
    /// SpectroscopyFrame nodes skip this, so their frames are not loaded by GetChildren here; they
    /// keep whatever was set.
    /// </summary>
    protected internal virtual PMSDICOMHierarchicalDataObjectDecorator LinkDown {
      get {
        if (linkDown == null && !MultiFrameUtils.IsMultiFrameImage( this)  && !MultiFrameUtils.IsEnhancedSpectroscopy( this)&& !IsKindOfType("SpectroscopyFrame")) { 
          GetChildren();
          if (children != null && children.Count > 0) {
            linkDown = (PMSDICOMHierarchicalDataObjectDecorator) children[0];
          }
        }
        return linkDown;
      }
      set {
        linkDown = value;
      }
    }
    public virtual IHierarchicalDataObject Delegator {
      get {
        return delegator;
      }
    }
    /// <summary>
    /// For frame-bearing kinds the children are dropped while childrenInitialized stays true, so
    /// GetChildren returns null until SetFullAccessVector rebuilds them.
    /// </summary>
    protected internal override void ForgetFullAccess() {
      base.ForgetFullAccess();
      if (MultiFrameUtils.IsMultiFrameImage(this) || MultiFrameUtils.IsEnhancedSpectroscopy(this) || IsKindOfType("SpectroscopyFrame")) {
        children = null;
      }
    }

    /// <summary>
    /// normalizedObjects holds one list per level, and index is this node's position. At levels 1
    /// and 2, image-like nodes get one child per image entry; at level 2, voxels are spread across
    /// those images. For example, 2 images and 8 voxels give 4 voxels per frame: image 0 takes
    /// voxels 0 to 3, image 1 takes 4 to 7.
    /// </summary>
    public override void SetFullAccessVector( IList normalizedObjects, int index) {
      if (IsKindOfType("Frame") || IsKindOfType("Voxel") || IsKindOfType("VolumeDefinition")) {
        base.SetFullAccessVector(normalizedObjects, index);
        return;
      }
      string sopClassUid = null;
      if (IsKindOfType( "Foreign") && PIIMUtils.IsLeaf(this)) {
        sopClassUid = DAIUtil.GetStringValue(this, DICOMTagsConstants.SOPCLASSUID);
      }
      // The image list sits at position 1 when that entry is a list, otherwise at position 0.
      if (index == 1 || index == 2) {
        if (normalizedObjects[0] is ArrayList) {
          if (IsKindOfType("Image") || IsKindOfType("EnhancedSpectroscopy") || IsKindOfType("VolumeSet") || IsKindOfType( "RawData") 
            || (sopClassUid != null && String.Compare(sopClassUid, "1.2.840.10008.5.1.4.1.1.13.1.1") == 0)) {
            int useIndex = 0;
            if (normalizedObjects[1] is ArrayList) {
              useIndex = 1;
            }
            ArrayList accessImages = (ArrayList)normalizedObjects[useIndex];
            ArrayList accessVoxels = null;
            // some declarations hoisted outside for-statement
            int voxelPerFrame = 0;
            string voxelType = null;
            int voxelIndex = 0;
            // Voxels exist only at level 2 with a list at position 1; position 0 then holds the
            // voxels, divided evenly by the image count.
            if (index == 2 && (normalizedObjects[1] is ArrayList)) {
							accessVoxels = (ArrayList) normalizedObjects[0];
              voxelPerFrame = accessVoxels.Count / accessImages.Count;
              voxelType = ((IDataObject)accessVoxels[0]).Type;
            }
						string typeImage = ((IDataObject)accessImages[0]).Type;
            for (int imageIndex = 0; imageIndex< accessImages.Count; imageIndex++)	{
              // Each image child wraps a fresh factory object of the first image's type;
              // DecorateParent picks the class from whether this node is persistent.
              IHierarchicalDataObject delegatorChild = (IHierarchicalDataObject) ((IDataObjectFactory) nativeReposConnection).CreateDataObject( null);
              ((IPkgDataObject) delegatorChild).Type =  typeImage;
              PMSDICOMHierarchicalDataObjectDecorator childTarget = DecorateParent( this, delegatorChild);
              childTarget.Type = typeImage;
              childTarget.SetFullAccessVector( accessImages, imageIndex);
              if (children == null) {
                children = new ArrayList();
                childrenInitialized = true;
              }
              // The child is appended directly rather than through AddChild, so no duplicate check
              // applies, but its ROID is still recorded.
              children.Add( childTarget);
              childTarget.Parent = this;
              childTarget.ModeFullAccess = true;
              string childRoid = ((IPersistentDataObject)childTarget).ROID;
              if (!string.IsNullOrEmpty( childRoid)) {
                childrenROIDsHash[childRoid] = childRoid;
              }

              if (voxelType != null) {	// This was created above only for samples case.
                CreateVoxelDecoratorObject( childTarget, voxelIndex, voxelPerFrame, voxelType, (IList) accessVoxels);
                voxelIndex += voxelPerFrame;
              }
            }
          }
        }
      }
      base.SetFullAccessVector(normalizedObjects, index);
      #region from MSC in Series
      try {
        // Reading Parent forces the lazy parent construction, so functionalParent is set before
        // the vector is forwarded.
        IHierarchicalDataObject dummy = Parent; // inhibit compiler warn
      } catch (NotPresentException e) {
        Log.LogWarning( LogEvent.decorater, "DataObject is no longer in DataRepository: " + e.Message, e);
      }
      if (functionalParent != null) {
        // The parent receives the next level: a Series called with index 1 forwards index 2.
        functionalParent.SetFullAccessVector( normalizedObjects, index + 1);
      }
      #endregion
    }

    public override string ToString() {
      StringBuilder text = new StringBuilder(base.ToString());
      IHierarchicalDataObject parent = null;
      try {
        // Reading Parent here can trigger the whole lazy parent construction, and each parent's
        // ToString recurses up the chain.
        parent = Parent;
      } catch (NotPresentException e) {
        Log.LogWarning( LogEvent.decorater, "DataObject is no longer in DataRepository: " + e.Message, e);
      }
      text.Append(" Parent *-> ");
      if (parent == null)
      {
        text.Append("null");
        text.Append(SystemConstants.eol);
      } else {
        text.Append(parent.ToString());
      }
      return text.ToString();
    }

    ///////////////////////////////////////////
    // General Utility stuff afterwards...
    ///////////////////////////////////////////
    private void SetChildren( OrderedCollection newChildren) {
      // Null clears the list. Otherwise the new children are added to the existing list through
      // AddChild, and an empty collection still leaves an empty, initialized list.
      if (newChildren == null)  {
        children = null;
      } else { 
        AddChildren(newChildren);      
      }
      childrenInitialized = true;
    }
    /// <summary>
    /// Insert additional Level 'Examination' with access to child Series
    /// </summary>
    /// <param name="study">This is the original delegation parent that has to become a child of the new examination</param>
    /// <returns>The new Examination that became a child of the delegatorParent</returns>
    private PMSDICOMHierarchicalDataObjectDecorator IntermediateExamination( PMSDICOMHierarchicalDataObjectDecorator study) {
      // Makes an empty EXAMINATION delegator and decorates it, with the class chosen from the
      // study. It appends it straight to the study's children without a ROID check, and marks the
      // examination's children initialized so its empty delegator is never queried.
      PMSDICOMHierarchicalDataObjectDecorator virtualExamination;
      IHierarchicalDataObject virtualDelegator = (IHierarchicalDataObject) ((IDataObjectFactory) nativeReposConnection).CreateDataObject( null);
      ((IPkgDataObject) virtualDelegator).Type = "EXAMINATION";
      virtualExamination = DecorateParent( study, virtualDelegator);

      if (study.children == null) {
        study.children = new ArrayList();
        study.childrenInitialized = true;
      }
      study.children.Add( virtualExamination);
      virtualExamination.Parent = study;
      virtualExamination.SetChildren( new OrderedCollection());
      return virtualExamination;
    }

    // returns the newly created Study(Series)
    // takes the Study(Series) (with possible Study(ParentSeries))
    private IList AdditionalSeries( IList sopClasses, PMSDICOMHierarchicalDataObjectDecorator actualParent, IHierarchicalDataObject actualDelegator, bool createNewExamination) {
      // Returns null for no classes. One factory object, created once, chooses the decorator class
      // for all new series, while each series wraps actualDelegator. With createNewExamination,
      // every series gets its own examination under the grandparent; otherwise all are attached to
      // actualParent.
      if(sopClasses == null || sopClasses.Count == 0)
        return null;

      IList newSeriesObjects = new ArrayList();
      PMSDICOMHierarchicalDataObjectDecorator newComposedSeries;
      PMSDICOMHierarchicalDataObjectDecorator virtualExamination= null;
      IHierarchicalDataObject virtualDelegator = (IHierarchicalDataObject) ((IDataObjectFactory) nativeReposConnection).CreateDataObject( null);
      for (int sopcalssindex = 0; sopcalssindex < sopClasses.Count; sopcalssindex++) {
        string typePIM = PIIMUtils.GetSeriesObjectType(Dictionary, (string)sopClasses[sopcalssindex]);
        newComposedSeries = DecorateParent( virtualDelegator, actualDelegator );
        newComposedSeries.Type = typePIM;
        if (createNewExamination) {
          virtualExamination = IntermediateExamination( (PMSDICOMHierarchicalDataObjectDecorator) actualParent.Parent);
          newComposedSeries.Parent = virtualExamination;
          virtualExamination.AddChild( newComposedSeries);
        }
        else {
          if (actualParent.children == null) {
            actualParent.children = new ArrayList();
            actualParent.childrenInitialized = true;
          }
          newComposedSeries.Parent = actualParent;
          actualParent.AddChild( newComposedSeries);
        }
        newComposedSeries.IsMixedSeries = true;
        newSeriesObjects.Add( newComposedSeries);
      }
      return newSeriesObjects;
    }

    /// <summary>
    /// The first argument only decides whether a persistent decorator is made; the second is the
    /// object actually wrapped. Context, mixed-series and full-access settings and the connection
    /// are copied from this node.
    /// </summary>
    private PMSDICOMHierarchicalDataObjectDecorator DecorateParent(IHierarchicalDataObject delegatorParent, IHierarchicalDataObject useDelegatorParent) {
      PMSDICOMHierarchicalDataObjectDecorator decoratedParent = null;
      if (delegatorParent is IPersistentDataObject) {
        decoratedParent = new PMSDICOMPersistentDataObjectDecorator( dataDictionary, (IPersistentDataObject) useDelegatorParent);
      } else {
        decoratedParent = new PMSDICOMHierarchicalDataObjectDecorator( dataDictionary, useDelegatorParent);
      }
      decoratedParent.ACPImportContext = ACPImportContext;
      decoratedParent.IsMixedSeries = IsMixedSeries;
      decoratedParent.FullAccessProvider = this.fullAccessProvider;
      decoratedParent.SplitMixedSeries = SplitMixedSeries;
      decoratedParent.ModeFullAccess = this.ModeFullAccess;

      decoratedParent.SetNativeConnection( nativeReposConnection, ShowAllTags);
      return decoratedParent;
    }

    /// <summary>
    /// Creates nrVoxels children starting at voxelIndex, each wrapping a fresh object of objectType
    /// and bound to its absolute position in the vector. For example, voxelIndex 4 and nrVoxels 4
    /// cover positions 4 to 7.
    /// </summary>
    private void CreateVoxelDecoratorObject( IHierarchicalDataObject parentFrame, int voxelIndex, int nrVoxels, string objectType, IList normalizedObjects) {
      // voxelIndex : index in vector normalizedObjects == vectorIndex 0
      // nrVoxels   : Number of voxels in a single frame
      // objectType : type of object  == 'SpectroscopyVolume' 
      // normalizedObjects == vector containing dimensions == 'SpectroscopyVolumeDefinition', and 'SpectroscopyVector'
      IList returnData = new ArrayList( nrVoxels);

      for (int iVoxel = voxelIndex; iVoxel < voxelIndex + nrVoxels; iVoxel++) {
        IHierarchicalDataObject virtualDelegator = (IHierarchicalDataObject) ((IDataObjectFactory) nativeReposConnection).CreateDataObject( null);
        ((IPkgDataObject) virtualDelegator).Type =  objectType;
        PMSDICOMHierarchicalDataObjectDecorator childTarget = DecorateParent( parentFrame, virtualDelegator);

        childTarget.Type = objectType;
        // The absolute index is passed, so each voxel reads its own entry from the shared level
        // list.
        childTarget.SetFullAccessVector((ArrayList) normalizedObjects, iVoxel);
        returnData.Add( childTarget);
        childTarget.Parent = parentFrame;
        childTarget.ModeFullAccess = true;
      }
      ((IHierarchicalDataObjectModify) parentFrame).AddChildren( returnData);
    }

  }
}
