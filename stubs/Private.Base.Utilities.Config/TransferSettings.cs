// Stand-in for the platform's view on the transfer settings of a repository (store or retrieve settings data object): the setting of a tag.
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Config
{
    public class TransferSettings : ITransferSettings
    {
        private readonly IDataObject settings;
        // The settings looked at in turn when a tag is asked for (the in-params first, then the target's and the source's configuration).
        private readonly IDataObject[] layers;

        public TransferSettings(IDataObject settings)
        {
            this.settings = settings;
            this.layers = new IDataObject[] { settings };
        }

        /// <summary>The settings of a transfer: a tag set in the in-params wins over the target's configuration, which wins over the source's.</summary>
        public TransferSettings(IDataObject sourceConfig, IDataObject targetConfig, object sourceConnection, object targetConnection, IDataObject inParams)
        {
            this.settings = targetConfig;
            this.layers = new IDataObject[] { inParams, targetConfig, sourceConfig };
        }

        /// <summary>Settings for a conversion of the processing mode with no configuration behind them (every tag unset); the flag is kept as Defaults.</summary>
        public TransferSettings(Zentevik.EvvaVex.Private.Interfaces.Dicom.PIIM2DICOMProcessingMode processingMode, bool defaults)
        {
            this.layers = new IDataObject[0];
            ProcessingMode = processingMode;
            Defaults = defaults;
        }

        public Zentevik.EvvaVex.Private.Interfaces.Dicom.PIIM2DICOMProcessingMode ProcessingMode { get; private set; }

        public bool Defaults { get; private set; }

        public bool ApplyPreferredPS { get; set; }

        public bool SF2MFConversionRequired { get; set; }

        public bool ROIDOrderSensitiveProcessing { get; set; }

        /// <summary>The settings object when it holds the tag, else null. The platform refines settings per object type and SOP class; this stand-in keeps one value per tag for all.</summary>
        private IDataObject Holder(string objectType, string sopClass, uint tag)
        {
            foreach (IDataObject layer in layers)
                if (layer != null && layer.HasAttribute(tag))
                    return layer;
            return null;
        }

        public string GetStringValue(string objectType, string sopClass, uint tag)
        {
            return DAIUtil.GetStringValue(Holder(objectType, sopClass, tag), tag);
        }

        /// <summary>True for a setting "1", "true", "yes" or "on" (any case), or a non-zero number.</summary>
        public bool GetBooleanValue(string objectType, string sopClass, uint tag)
        {
            IDataObject holder = Holder(objectType, sopClass, tag);
            if (holder == null) return false;
            int r = holder.GetDORLELIORepresentation(tag);
            if (r >= 1 && r <= 8)
            {
                IDataAttributeValue value = holder.GetAttributeValue(tag);
                return value != null && value.NrOfElements > 0 && System.Convert.ToInt64(Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DataObjectUtil.GetValues(holder, tag).GetValue(0)) != 0;
            }
            string text = DAIUtil.GetStringValue(holder, tag);
            if (text == null) return false;
            text = text.Trim().ToLowerInvariant();
            return text == "1" || text == "true" || text == "yes" || text == "on";
        }

        public IDataAttributeValue GetAttributeValue(string objectType, string sopClass, uint tag)
        {
            IDataObject holder = Holder(objectType, sopClass, tag);
            return holder == null ? null : holder.GetAttributeValue(tag);
        }

        /// <summary>Whether a converter is named under the tag anywhere in the settings.</summary>
        public bool IsConverterConfigured(uint tag)
        {
            foreach (IDataObject layer in layers)
                if (layer != null && !string.IsNullOrEmpty(DAIUtil.GetStringValue(layer, tag)))
                    return true;
            return false;
        }
    }
}
