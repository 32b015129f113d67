namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Piim
{
    /// <summary>
    /// The step a DICOM/PIIM converter runs in (<see cref="ISetConverterContext.ConverterContext"/>); 0 is a plain
    /// conversion of one object.
    /// </summary>
    public enum PIIMConversionContext
    {
        /// <summary>Normalized frames are put into one multi-frame image composite.</summary>
        Image = 1,
        /// <summary>Single-frame images go through a configured converter into a multi-frame image.</summary>
        Convert2MFImage = 2
    }
}
