// Stand-in for the platform's audit trail helpers: the Audit settings (Audit.Enabled, Audit.LocalNodeIsArchive), audit components and record objects, outcome codes.
using System.Net;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Audit
{
    public static class AuditTrailUtil
    {
        /// <summary>Event outcome "success" (DICOM audit message EventOutcomeIndicator).</summary>
        public const int SUCCESS = 0;
        /// <summary>Event outcome "major failure" (DICOM audit message EventOutcomeIndicator).</summary>
        public const int OUTCOME_MAJOR_FAILURE = 12;

        /// <summary>Audit message types (record object types).</summary>
        public const string DicomInstancesDeletedObject = "DicomInstancesDeletedObject";
        public const string StudyDeletedObject = "StudyDeletedObject";

        /// <summary>The attributes an audit record names: patient ID, study instance UID, SOP instance UID.</summary>
        public static readonly uint[] AuditInfoTags = { AuditTrailRecordGenerator.PatientIDTag, AuditTrailRecordGenerator.StudyInstanceUIDTag, AuditTrailRecordGenerator.SOPInstanceUIDTag };

        /// <summary>True when the setting Audit.Enabled is true.</summary>
        public static bool IsAuditEnabled
        {
            get { return Wall.RootGetBoolean("Audit", "Enabled", false); }
        }

        /// <summary>True when the setting Audit.LocalNodeIsArchive is true.</summary>
        public static bool LocalNodeIsArchive
        {
            get { return Wall.RootGetBoolean("Audit", "LocalNodeIsArchive", false); }
        }

        public static string LocalNodeHostName
        {
            get { return Dns.GetHostName(); }
        }

        public static IAuditTrail CreateAuditTrailComponent()
        {
            return new AuditTrail();
        }

        /// <summary>An empty audit record object of the given type.</summary>
        public static IDataObject CreateAuditDataObject(string type)
        {
            return new DataObject(type);
        }

        /// <summary>Hands the record to the component when auditing is on.</summary>
        public static void Audit(IAuditTrail auditTrailComponent, IDataObject auditRecord)
        {
            if (IsAuditEnabled && auditTrailComponent != null)
                auditTrailComponent.Audit(auditRecord);
        }

        /// <summary>Hands each record to the component when auditing is on.</summary>
        public static void Audit(IAuditTrail auditTrailComponent, IDataObject[] auditRecords)
        {
            if (auditRecords == null) return;
            foreach (IDataObject auditRecord in auditRecords)
                Audit(auditTrailComponent, auditRecord);
        }

        /// <summary>Hands a record given for reading to the component when auditing is on.</summary>
        public static void Audit(IAuditTrail auditTrailComponent, IDataObjectReadAccess auditRecord)
        {
            Audit(auditTrailComponent, auditRecord as IDataObject);
        }

        /// <summary>An audit record object ("RemoteNode") for a DICOM peer: AE title, address and host name.</summary>
        public static IDataObject CreateRemoteNodeObject(string aeTitle, string address, string hostName)
        {
            IDataObject node = CreateAuditDataObject("RemoteNode");
            DataItemsFactoryUtil.SetIString(node, 0x30011028, aeTitle);
            DataItemsFactoryUtil.SetIString(node, 0x30011031, address);
            DataItemsFactoryUtil.SetIString(node, 0x30011030, hostName);
            return node;
        }

        /// <summary>The audit object type recorded for a job of the in-params' type: the setting Audit.ObjectType.&lt;type&gt;, null when none is set.</summary>
        public static string GetAuditObjectType(string performerType)
        {
            return Wall.RootGetString("Audit", "ObjectType." + performerType, null);
        }

        /// <summary>The ID of the medium a repository works on: its volume label, null when it has none.</summary>
        public static string GetMediaID(IDataRepository mediaRepository)
        {
            IGetVolumeLabel labelled = mediaRepository as IGetVolumeLabel;
            return labelled == null ? null : labelled.VolumeLabel;
        }

        /// <summary>The type of the medium a repository configuration describes: the configuration's object type.</summary>
        public static string GetMediaType(IDataObject configuration)
        {
            return configuration == null ? null : configuration.Type;
        }
    }
}
