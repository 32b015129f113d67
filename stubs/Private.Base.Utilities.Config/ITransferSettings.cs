// Stand-in for the platform's transfer settings: the settings of a transfer from the source and target configurations and in-params.
namespace Zentevik.EvvaVex.Private.Base.Utilities.Config
{
    public interface ITransferSettings
    {
        /// <summary>Single-frame images are to be converted to multi-frame at the target.</summary>
        bool SF2MFConversionRequired { get; set; }

        /// <summary>The selected objects are pulled in the order of their ROIDs.</summary>
        bool ROIDOrderSensitiveProcessing { get; set; }

        /// <summary>The setting of the tag for objects of the type and SOP class, or null.</summary>
        string GetStringValue(string objectType, string sopClass, uint tag);
    }
}
