namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network  
{
  /// <summary>
  ///   Represents a response from an DICOM association.
  /// </summary>
  public class DICOMResponse
  {
    /// <summary>
    /// Set-once: the setter only stores a value while the current one is null or empty, so the
    /// first non-empty UID assigned wins.
    /// </summary>
    private string sopInstUID;
    private string reason; //holds the optional error comment

    /// <summary>
    /// Status values of a C-MOVE response ('PS 3.4 C.4.2.1.5'), and of a rejected argument ('PS 3.7 C').
    /// </summary>
    public const ushort SUCCESS = 0x0000;
    public const ushort MOVESUCCESS = 0xB000;         // warning: sub-operations complete, one or more failures
    public const ushort CANCEL = 0xFE00;
    public const ushort REFUSED = 0xA702;             // refused: out of resources, unable to perform sub-operations
    public const ushort FAILEDMOVEDESTINATION = 0xA801;
    public const ushort FAILEDIDENTIFIER = 0xA900;    // identifier does not match SOP class
    public const ushort MISTYPEDARGUMENT = 0x0212;

    public enum DICOMStatus
    {
      Success,
      Failure,
      Warning,
      Pending,
      Cancel,
      Invalid
    }

    public string SOPInstanceUID
    {
      get
      {
        return sopInstUID;
      }
      set
      {
        if (string.IsNullOrEmpty(sopInstUID))
        {
          sopInstUID = value;
        }
      }
    }

    /// <summary>
    /// Set-once: only the first assignment after construction is stored, because later writes are
    /// ignored once status has left the -1 sentinel.
    /// </summary>
    public int ResponseStatus
    {
      get
      {
        return status;
      }
      set
      {
        if (status == invalid)
        {
          status = value;
        }
      }
    }

    /// <summary>
    /// Set-once like SOPInstanceUID: later assignments are dropped after a non-empty comment is
    /// stored.
    /// </summary>
    public string ErrorComment
    {
      get
      {
        return reason;
      }

      set
      {
        if (string.IsNullOrEmpty(reason))
        {
          reason = value;
        }
      }
    }
    
    /// <summary>
    /// Order matters: exact warning codes are tested before the masked failure groups, and anything
    /// unmatched falls to Failure. Example: 0xA701 masked with 0xFF00 gives 0xA700, so it is
    /// Failure; 0xC123 masked with 0xF000 gives 0xC000, so it is also Failure.
    /// </summary>
    public DICOMStatus GetStatusType()
    {
      DICOMStatus DICOMState;

      if (status == invalid)
      {
        DICOMState = DICOMStatus.Invalid;
      }
      else if (status == success)
      {
        DICOMState = DICOMStatus.Success;
      }
      else if (status == optionalAttributeNotSupported || status == coercionOfDataElement || status == dataSetDoesNotMatchSOPClass)
      {
        DICOMState = DICOMStatus.Warning;
      }
      else if (((status & groupMask) == refusedOutOfResources) || ((status & groupMask) == failureInCompletingTheOperation) || ((status & classMask) == failedUnableToProcess))
      {
        DICOMState = DICOMStatus.Failure;
      }
      else if (status == cancel)
      {
        DICOMState = DICOMStatus.Cancel;
      }
      else if ((status == pending) || (status == pendingMatchesAreContinuing))
      {
        DICOMState = DICOMStatus.Pending;
      }
      else
      {
        DICOMState = DICOMStatus.Failure;
      }

      return DICOMState;
    }

    #region Private data members 
    /// <summary>
    /// DICOM status values as specified in the 
    /// 'PS 3.4-2003 Annex C: Service Class Specifications'
    /// </summary>
    private const int invalid = -1;
    private const int success = 0x0000;
    private const int optionalAttributeNotSupported = 0xB000;
    private const int coercionOfDataElement = 0xB006;
    private const int dataSetDoesNotMatchSOPClass = 0xB007;
    private const int refusedOutOfResources = 0xA700;
    private const int failureInCompletingTheOperation = 0xA900;
    private const int failedUnableToProcess = 0xC000;
    private const int cancel = 0xFE00;
    private const int pending = 0xFF00;
    private const int pendingMatchesAreContinuing = 0xFF01;
    private const int groupMask = 0xFF00;
    private const int classMask = 0xF000;

    private int status = invalid;

    #endregion
  }
}
