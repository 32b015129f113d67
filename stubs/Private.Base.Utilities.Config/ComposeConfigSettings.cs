// Stand-in for the platform's composition of a DICOM association configuration: the peer's (or called node's) settings, the local node under 0x30011079, and SOP-class/transfer-syntax pairs under 0x3007100B.
using System;
using System.Globalization;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.Config.Setting;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Config
{
    public class ComposeConfigSettings : IComposeConfigSettings
    {
        private const uint LocalRepositoryDescriptorTag = 0x30011079u;
        private const uint PortNumberTag = 0x30011029u;
        private const uint PresentationContextPairsTag = 0x3007100Bu;
        private const uint AbstractSyntaxListTag = 0x30071002u;
        private const uint TransferSyntaxListTag = 0x30071001u;

        /// <summary>Transfer syntaxes proposed with each default SOP class: explicit and implicit VR little endian.</summary>
        private static readonly string[] defaultTransferSyntaxes = { "1.2.840.10008.1.2.1", "1.2.840.10008.1.2" };

        private IDataDictionary configurationDictionary;

        public void Init(IDataDictionary configurationDictionary)
        {
            this.configurationDictionary = configurationDictionary;
        }

        public IDataObject ComposeDICOMNetworkSCURepositories(IDataObject localRepository, IDataObject remoteRepository, string[] defaultSOPs)
        {
            return Compose(remoteRepository, localRepository, defaultSOPs);
        }

        public IDataObject ComposeDICOMNetworkSCPRepositories(IDataObject calledRepository, IDataObject callingRepository, string[] defaultSOPs)
        {
            // The called entry is this node: its settings (port, contexts) serve the association, and it is the local definition.
            return Compose(calledRepository, calledRepository, defaultSOPs);
        }

        /// <summary>A copy of settings with local as local definition, the port as UL, and one pair per default SOP class when settings list no pairs.</summary>
        private IDataObject Compose(IDataObject settings, IDataObject local, string[] defaultSOPs)
        {
            if (settings == null)
                throw new ArgumentNullException("settings");
            DataObject composed = new DataObject(settings.Type);
            composed.Dictionary = configurationDictionary;
            foreach (uint tag in settings.AttributeTags)
                Copy(settings, composed, tag);

            if (local != null)
                composed.SetDataObject(LocalRepositoryDescriptorTag, 19, 17, new IDataObject[] { local });

            // The association reads the port as an unsigned 32-bit value.
            if (composed.GetValues(PortNumberTag) is string[])
            {
                string[] port = composed.GetString(PortNumberTag);
                composed.RemoveTag(PortNumberTag);
                composed.SetUInt32(PortNumberTag, 7, 22, new uint[] { uint.Parse(port[0].Trim(), CultureInfo.InvariantCulture) });
            }

            if (!composed.HasAttribute(PresentationContextPairsTag) && defaultSOPs != null)
            {
                IDataObject[] pairs = new IDataObject[defaultSOPs.Length];
                for (int i = 0; i < defaultSOPs.Length; i++)
                {
                    DataObject pair = new DataObject("PresentationContextPair");
                    pair.SetString(AbstractSyntaxListTag, 16, 21, new string[] { defaultSOPs[i] });
                    pair.SetString(TransferSyntaxListTag, 16, 21, (string[])defaultTransferSyntaxes.Clone());
                    pairs[i] = pair;
                }
                composed.SetDataObject(PresentationContextPairsTag, 20, 17, pairs);
            }
            return composed;
        }

        private static void Copy(IDataObject from, DataObject to, uint tag)
        {
            int d = from.GetDORLELIORepresentation(tag), v = from.GetDICOMRepresentation(tag);
            Array values = ((DataObject)from).GetValues(tag);
            if (values is string[]) to.SetString(tag, d, v, (string[])values);
            else if (values is ushort[]) to.SetUInt16(tag, d, v, (ushort[])values);
            else if (values is short[]) to.SetInt16(tag, d, v, (short[])values);
            else if (values is uint[]) to.SetUInt32(tag, d, v, (uint[])values);
            else if (values is int[]) to.SetInt32(tag, d, v, (int[])values);
            else if (values is long[]) to.SetInt64(tag, d, v, (long[])values);
            else if (values is float[]) to.SetSingle(tag, d, v, (float[])values);
            else if (values is double[]) to.SetDouble(tag, d, v, (double[])values);
            else if (values is byte[]) to.SetByte(tag, d, v, (byte[])values);
            else if (values is IDataObject[]) to.SetDataObject(tag, d, v, (IDataObject[])values);
        }
    }
}
