// Stand-in for the platform's PIIM conversion control: a sink connection told whether the objects it gets need converting.
namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Piim
{
    public interface IConverterController
    {
        void ConversionRequired(bool isRequired);
    }
}
