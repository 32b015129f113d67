// Stand-in for the platform's object-type names: each has the internal value the dictionaries and ROIDs use.
namespace Zentevik.EvvaVex.Public.Types.DataAccess.InformationModels
{
    public sealed class DataObjectType
    {
        public static readonly DataObjectType RootType = new DataObjectType("ROOT");
        public static readonly DataObjectType Patient = new DataObjectType("PATIENT");
        public static readonly DataObjectType Study = new DataObjectType("STUDY");
        public static readonly DataObjectType Series = new DataObjectType("SERIES");
        public static readonly DataObjectType Foreign = new DataObjectType("FOREIGN");

        private readonly string internalValue;

        private DataObjectType(string internalValue) { this.internalValue = internalValue; }

        public string InternalValue { get { return internalValue; } }

        public override string ToString() { return internalValue; }
    }
}
