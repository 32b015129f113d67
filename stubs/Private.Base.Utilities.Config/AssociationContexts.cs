// Stand-in for the platform's association contexts: which SOP classes an association made for a use (AssociationUsage) proposes.
using System;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Config
{
    public static class AssociationContexts
    {
        private const string Verification = "1.2.840.10008.1.1";
        private const string StorageCommitment = "1.2.840.10008.1.20.1";
        private const string StoragePrefix = "1.2.840.10008.5.1.4.1.1.";
        private const string QueryRetrievePrefix = "1.2.840.10008.5.1.4.1.2.";
        private const string PrintPrefix = "1.2.840.10008.5.1.1.";
        private const string ServiceSession = "1.3.46.670589.2.1.1.1";

        /// <summary>
        /// True when the SOP class belongs to the use: "Store" storage SOP classes and the service session (a transfer asks
        /// for its service with the proposal it stored with), "QueryRetrieve"
        /// the query/retrieve models, "StorageCommit" storage commitment, "Print" the print
        /// management classes; verification always; any other (or no) use takes every SOP class.
        /// </summary>
        public static bool IsSOPConfiguredForContext(string sopClassUID, string associationContext)
        {
            if (sopClassUID == null)
                return false;
            if (sopClassUID == Verification)
                return true;
            switch (associationContext)
            {
                case "Store":
                    return sopClassUID.StartsWith(StoragePrefix, StringComparison.Ordinal) || sopClassUID == ServiceSession;
                case "QueryRetrieve":
                    return sopClassUID.StartsWith(QueryRetrievePrefix, StringComparison.Ordinal);
                case "StorageCommit":
                    return sopClassUID == StorageCommitment;
                case "Print":
                    return sopClassUID.StartsWith(PrintPrefix, StringComparison.Ordinal);
                default:
                    return true;
            }
        }
    }
}
