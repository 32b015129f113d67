// Stand-in for the platform's A-ABORT reason values (PS3.8 9.3.8).
namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Access
{
    public enum DICOMAbortReasons
    {
        reasonPDUUnspecifiedILLEGAL = 0,
        reasonPDUUnrecognized = 4,
        reasonPDUUnexpected = 5,
        reasonPDUIllegal = 6
    }
}
