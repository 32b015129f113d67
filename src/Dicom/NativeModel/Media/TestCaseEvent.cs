/*
 * Declares a callback type that takes no arguments and returns nothing.
 */
namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Media
{
    public delegate void TestCaseEvent();
}
