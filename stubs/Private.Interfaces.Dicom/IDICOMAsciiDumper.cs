// Stand-in for the platform interface of the DICOM ASCII dumper (data objects written as readable text to dump files in a log folder).
namespace Zentevik.EvvaVex.Private.Interfaces.Dicom
{
    using System.Collections;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

    public interface IDICOMAsciiDumper
    {
        void Setup(string describe, int context, int mode, int category, string overruleDirectory, string subDirectory);
        void WriteSeparator(string separator);
        void DumpObject(IDataObject dataObject);
        void SetupAndDumpObject(string describe, int context, int mode, int category, string overruleDirectory, string subDirectory, IDataObject obj);
        void SetupAndDumpObjectAsVector(string describe, int context, int mode, int category, string overruleDirectory, string subDirectory, ArrayList objects);
        void SetupAndDumpString(string describe, int context, int mode, int category, string overruleDirectory, string subDirectory, string text);
    }
}
