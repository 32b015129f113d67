// Stand-in for the platform's data-access status codes carried by exceptions.
namespace Zentevik.EvvaVex.Public.Types.DataAccess.InformationModels
{
    public enum DataAccessStatusCode
    {
        DataAccessFailure = 0xA700,
        RoidIsNull = 0xA701,
    }
}
