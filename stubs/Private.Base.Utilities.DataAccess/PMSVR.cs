// Stand-in for the platform's representation codes: the first code of data-object values (19 data object, 20 set of them, 21 bulk data); the codes below it are plain values.
namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess
{
    public static class PMSVR
    {
        public const int DATAOBJECT = 19;
    }
}
