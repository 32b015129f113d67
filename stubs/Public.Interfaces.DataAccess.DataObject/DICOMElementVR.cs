// Stand-in for the platform's value representations given when a command element is set: the in-memory representation of UI (a string) and US.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public static class DICOMElementVR
    {
        public const int US = 3;
        public const int UI = 15;
    }
}
