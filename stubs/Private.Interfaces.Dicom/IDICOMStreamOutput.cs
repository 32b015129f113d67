// Stand-in for the platform interface of a connection that sends an already encoded data set (a byte stream in a transfer syntax) with a request command.
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.Dicom
{
    public interface IDICOMStreamOutput
    {
        /// <summary>Sends the command and the bytes as its data set; returns the number of bytes sent.</summary>
        int WriteStream(IByteInputStream byteInputStream, IDataObject commandObject, string transferSyntaxUID, string connectionId);
    }
}
