// Stand-in for the RIS's MPPS SCP (no Debian package serves MPPS): keeps N-CREATE/N-SET objects as files; built into the start on the library's network classes.
using System;
using System.IO;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Services.Mpps
{
    /// <summary>
    /// An MPPS SCP for one association on 127.0.0.1: accepts the MPPS and verification SOP classes, keeps each performed
    /// procedure step as FOLDER/SOPINSTANCEUID.dcm and answers with the status PS3.4 F.7 gives: N-CREATE of a kept instance
    /// 0x0111, N-SET of an unknown one 0x0112, N-SET of a step already COMPLETED or DISCONTINUED 0x0110, any other request 0x0211.
    /// </summary>
    public class MppsScp
    {
        private const string MppsSopClass = "1.2.840.10008.3.1.2.3.3", VerificationSopClass = "1.2.840.10008.1.1";
        private const uint CommandFieldTag = 0x00000100u, DataSetTypeTag = 0x00000800u, MessageIdTag = 0x00000110u, StatusTag = 0x00000900u;
        private const uint AffectedClassTag = 0x00000002u, RequestedClassTag = 0x00000003u, AffectedInstanceTag = 0x00001000u, RequestedInstanceTag = 0x00001001u;
        private const uint StepStatusTag = 0x00400252u;
        private const ushort NoDataSet = 0x0101;

        private readonly string folder;
        private readonly TextWriter output;

        public MppsScp(string folder, TextWriter output)
        {
            this.folder = folder;
            this.output = output;
            Directory.CreateDirectory(folder);
        }

        public int Serve(int port)
        {
            IDataObject local = ConfigurationAccessLayer.Instance.LocalSystem;
            var network = new TCPIPNetwork("127.0.0.1", port);
            output.WriteLine("listening on " + port);
            output.Flush();
            try
            {
                var connection = new DICOMNetworkConnection();
                connection.Init();
                IDICOMAssociateDescriptor request = connection.WaitForAssociate(network.AcceptIncomingRequest(), 30);
                var accepted = new Zentevik.EvvaVex.Private.Connectivity.Dicom.Access.DICOMAssociateDescriptor();
                accepted.CalledAETitle = request.CalledAETitle;
                accepted.CallingAETitle = request.CallingAETitle;
                accepted.ImplementationClassUID = DAIUtil.GetStringValue(local, 0x00020012u);
                accepted.ImplementationVersionName = DAIUtil.GetStringValue(local, 0x00020013u);
                accepted.MaxDataPDULength = 16384;
                string[] syntaxes = { "1.2.840.10008.1.2.1", "1.2.840.10008.1.2" };
                accepted.PresentationContexts = new IPresentationContext[] { new PresentationContext(MppsSopClass, syntaxes, 1), new PresentationContext(VerificationSopClass, syntaxes, 3) };
                if (!connection.FinishAssociate(accepted))
                    return 1;
                connection.TimeoutSeconds = 20;   // an SCU that keeps the association idle is left
                while (true)
                {
                    IDataObjectModify command = NewObject(), data = null;
                    try
                    {
                        connection.ReadDataObject(command);
                        if (DAIUtil.GetUInt16Value(command, DataSetTypeTag) != NoDataSet)
                            connection.ReadDataObject(data = NewObject());
                    }
                    catch (Exception)
                    {
                        break;   // the peer released the association, closed the connection or stayed idle
                    }
                    ushort field = DAIUtil.GetUInt16Value(command, CommandFieldTag);
                    string instance = DAIUtil.GetStringValue(command, field == 0x0140 ? AffectedInstanceTag : RequestedInstanceTag);
                    ushort status = field == 0x0140 ? Create(instance, data) : field == 0x0120 ? Set(instance, data) : field == 0x0030 ? (ushort)0 : (ushort)0x0211;
                    output.WriteLine("request 0x" + field.ToString("X4") + " " + instance + " status 0x" + status.ToString("X4"));
                    IDataObjectModify response = NewObject();
                    DAIUtil.SetUInt16Value(response, CommandFieldTag, (ushort)(field | 0x8000));
                    DAIUtil.SetStringValue(response, AffectedClassTag, DAIUtil.GetStringValue(command, field == 0x0120 ? RequestedClassTag : AffectedClassTag), 21);
                    DAIUtil.SetUInt16Value(response, 0x00000120u, DAIUtil.GetUInt16Value(command, MessageIdTag));
                    DAIUtil.SetUInt16Value(response, DataSetTypeTag, NoDataSet);
                    DAIUtil.SetUInt16Value(response, StatusTag, status);
                    if (instance != null) DAIUtil.SetStringValue(response, AffectedInstanceTag, instance, 21);
                    connection.WriteDataObject(response);
                }
                output.WriteLine("released");
                return 0;
            }
            finally
            {
                network.CloseListener();
            }
        }

        private ushort Create(string instance, IDataObject data)
        {
            if (instance == null)
                instance = Zentevik.EvvaVex.Private.Base.Utilities.DicomUIDGenerator.DicomUID;
            string path = Path.Combine(folder, instance + ".dcm");
            if (File.Exists(path))
                return 0x0111;   // duplicate SOP instance
            Write(path, instance, data);
            return 0;
        }

        private ushort Set(string instance, IDataObject changes)
        {
            string path = Path.Combine(folder, (instance ?? "") + ".dcm");
            if (instance == null || !File.Exists(path))
                return 0x0112;   // no such SOP instance
            IDataObjectModify kept = NewObject(), meta = NewObject();
            var file = new DICOMFileConnection();
            file.DICOMHomeDir = folder;
            file.ReadDataObject(path, meta, kept);
            string state = DAIUtil.GetStringValue(kept, StepStatusTag);
            if (state == "COMPLETED" || state == "DISCONTINUED")
                return 0x0110;   // processing failure: the step may no longer be updated
            // Each attribute of the N-SET replaces the kept one without any check, so this stub
            // never gives the attribute-value errors that a PS3.4 MPPS SCP may answer an N-SET
            // with, such as 0x0106 for an invalid attribute value.
            if (changes != null)
                foreach (uint tag in changes.AttributeTags)
                {
                    if ((tag & 0xFFFFu) == 0) continue;   // group lengths are written anew
                    if (kept.HasAttribute(tag)) ((IDataObjectWriteAccess)kept).RemoveTag(tag);
                    DataItemsFactoryUtil.CopyAttribute((IDataObjectReadAccess)changes, (IDataObjectWriteAccess)kept, tag);
                }
            Write(path, instance, kept);
            return 0;
        }

        private void Write(string path, string instance, IDataObject data)
        {
            IDataObjectModify meta = NewObject();
            DAIUtil.SetStringValue(meta, 0x00020010u, "1.2.840.10008.1.2.1");
            DAIUtil.SetStringValue(meta, 0x00020002u, MppsSopClass);
            DAIUtil.SetStringValue(meta, 0x00020003u, instance);
            IDataObjectModify dataSet = data as IDataObjectModify ?? NewObject();
            var file = new DICOMFileConnection();
            file.DICOMHomeDir = folder;
            file.WriteDataObject(path, meta, dataSet);
        }

        private static IDataObjectModify NewObject()
        {
            return (IDataObjectModify)DataItemsFactoryUtil.CreateDataObject(null, DAIDictionaryUtil.DICOMDictionary, "DICOM");
        }
    }
}
