namespace Zentevik.EvvaVex.Private.Connectivity.Utilities
{
    /// <summary>Constants for the controlling of a CSession</summary>
    public class DICOMSessionConstants
    {
        /// <summary>
        /// Tag in attribute list that indicates the session identifier of the session that the
        /// message pertains to
        /// </summary>
        public const uint SessionIdentifierTag = 0x4001650A;

        /// <summary>Response to the C-STORE request</summary>
        public const int StoreResponse = 1;

        /// <summary>Response to the C-MOVE request</summary>
        public const int MoveResponse = 2;

        /// <summary>NOT used anymore, all done via the response in SessionStatus directly!!!</summary>
        public const int FindResponse = 3;

        /// <summary>NOT used anymore, all done via the response in SessionStatus directly!!!</summary>
        public const int StorageCommitResponse = 4;

        /// <summary>
        /// Amount of successfull responses needed, or 0xFFFE when all successfull responses are needed.
        /// Note that in ECMA/15 terminology: Response means Response component, so for example C-MOVE-RSP.
        /// </summary>
        public const int SuccessResponsesNeeded = 100;

        /// <summary>Specific Log Level for SCP Errors</summary>
        public const int ErrorLog = 101;

        /// <summary>Specific Log Level for SCP Warnings</summary>
        public const int WarningLog = 102;

        /// <summary>Specific Log Level for Information</summary>
        public const int InfoLog = 103;

        /// <summary>Specific Log Level for Information Only on Fails</summary>
        public const int InfoLogOnFail = 104;
    }
}
