using System.IO;
using System.Text;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Public.Services.ServiceToolkit.Logging;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Access
{

    /// <summary>
    /// Dumps DICOM network objects and PDU's to log files.
    /// </summary>
    public class DICOMNetworkLogDumper : DICOMAsciiDumper
    {
        private const string Success = "SUCCESS";
        private const string Cancel = "CANCEL";
        private const string Warning = "WARNING";
        private const string Failure = "FAILURE";
        private const string CommandSet = "CmdSet";

        // at ease access...
        private IDataObject dicomObject;
        
        /// <summary>
        /// See interface documentation.
        /// </summary>
        public override void SetupAndDumpObject(string describe, int context, int mode, int category, string overruleDirectory, string subDirectory, IDataObject obj)
        {
            // Must be stored before the base call, because the base class calls
            // ComputeDicomDumpFileName, which reads this field.
            this.dicomObject = obj;
            base.SetupAndDumpObject(describe, context, mode, category, overruleDirectory, subDirectory, obj);
            LogServiceInfo(describe, category);
        }

        /// <summary>
        /// Logging DICOM PDU's using the logging constraints. Building the log file also has
        /// scenario dependency...
        /// </summary>
        public void SetupAndDumpPDU(string describe, int context, int mode, int category, string overruleDirectory,
                                    string subDirectory, string dicomPDU)
        {
            // dicomObject is not reset here, so a PDU dump can still see the object from an
            // earlier dump.
            base.SetupAndDumpString(describe, context, mode, category, overruleDirectory, subDirectory, dicomPDU);
            LogServiceInfo(describe, category);
        }

        /// <summary>
        /// Build the filename from a couple of factors:
        /// - Directory: the log folder
        /// - Generates a filename for the dump with the extension.
        ///   This is a concatenation of index, direction, description and status so that in an
        ///   explorer interface it is possible to only select certain mode, direction or
        ///   status messages.....
        /// </summary>
        protected override string ComputeDicomDumpFileName(string logFolder, int context, int mode, int category, string description)
        {
            // PDU's (category 306) and other dataset less input to console will fail -> make exception
            if (dicomObject == null && category != 306)
                return base.ComputeDicomDumpFileName(logFolder, context, mode, category, description);

            // The index is the number of files already in the folder plus one. Example: 4 existing
            // files give "5 ...". This avoids keeping a separate counter, at the cost of one
            // directory listing per dump.
            int index = 1;
            
            //to improve the performance.. reducing the HD file system access
            string[] fileNames;
            if (Directory.Exists(logFolder))
            {
                fileNames = Directory.GetFiles(logFolder);
                if (fileNames != null && fileNames.Length > 0)
                {
                    index = fileNames.Length + 1;
                } 
            }

            // The name is built as "index mode description status" plus the extension, for example
            // "5 <mode> <description> SUCCESS", so files can be filtered by any of these parts.
            StringBuilder fileName = new StringBuilder(index.ToString());

            // first part (space) direction (send/recv)
            fileName.Append(" ");
            fileName.Append(ModeString(mode));

            // space before description
            fileName.Append(" ");

            // the description, see parameter list of log macro
            fileName.Append(description);

            // space before Status String
            fileName.Append(" ");

            // The category text is the default; a DICOM object that carries a status attribute
            // replaces it with the status class.
            string statusInfo = CategoryString(category);
            // category 302: DICOM object
            if (category == 302)
            {
                // Optional parameter (only associated with dataset)
                // status of command set response
                if (dicomObject.HasAttribute(0x00000900))
                {
                    // has status, extract and append
                    statusInfo = GetCommandStatusInfo();
                }
            }

            fileName.Append(statusInfo);

            // optionally add .tmp extension
            fileName.Append(GetFileExtension());

            // A backslash separator is used, so the path follows the Windows form.
            string path = logFolder + @"\" + fileName;

            return path;
        }

        /// <summary>
        /// Log dump file path information
        /// </summary>
        private void LogServiceInfo(string description, int category)
        {
            int originatorId = LogEvent.dicomLog.OriginatorId;
            int eventId = LogEvent.dicomLog.EventId;
            // create a log event and log as Base Level info (use instead of Log service)
            // ServiceLogLevel=Base + LogEvent as Hex number required to enable these events
            string[] parameters = new string[] { description, CategoryString(category), dicomDumpFileName };
            // The reference uses the file name computed by the base class during the dump, so this
            // must run after the dump.
            string[] references = new string[] { "file:\\" + dicomDumpFileName };

            // These entries are logged only when the service log level and event are enabled in
            // the logging configuration.
            PreDefinedToolkit.Log(originatorId, eventId, parameters, null, references);

        }

        /// <summary>
        /// Build descriptive status information for class AL Retrieve or Store.
        /// </summary>
        private string GetCommandStatusInfo()
        {
            // status string indicating service..(see DICOM standard)
            ushort statusValue = DAIUtil.GetUInt16Value(dicomObject, 0x00000900);

            // returned status of association level service
            if (statusValue == 0x0000)
            {
                // 0x0000 is the only value mapped to success; 0xFE00 is checked next, before the
                // range helpers.
                return Success;
            }
            else if (statusValue == 0xFE00)
            {
                return Cancel;
            }
            else if (ConnectivityErrorSupport.IsDicomWarning(statusValue))
            {
                return Warning;
            }
            else if (ConnectivityErrorSupport.IsDicomFailure(statusValue))
            {
                return Failure;
            }
            else
            {
                // Status values that fall in no known class are labelled as a plain command set.
                return CommandSet;
            }
        }
    }
}
