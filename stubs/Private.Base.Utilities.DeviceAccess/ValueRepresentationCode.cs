// Stand-in for the platform's value representation codes the DICOM device layer gives when it sets a value: the in-memory representation of the value kind (strings, 16-bit unsigned, sequence: an array of items).
namespace Zentevik.EvvaVex.Private.Base.Utilities.DeviceAccess
{
    public enum ValueRepresentationCode
    {
        US = 3,
        UI = 15,
        SQ = 20
    }
}
