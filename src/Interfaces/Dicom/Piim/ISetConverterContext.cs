namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim
{
    /// <summary>
    /// Tells a DICOM/PIIM converter in which step of a conversion it runs (0 a plain conversion, 1 and 2 the
    /// steps of a multi-frame to single-frame conversion).
    /// </summary>
    public interface ISetConverterContext
    {
        int ConverterContext { set; }
    }
}
