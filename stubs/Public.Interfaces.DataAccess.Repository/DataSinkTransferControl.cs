// Stand-in for the platform's repository framework: the transfer control a data sink is handed with each object (the values of TransferControlConstants).
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository
{
    public static class DataSinkTransferControl
    {
        public const int I_START = TransferControlConstants.START;
        public const int I_CONTINUE = TransferControlConstants.CONTINUE;
        public const int I_LAST_OBJECT = TransferControlConstants.STOP;
        /// <summary>A single object, stored on its own.</summary>
        public const int I_STORE = TransferControlConstants.START_STOP;
        public const int Continue = TransferControlConstants.CONTINUE;
        public const int Stop = TransferControlConstants.STOP;
        /// <summary>Stop, also when the sink would rather go on.</summary>
        public const int StopForced = 3;
    }
}
