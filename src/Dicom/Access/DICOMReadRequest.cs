namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Access {
using System.Threading;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

/// <summary>
/// The request message (ei command and/or dataset) read
/// Command only requests normally have a request type &lt; 256 eg Verification
/// Command + DataSet requests normally have a request type  &gt;= 256 eg C-STORE
/// </summary>
///
public class DICOMReadRequest {
    private short requestType;
    private IDataObject commandObject;
    private IDataObject dataObject;
    private bool received;
    private bool isRead;

    /// <summary>
    /// Construct read request with request type
    /// </summary>
    /// <param name="theRequestType">Id of request</param>
    public DICOMReadRequest(short theRequestType) {
        this.requestType = theRequestType;
    }

    /// <summary>
    /// Get the request type
    /// </summary>
    /// <returns>Request type</returns>
    public virtual short RequestType {
        get {
            return this.requestType;
        }
    }

    /// <summary>
    /// Is the request received (wait's for received to come)
    /// </summary>
    /// <returns>Is request received</returns>
    public virtual bool IsReceived {
        get {
            return this.received;
        }
    }

    /// <summary>
    /// Has the request been read
    /// </summary>
    /// <returns>Is the request read</returns>
    public virtual bool IsRead {
        get {
            return this.isRead;
        }
    }

    /// <summary>
    /// Get the command object
    /// </summary>
    /// <returns>Command object</returns>
    public virtual IDataObject CommandObject {
        get {
            return this.commandObject;
        }
    }

    /// <summary>
    /// Get the data object
    /// </summary>
    /// <returns>Data object</returns>
    public virtual IDataObject DataObject {
        get {
            return this.dataObject;
        }
    }

    /// <summary>
    /// Reads the command's data set type tag; any value other than 0x0101 means a data set follows
    /// the command. A missing tag is logged and treated as command only, so the request still
    /// completes.
    /// </summary>
    private bool CommandHasDataSet(IDataObject commandObject) {
        bool found = false;
        ushort datasetType = DAIUtil.GetUInt16Value(commandObject, 0x00000800u, ref found);
        if (!found) {
            // No CommandDataSetType at all!!
            Log.LogNonRecoverableError(LogEvent.unknown, "Received illegal command with no DICOM_COMMANDGROUP_DATA_SET_TYPE");
            return false;
        }
        // The tag is read unsigned and compared after the cast; 0x0101 fits in a short, so the
        // cast does not change the comparison.
        short castedType = (short)datasetType;
        return castedType != 0x0101;
    }

    /// <summary>
    /// Add the next object (either command or dataset
    /// <param name="anObject">The message object received</param>
    /// </summary>
    public virtual void AddNextObject(IDataObject anObject) {
        // The first object received is always taken as the command and any later one as the data
        // set, so callers must add the command first.
        if (commandObject == null) {
            // This is the first object - should be the command
            commandObject = anObject;
            if (!CommandHasDataSet(anObject)) {
                // No more messages to receive! Set received to true;
                received = true;
                // Waiters block on this instance's monitor, so PulseAll has to be called under
                // lock(this) or it throws SynchronizationLockException.
                lock (this) {
                    Monitor.PulseAll(this); // ie notify all
                }
            }
        } else {
            // This is the second object - should be the dataset (which has to be there if we get here)
            dataObject = anObject;
            // received is set before the pulse so that a woken waiter sees the request as
            // complete.
            received = true;
            lock (this) {
                Monitor.PulseAll(this); // ie notify all
            }
        }
    }
}
}
