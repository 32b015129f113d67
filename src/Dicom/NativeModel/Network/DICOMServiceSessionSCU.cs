/*
 * Sends a service session request to the connected application entity as a DICOM N-ACTION.
 * Connection and Dictionary must be set before Perform. Perform re-establishes the association
 * with the connection's own associate descriptor, has CreateActionIOD build the action data set
 * from the request array, and passes that data set to a DICOMNActionSCU on the same connection and
 * dictionary. Perform returns the status of that N-ACTION response.
 */
namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network  
{
  using Zentevik.EvvaVex.Private.Base.Utilities;
  using Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject;
  using Zentevik.EvvaVex.Private.Connectivity.Interfaces;
  using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Access;
  using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel;
  using Zentevik.EvvaVex.Private.Interfaces.Dicom;
  using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
  using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;
  using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
  using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

  /// <summary>
  /// Implementation of the DICOM service session.
  /// </summary>
  public class DICOMServiceSessionSCU : IDICOMController, IDICOMServiceSession
  {
    #region Public Members
    /// <summary>
    /// Action type ID sent with each service session N-ACTION.
    /// </summary>
    public const int DICOMActionServiceSession = 1;

    public DICOMServiceSessionSCU()
    {
    }

    /// <summary>
    /// Connection used both for the association and for the N-ACTION; Perform reads its
    /// AssociateDescriptor, so it must be set first.
    /// </summary>
    public virtual IDICOMConnection Connection
    {
      get
      {
        return connection;
      }
      set
      {
        connection = value;
      }
    }

    /// <summary>
    /// Dictionary passed to both the action data set's Init and the N-ACTION SCU.
    /// </summary>
    public virtual IDataDictionary Dictionary
    {
      get
      {
        return dictionary;
      }
      set
      {
        dictionary = value;
      }
    }

    /// <summary>
    /// Constructs the DicomNServiceDataObject and sends to Application Entity
    /// </summary>
    public virtual int Perform(IDataObjectArray requestArray)
    {
      #region Create Action Request

      // Retrieve the Associated Descriptor  of the Database Connection 
      IDICOMAssociateDescriptor associatedDescriptor = connection.AssociateDescriptor;

      // Reset Current (Active) Association
      connection.Release();

      // Now associate with the AE
      connection.Associate(associatedDescriptor);

      #region Create a Service Action (N-ACTION)

      // The action data set is built only after the association is renewed, and on every call it
      // gets a fixed SOP class UID and a newly generated SOP instance UID.
      DICOMNServiceDataObject actionObject = CreateActionIOD(requestArray);
      string sopClassUID = "1.3.46.670589.2.1.1.1";
      string sopInstUID = DicomUIDGenerator.DicomUID;

      actionObject.SOPClassUID = sopClassUID;
      actionObject.SOPInstanceUID = sopInstUID;
      #endregion Create a Service Action (N-ACTION)

      #region Creating Action Response - Action SCU
      // Creating an Action Service Class user object
      DICOMNActionSCU nActionSCU = new DICOMNActionSCU();

      nActionSCU.Connection = connection;
      nActionSCU.Dictionary = dictionary;

      nActionSCU.ActionTypeID = DICOMActionServiceSession;
      nActionSCU.Action(actionObject);
      #endregion Creating Action Response

      #endregion Create Action Request
      // The caller gets the status read from the SCU after Action, not a converted success flag.
      return nActionSCU.ResponseStatus;
    }
    #endregion Public Members

    #region Protected Members
    #endregion Protected Members

    #region Private Members

    #region Private Members
    private IDICOMConnection connection;
    private IDataDictionary dictionary;
    #endregion Private Members

    /// <summary>
    /// This method is used to create the Service Action to be performed
    /// </summary>
    /// <returns>The data object containing the Service Action</returns>
    private DICOMNServiceDataObject CreateActionIOD(IDataObjectArray requestArray)
    {
      // Builds the service session data set in group 0041: a session UID, the fixed direction and
      // operating status strings, the request count, and the requests themselves as a sequence.
      DICOMNServiceDataObject actionDataObject = new DICOMNServiceDataObject();

      actionDataObject.Init("ServiceSessionData", dictionary);

      // The session UID is generated apart from the SOP instance UID that Perform assigns.
      string sessionUid = DicomUIDGenerator.DicomUID;
      ((IDataObjectWriteAccess)actionDataObject).SetString(0x00411010u, 
                                                           (int)DORLELIOValueRepresentations.LO, 
                                                           (int)DICOMAttributeSubGroupIndex.Group0004Index,    
                                                           sessionUid);

      string directionOfTransfer = "LISTED";
      ((IDataObjectWriteAccess)actionDataObject).SetString(0x00411011u, 
                                                           (int)DORLELIOValueRepresentations.LO, 
                                                           (int)DICOMAttributeSubGroupIndex.Group0004Index,    
                                                           directionOfTransfer);

      string requestOperatingStatus = "ORDERED";
      ((IDataObjectWriteAccess)actionDataObject).SetString(0x00411012u, 
                                                           (int)DORLELIOValueRepresentations.LO, 
                                                           (int)DICOMAttributeSubGroupIndex.Group0004Index,    
                                                           requestOperatingStatus);


      // The count is read from the array as passed in, before the conversion below.
      int numberOfMediaInstances = requestArray.NrOfElements;
      ((IDataObjectWriteAccess)actionDataObject).SetInt32(0x00411013u, (int)DORLELIOValueRepresentations.US, 
                                                          (int)DICOMAttributeSubGroupIndex.Group0004Index, numberOfMediaInstances);

      if (!(requestArray is DICOMDataObjectArray))
      {
        // Requests of other data objects (a transfer's service items) are copied into DICOM items, as only those encode.
        DICOMDataObjectArray dicomRequests = new DICOMDataObjectArray();
        dicomRequests.InitFrom(requestArray);
        requestArray = dicomRequests;
      }
      // The requests, converted if needed, become the sequence attribute of the action data set.
      actionDataObject.SetAttributeValue(0x00411019u,
                                         (int)DORLELIOValueRepresentations.SQ,
                                         (int)DICOMAttributeSubGroupIndex.Group0004Index,
                                         requestArray);
      return actionDataObject;
    }
    #endregion Private Members
  }
}
