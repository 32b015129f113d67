// Stand-in for the platform's data-object verifier interface: checks a composite against a dictionary and filters attributes the dictionary does not know.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject
{
    public interface IDataObjectVerifier
    {
        IDataDictionary DataDictionary { get; set; }
        /// <summary>0 silent, 1 errors, 2 errors and removed attributes.</summary>
        int LogLevel { get; set; }
        bool RepairInvalidDataObjects { get; set; }
        /// <summary>Whether an object that fails verification is refused even where repairing is allowed.</summary>
        bool RejectInvalidDataObjects { get; set; }
        bool RemoveNonDecodeableDataAttributes { get; set; }
        int InformationModelVerifyMode { get; set; }
        int DataObjectCheckLevel { get; set; }
        /// <summary>Tags that FilterDataObject keeps even when the dictionary does not know them.</summary>
        IInt32Array MustKeepAttributesForConverter { get; set; }
        void SetAcceptanceTolerance(bool a, bool b, bool c, bool d, bool e, bool f, bool g);
        bool VerifyDataObject(IDataObject dataObject);
        void FilterDataObject(IDataObject dataObject);
        /// <summary>As FilterDataObject, logging removals at the given log level.</summary>
        void FilterDataObject(IDataObject dataObject, int logLevel);
    }
}
