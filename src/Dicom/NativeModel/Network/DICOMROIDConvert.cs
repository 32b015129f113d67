/*
 * Converts between ROID strings and DICOM data objects; a ROID chains a label and a key for each
 * DICOM hierarchy level, such as "<PATIENT>P1<STUDY>1.2". GetROID builds a ROID from a query
 * result by starting from its parent's ROID and appending its own level's label and unique key.
 * DataROIDToDataObject goes the other way: GetHierarchyLevel picks the deepest level named in the
 * string, GetHierarchyKeysAndROIDS cuts out each level's key, and the keys become the unique key
 * attributes of a new object of that level. The level constants index the parallel arrays below,
 * so those arrays must keep the same order.
 */
namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network  
{
  using Zentevik.EvvaVex.Private.Base;
  using Zentevik.EvvaVex.Private.Base.Utilities;
  using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
  using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
  using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
  using Zentevik.EvvaVex.Private.Connectivity.Interfaces;
  using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
  using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;
  using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
  using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
  using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
  using Zentevik.EvvaVex.Public.Exceptions;
  using System;
  using System.Text;

  internal class DICOMROIDConvert
  {
    #region Private Members

    /// <summary>
    /// Unique key tag for each level, indexed by level, so GetROID reads and DataROIDToDataObject
    /// writes the key of level n under entry n.
    /// </summary>
    protected static internal readonly uint[] roidUniqueTags = new uint[]
                                                               {0x00100020u, // Patient ID
                                                               0x0020000Du,  // Study Instance UID
                                                               0x0020000Eu,  // Series Instance UID
                                                               0x00080018u}; // SOP Instance UID

    /// <summary>
    /// DICOM specific object types.
    /// </summary>
    protected internal static readonly string[] roidObjectTypes = new string[]
                                                                  {"PATIENT",
                                                                  "STUDY",
                                                                  "SERIES",
                                                                  "IMAGE"};

    /// <summary>
    /// Marker that GetROID puts after the patient label when no Patient ID is found, followed by
    /// the patient's name; DataROIDToDataObject refuses any key that contains it.
    /// </summary>
    protected internal static readonly string patientName = "<PN>";

    #endregion

    /// <summary>
    /// Labels that open each level's segment of a ROID; the text between one label and the next is
    /// that level's key.
    /// </summary>
    protected internal static readonly string[] roidIDs = new string[]
                                                          {"<PATIENT>",
                                                          "<STUDY>",
                                                          "<SERIES>",
                                                          "<IMAGE>"};

    #region Protected Members

    protected internal const int PatientLevel = 0;
    protected internal const int StudyLevel = 1;
    protected internal const int SeriesLevel = 2;
    protected internal const int ImageLevel = 3;

    /// <summary>
    /// Parses a ROID into a new data object typed for its deepest level, holding the unique key of
    /// each level down to it and the Query/Retrieve Level; throws on a null ROID, a ROID with no
    /// known label, or a patient key that is a name.
    /// </summary>
    protected internal static IDataObject DataROIDToDataObject(string dataROID, IDataDictionary dataDictionary)
    {
      IDataObject dataObject = null; 

      if (dataROID == null)
      {
        throw new NotPresentException("null ROID: ");
      }
      int hierarchyLevel = GetHierarchyLevel(dataROID,false);
      // The object comes from the DICOM broker and is then initialised with the level's type name,
      // e.g. "STUDY" for level 1, and the given dictionary.
      dataObject = (IDataObject)Broker.GetBroker("DICOM").CreateInstance(DORLELIOValueRepresentationStrings.dorlelioVRInterfaceStrings[(int)DORLELIOValueRepresentations.OB]);
      
      ((IPkgDataObject)dataObject).Init(roidObjectTypes[hierarchyLevel],dataDictionary);
      IDataObjectWriteAccess dataObjectWriteAccess = (IDataObjectWriteAccess)dataObject;
      string[][] hierarchyKeysAndROIDS = GetHierarchyKeysAndROIDS(dataROID,hierarchyLevel);
      // Each level from patient down to the ROID's level gets either its key or, when the ROID has
      // no key for it (e.g. a ROID starting at <STUDY>), the tag with no value.
      for(int index = 0 ; index <=hierarchyLevel ; index++)
      {
        if(hierarchyKeysAndROIDS[0][index] != null){

          // A patient key with the name marker means GetROID found no Patient ID, and a name
          // cannot serve as the unique patient key of the move.
          if (hierarchyKeysAndROIDS[0][index].Contains(patientName))
          {
            Log.LogNonRecoverableError(LogEvent.Internal, "The Unique Key attribute Patient_ID is empty for the current PatientRoot Move");
            throw new Public.Exceptions.FailException("The Unique Key attribute Patient_ID is empty for the current PatientRoot Move");
          }

          // The Patient ID tag belongs to group 0010, the SOP Instance UID tag to group 0008, and
          // the study and series UID tags to group 0020.
          dataObjectWriteAccess.SetString(roidUniqueTags[index] , (int)DORLELIOValueRepresentations.LO , (index == 0) ? (int)DICOMAttributeSubGroupIndex.Group0010Index : (index == ImageLevel) ? (int)DICOMAttributeSubGroupIndex.Group0008Index : (int)DICOMAttributeSubGroupIndex.Group0020Index , hierarchyKeysAndROIDS[0][index]);
        }
        else 
        {
          ((IDataObjectAttributeModify)dataObjectWriteAccess).SetAttributeNoValue(roidUniqueTags[index] , (int)DORLELIOValueRepresentations.LO , (index == 0) ? (int)DICOMAttributeSubGroupIndex.Group0010Index : (index == ImageLevel) ? (int)DICOMAttributeSubGroupIndex.Group0008Index : (int)DICOMAttributeSubGroupIndex.Group0020Index);
        }
      }
      // Query/Retrieve Level (0008,0052)
      dataObjectWriteAccess.SetString(0x00080052u, (int)DORLELIOValueRepresentations.LO, (int)DICOMAttributeSubGroupIndex.Group0008Index, roidObjectTypes[hierarchyLevel]);  //needed for filtering
      return dataObject;
    }
    /// <summary>
    /// Returns the deepest level whose label occurs anywhere in the ROID, searching from image up
    /// to patient; e.g. "&lt;PATIENT&gt;P1&lt;STUDY&gt;1.2" gives StudyLevel. If no label is found,
    /// it logs and throws a FailException.
    /// </summary>
    protected internal static int GetHierarchyLevel(string roid, bool isStudyRoot)
    {
      for (int loop = ImageLevel ; loop >= PatientLevel ; loop --)
      {
        if (roid.IndexOf(roidIDs[loop]) != -1)
        {
          bool validRoid = true;
          int i = isStudyRoot ? StudyLevel : PatientLevel;

          for ( ; i < loop ; i++)
          {
            if(roid.IndexOf(roidIDs[loop]) == -1)
            {
              validRoid = false;
            }
          }

          if (validRoid)
          {
            return loop;
          }
        }  
      }
      // The ROID is anonymized before it goes into the log and the exception, and the exception
      // carries ErrorCode 5.
      string message = "Invalid Roid: '" + PatientAnonymization.AnonymizePatientInfoForDeployment(roid) + "'";
      Log.LogUserRecoverableError(LogEvent.Internal, message);
      FailException Exception = new FailException(message);
      Exception.ErrorCode = 5;
      throw Exception;
    }

    /// <summary>
    /// Construct a DORLELIO ROID from the given DataObjectBase.
    /// </summary>
    /// <param name="cFindDataObject"></param>
    /// <param name="isStudyRoot"></param>
    /// <returns>The constructed ROID</returns>
    internal static string GetROID(IPersistentDataObject cFindDataObject,bool isStudyRoot)
    {
      // The level is the deepest level type name that the object type ends with, compared without
      // case, e.g. a type ending in "Series" gives SeriesLevel.
      string objectType = ((IDataObject)cFindDataObject).Type;
      // Determine which level did we ask
      int level = -1;
      for(int index =ImageLevel ; index >=PatientLevel ; index--)
      {
        if(objectType.EndsWith(roidObjectTypes[index],StringComparison.InvariantCultureIgnoreCase))
        {
          level = index;
          break;
        }
      }

      if(level==-1)
      {
        return null;
      }

      // A child's ROID extends its parent's, so a series whose parent study has the ROID
      // "<PATIENT>P1<STUDY>1.2" starts from that text.
      StringBuilder roidBuilder;

      // Add parent ROID if have parent
      IPersistentDataObject parent = (IPersistentDataObject)((IHierarchicalDataObject)cFindDataObject).Parent;
      // Construct Roid
      // Prepare roidBuilder for append new levels 
      if(parent != null)
      {
        // add parent roid
        roidBuilder = new StringBuilder(parent.ROID);
      }
      else
      {
        // if no parent initialize new roid string builder
        roidBuilder = new StringBuilder(50);
      }

      // For study-root queries at study level, the patient label and, when present, the Patient ID
      // are put before the study segment, so the ROID still opens with <PATIENT>.
      if(isStudyRoot && level == StudyLevel)
      {
        // Add missing Patient level 
        roidBuilder.Append(roidIDs[PatientLevel]);
        string patientId = DAIUtil.GetStringValue((IDataObject)cFindDataObject, roidUniqueTags[PatientLevel]);
        if(patientId != null)
        {
          roidBuilder.Append(patientId);
        }
      }

      // Add current Level part of ROID
      roidBuilder.Append(roidIDs[level]);
      string uid = DAIUtil.GetStringValue((IDataObject)cFindDataObject, roidUniqueTags[level]);
      if(uid != null)
      {
        roidBuilder.Append(uid);
      }
      else if(level == PatientLevel)
      {
        // A patient without a Patient ID is keyed by the name marker and the Patient's Name; a
        // missing name appends nothing, so the ROID then ends in <PN>.
        roidBuilder.Append(patientName);
        // Patient's Name (0010,0010)
        uid = DAIUtil.GetStringValue((IDataObject)cFindDataObject, 0x00100010u);
        roidBuilder.Append(uid);
      }
      
      // E.g. a root patient with ID P1 gives "<PATIENT>P1", and a study under it with UID 1.2
      // gives "<PATIENT>P1<STUDY>1.2"; a missing UID at a level below patient leaves just the
      // label.
      return roidBuilder.ToString();
    }

    /// <summary>
    /// Retrieve the ROID hierarchy keys levels 
    /// </summary>
    /// <param name="roid">ROID from which we retrieve the keys</param>
    /// <param name="hierarchyLevel">Hierarchy level to extract</param>
    /// <returns>The result access[0][index] array constains keys for corresponding entry
    /// in hierarchyKeys[1][index] there are stored the ROID parts
    /// </returns>
    internal static string[][] GetHierarchyKeysAndROIDS(string roid, int hierarchyLevel)
    {
      // Row 0 holds each level's key and row 1 the ROID prefix up to and including that key;
      // levels past hierarchyLevel and missing or empty keys stay null.
      string[][] hierarchyKeys = new string[2][];
      for(int loop = 0 ; loop < 2 ; loop ++ )
      {
        hierarchyKeys[loop] = new string[4];
      }

      int currentPosition = -1;
      int nextPosition = -1;
      int startKeyPosition = -1;
      int endKeyPosition = -1;
      // E.g. "<PATIENT>P1<STUDY>1.2" at level 1: the patient segment spans 0 to 11, giving key
      // "P1" and prefix "<PATIENT>P1"; the study segment starts at 11 and has no <SERIES> after
      // it, so it runs to 21, giving "1.2" and the whole string.
      for(int loop = PatientLevel ; loop <= hierarchyLevel ; loop++)
      {
        // find label
        if (nextPosition == -1)
        {
          currentPosition = roid.IndexOf(roidIDs[loop]);
        }
        else
        {
          // After the first level, nextPosition is never -1, so each later level starts where the
          // previous segment ended, without searching for its own label.
          currentPosition = nextPosition;    
        }      

        // find next label if not last
        if (loop == ImageLevel)
        {
          nextPosition = roid.Length;  
        }
        else
        {    
          nextPosition = roid.IndexOf(roidIDs[loop+1]);
          if (nextPosition == -1)
          {
            // When the next label is absent, the segment runs to the end of the string.
            nextPosition = roid.Length;
          }
        }        
        if (currentPosition != -1)
        {
          if (startKeyPosition == -1)
          {
            // Prefixes start at the first label found, so a ROID without a patient segment yields
            // prefixes starting at <STUDY>.
            startKeyPosition = currentPosition;
          }
          endKeyPosition = currentPosition + roidIDs[loop].Length;
          // A label directly followed by the next label has an empty key, which is left null.
          if (nextPosition > endKeyPosition)
          {
            hierarchyKeys[0][loop] = roid.Substring(endKeyPosition, nextPosition - endKeyPosition);
            hierarchyKeys[1][loop] = roid.Substring(startKeyPosition, nextPosition - startKeyPosition);
          }
        }
      }
      return hierarchyKeys;
    }

    #endregion
  }
}
