// Stand-in for the platform's object-type interface on the DICOM modules the type uses.
namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels
{
    public interface IDataObjectTypeModule
    {
        /// <summary>The usage (M, C or U) of the module in the type, or null when the type does not use it.</summary>
        string GetModuleUsage(string moduleName);
    }
}
