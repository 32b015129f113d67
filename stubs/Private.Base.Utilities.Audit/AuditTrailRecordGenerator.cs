// Stand-in for the platform's audit record generator: collects the action, the outcome and the patients/studies/instances of the objects it was shown, and makes one audit record object (of the message type given) from them.
using System.Collections;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Audit
{
    public class AuditTrailRecordGenerator
    {
        /// <summary>Record tags: action, outcome, local host, participant objects (patient id, study uid, sop instance uid).</summary>
        public const uint ObjectActionTag = 0x30019001u;
        public const uint EventOutcomeIndicatorTag = 0x30019002u;
        public const uint LocalHostNameTag = 0x30019003u;
        public const uint ParticipantObjectTag = 0x30019004u;
        public const uint PatientIDTag = 0x00100020u;
        public const uint StudyInstanceUIDTag = 0x0020000Du;
        public const uint SOPInstanceUIDTag = 0x00080018u;
        public const uint RemoteNodeTag = 0x30019005u;
        public const uint MediaIDTag = 0x30019006u;
        public const uint MediaTypeTag = 0x30019007u;

        private readonly string auditMessageType;
        private readonly ArrayList participants = new ArrayList();
        private string objectAction;
        private int eventOutcomeIndicator = AuditTrailUtil.SUCCESS;
        private string localHostName = AuditTrailUtil.LocalNodeHostName;
        private IDataObject rNodeConfigParameters;
        private string mediaID;
        private string mediaType;

        public AuditTrailRecordGenerator(string auditMessageType)
        {
            this.auditMessageType = auditMessageType;
        }

        public string ObjectAction
        {
            get { return objectAction; }
            set { objectAction = value; }
        }

        public int EventOutcomeIndicator
        {
            get { return eventOutcomeIndicator; }
            set { eventOutcomeIndicator = value; }
        }

        public string LocalHostName
        {
            get { return localHostName; }
            set { localHostName = value; }
        }

        /// <summary>The configuration (or accepted association) of the remote node the record is about.</summary>
        public IDataObject RNodeConfigParameters
        {
            get { return rNodeConfigParameters; }
            set { rNodeConfigParameters = value; }
        }

        /// <summary>Notes the medium the record is about.</summary>
        public void SetMediaParameters(string mediaID, string mediaType)
        {
            this.mediaID = mediaID;
            this.mediaType = mediaType;
        }

        /// <summary>Notes the object and, below it, every object of its hierarchy that names an instance.</summary>
        public void ExtractAttributesInHierarchy(IHierarchicalDataObject dataObject)
        {
            if (dataObject == null)
                return;
            ExtractAttributesFromObject(dataObject);
            if (dataObject.Children == null)
                return;
            foreach (object child in dataObject.Children)
            {
                IHierarchicalDataObject hierarchical = child as IHierarchicalDataObject;
                if (hierarchical != null)
                    ExtractAttributesInHierarchy(hierarchical);
            }
        }

        /// <summary>Notes the patient, study and instance the object names, the object being pushed under the parent with the sequence number (0: top); the parent's attributes were noted when it was pushed.</summary>
        public void ExtractAttributesFromObject(IDataObject dataObject, int parentSequenceNumber)
        {
            ExtractAttributesFromObject(dataObject);
        }

        /// <summary>Notes the patient, study and instance a DICOM data set names.</summary>
        public void ExtractAttributesFromDICOMdataObject(IDataObject dataObject)
        {
            ExtractAttributesFromObject(dataObject);
        }

        /// <summary>Notes the patient, study and instance the object names (when it names any).</summary>
        public void ExtractAttributesFromObject(IDataObject dataObject)
        {
            if (dataObject == null)
                return;
            string[] patient = dataObject.GetString(PatientIDTag);
            string[] study = dataObject.GetString(StudyInstanceUIDTag);
            string[] instance = dataObject.GetString(SOPInstanceUIDTag);
            if (patient == null && study == null && instance == null)
                return;
            IDataObject participant = new DataObject("AuditParticipantObject");
            if (patient != null) participant.SetString(PatientIDTag, 0, -1, patient);
            if (study != null) participant.SetString(StudyInstanceUIDTag, 0, -1, study);
            if (instance != null) participant.SetString(SOPInstanceUIDTag, 0, -1, instance);
            participants.Add(participant);
        }

        /// <summary>The audit record: message type, action, outcome, local host and the noted objects.</summary>
        public IDataObject[] ConstructAuditTrailRecords()
        {
            IDataObject record = AuditTrailUtil.CreateAuditDataObject(auditMessageType);
            if (objectAction != null)
                record.SetString(ObjectActionTag, 0, -1, new string[] { objectAction });
            record.SetInt32(EventOutcomeIndicatorTag, 0, -1, new int[] { eventOutcomeIndicator });
            if (localHostName != null)
                record.SetString(LocalHostNameTag, 0, -1, new string[] { localHostName });
            if (rNodeConfigParameters != null)
                record.SetDataObject(RemoteNodeTag, 0, -1, new IDataObject[] { rNodeConfigParameters });
            if (mediaID != null)
                record.SetString(MediaIDTag, 0, -1, new string[] { mediaID });
            if (mediaType != null)
                record.SetString(MediaTypeTag, 0, -1, new string[] { mediaType });
            if (participants.Count > 0)
                record.SetDataObject(ParticipantObjectTag, 0, -1, (IDataObject[])participants.ToArray(typeof(IDataObject)));
            return new IDataObject[] { record };
        }
    }
}
