// Stand-in for the platform's dictionary interface on the DICOM modules (PS3.3) that make up the object types.
namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels
{
    public interface IDataDictionaryModule
    {
        /// <summary>Whether the module is mandatory (M) for the object type.</summary>
        bool IsModuleMandatory(string moduleName, string objectType);
    }
}
