// Stand-in for the platform's base data types of attribute definitions.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels
{
    public static class BaseTypes
    {
        public enum DataType
        {
            Integer = 1
        }
    }
}
