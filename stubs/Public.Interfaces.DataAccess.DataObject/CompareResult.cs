// Stand-in for the platform's outcome of comparing two attribute values; the code spells one outcome several ways, and those share a value.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public enum CompareResult
    {
        Equal = 0,
        Ok = Equal,
        EQUAL = Equal,
        CompareResultEqual = Equal,
        /// <summary>The values differ but have no order.</summary>
        NotEqual = 1,
        CompareResultDifferent = NotEqual,
        /// <summary>The first (this) value is the greater one.</summary>
        GreaterThan = 2,
        Greater = GreaterThan,
        GREATER = GreaterThan,
        IsGreater = GreaterThan,
        More = GreaterThan,
        First = GreaterThan,
        /// <summary>The first (this) value is the smaller (earlier) one.</summary>
        IsSmaller = 3,
        CompareResultEarlier = IsSmaller,
    }
}
