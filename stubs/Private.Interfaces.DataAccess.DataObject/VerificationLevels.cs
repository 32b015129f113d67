// Stand-in for the platform's check levels of the data-object verifier (IDataObjectVerifier.DataObjectCheckLevel).
namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject
{
    public enum VerificationLevels
    {
        /// <summary>Only whether the attributes the object's type requires are present.</summary>
        VERIFY_PRESENCE = 0
    }
}
