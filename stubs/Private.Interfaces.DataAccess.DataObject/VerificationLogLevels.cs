// Stand-in for the platform's log levels of the data-object verifier (IDataObjectVerifier.LogLevel).
namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject
{
    public enum VerificationLogLevels
    {
        /// <summary>Errors and every attribute the verifier removes or repairs.</summary>
        VERIFICATION_LOG_ALL = 2
    }
}
