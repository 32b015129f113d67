// Stand-in for the platform's plug-in interface of a conversion that turns one composite object into none, one or several objects.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.Dicom
{
    public interface IMultipleConversion
    {
        /// <summary>The converted objects; null or empty when the input is taken up without a result.</summary>
        IDataObject[] Convert(IDataObject dataObjectIn);
        bool CanConvert(IDataObject dataObjectIn);
    }
}
