// Stand-in for the platform's transfer control values of a data sink/source (the transferControl of PushObject/PullObject).
namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository
{
    public static class DataSinkTransferControl
    {
        public const int Continue = 1;
        public const int Stop = 2;
        public const int StopForced = 3;
    }
}
