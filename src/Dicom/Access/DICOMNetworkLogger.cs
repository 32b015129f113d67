/*
 * Decides once per association, from the repository configuration of the remote AE title, whether
 * DICOM network traffic is logged, then writes PDUs, command sets and data sets through
 * DICOMNetworkLogDumper into a folder made for that association. Init must run first, because it
 * fills the base folder, sub-folder, timeout and enabled flag that every Create method reads. Each
 * Create method re-checks the flag through IsDicomLoggingEnabled, which switches logging off for
 * good once the configured timeout has passed, unless the back door is on. CreateDICOMDataLog
 * reuses the command name left by the latest CreateDICOMCmdLog call, so a command set is expected
 * to be logged before its data set.
 */
using System;
using System.Text;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Access
{
    using System.Globalization;
    using Zentevik.EvvaVex.Private.Base.Utilities;
    using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
    using Zentevik.EvvaVex.Private.Base.Utilities.Config;
    using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
    using Zentevik.EvvaVex.Private.Base.Utilities.IO;
    using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
    using Zentevik.EvvaVex.Private.Connectivity.Utilities;
    using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
    using Zentevik.EvvaVex.Public.Exceptions;
    using System.IO;

    public class DICOMNetworkLogger
    {
        private const string AssociationFolderPrefix = "Assoc";
        private const string FolderSeperator = "\\";
        private const string DateTimeFormat = "yyyyMMddHHmmss";
        /// <summary>
        /// Stays null unless the configuration turns logging on and names a folder; while null,
        /// logging is on only through the back door.
        /// </summary>
        private string dicomLogBaseFolder = null;
        /// <summary>
        /// Path relative to the base folder, built by InitDICOMLogFolder, for example
        /// "SYS1\AE1\Assoc3_SCU".
        /// </summary>
        private string dicomLogSubFolder = null;
        private bool dicomLogEnabled = false;
        private bool initialized = false; //  Used by Server to differentiate the dummy association created with logging turned off.
        /// <summary>
        /// Set only by DeduceDicomCommand; null until the first command set is logged, and an
        /// unrecognised command field keeps the previous name.
        /// </summary>
        private string dicomCommand;
        // Logging stops once this configured time has passed (unless the back door is enabled).
        private DateTime dicomLoggingTimeout = DateTime.MinValue;
        // Log as long as the Log Level remains on, but only if BackDoors are enabled.
        private bool dicomLogBackdoorEnabled = LogEvent.objectDump.IsOn && SystemConstants.BackDoors;

        /// <summary>
        /// Returns the stored flag without the timeout check, so it can still read true after the
        /// timeout until a Create call runs IsDicomLoggingEnabled.
        /// </summary>
        public bool DICOMLogEnabled
        {
            get
            {
                return dicomLogEnabled;
            }
        }

        /// <summary>
        /// Runs its body once per instance; a null descriptor leaves initialized false, so a later
        /// call with a real descriptor can still set logging up.
        /// </summary>
        public void Init(IDICOMAssociateDescriptor associateDescriptor, bool isSCP)
        {
            if (initialized == false)
            {
                if (associateDescriptor != null)
                {
                    string systemID = null;
                    string aeTitle = null;
                    uint ctxID = 0x30011078;
                    // As SCP the remote end is the calling AE, as SCU it is the called AE; the
                    // chosen title selects the repository configuration and names a level of the
                    // log sub-folder.
                    if (isSCP == true)
                    {
                        ctxID = 0x30011079;
                        aeTitle = associateDescriptor.CallingAETitle;
                    }
                    else
                    {
                        aeTitle = associateDescriptor.CalledAETitle;
                    }

                    // Anything thrown in here, including a badly formatted timeout string or a
                    // folder outside the base folder, is reported as a warning and leaves logging
                    // off, while initialized still becomes true.
                    try
                    {
                        ConfigurationAccessLayer configAccess = Factory.ConfigurationAccessLayer;

                        if (configAccess != null)
                        {
                            IDataObject repConfiguration = configAccess.GetDICOMNetworkRepository(aeTitle);

                            if (repConfiguration != null)
                            {
                                systemID = this.GetSystemID(repConfiguration);
                                IDataObject dicomLogConfig = DAIUtil.GetDataObjectValue(repConfiguration, ctxID);

                                if (dicomLogConfig != null)
                                {
                                    string isDicomLogEnabled = ConfigUtil.GetConfigStringValue(dicomLogConfig, 0x30011067, false);

                                    string baseFolder = ConfigUtil.GetConfigStringValue(dicomLogConfig, 0x30011068, false);

                                    string dateTimeStr = ConfigUtil.GetConfigStringValue(dicomLogConfig, 0x300114EA, false);
                                    // The text must match yyyyMMddHHmmss exactly; the parsed value
                                    // is later compared against DateTime.UtcNow, so it is read as
                                    // a UTC time.
                                    if (!string.IsNullOrEmpty(dateTimeStr))
                                    {
                                        // Safety net, in case if the client does not reset the Log level (when not expected)
                                        // Don't want the server to write logs for a long time.
                                        dicomLoggingTimeout = DateTime.ParseExact(dateTimeStr, DateTimeFormat, CultureInfo.InvariantCulture);
                                    }


                                    // Matching is case-insensitive, so "true" or "True" also
                                    // enable logging; any other value, including a missing one,
                                    // leaves the base folder null.
                                    if (isDicomLogEnabled != null && String.Compare(isDicomLogEnabled, "TRUE", true, CultureInfo.InvariantCulture) == 0)
                                    {
                                        dicomLogBaseFolder = baseFolder;
                                        if (baseFolder == null)
                                        {
                                            Log.LogWarning(LogEvent.objectDump, "Ignoring the DICOM Logging setting as DICOM Logging is Turned on, but the Log Folder is not configured!!");
                                        }
                                    }
                                }
                            }
                        }


                        // With a base folder and no timeout, logging is on; with a base folder and
                        // a timeout already in the past, it is off; with the back door on, it is
                        // on whatever the folder or timeout.
                        dicomLogEnabled = dicomLogBackdoorEnabled || (dicomLogBaseFolder != null && (dicomLoggingTimeout == DateTime.MinValue || dicomLoggingTimeout > DateTime.UtcNow));
                        if (dicomLogEnabled == true)
                        {
                            this.InitDICOMLogFolder(dicomLogBaseFolder, systemID, aeTitle, isSCP);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.LogWarning(LogEvent.objectDump, "Turning off DICOM Logging due to an Exception. ", ex);
                        dicomLogEnabled = false;
                    }

                    initialized = true;
                }
            }
        }

        /// <summary>
        /// Hands the PDU text to the dumper under pduType as its name; failures never reach the
        /// caller, and the warning is written only while objectDump is on.
        /// </summary>
        public void CreateDICOMPDULog(string pduType, string pdu, int mode)
        {
            if (IsDicomLoggingEnabled() == false)
            {
                return;
            }

            try
            {
                DICOMNetworkLogDumper networkDumper = new DICOMNetworkLogDumper();
                networkDumper.SetupAndDumpPDU(pduType, 101, mode, 306, dicomLogBaseFolder, dicomLogSubFolder, pdu);
            }
            catch (Exception ex)
            {
                if (LogEvent.objectDump.IsOn)
                {
                    Log.LogWarning(LogEvent.objectDump, "Unable to Create DICOM Log ", ex);
                }
            }
        }

        public void CreateDICOMCmdLog(IDataObject dicomCmdSet, int mode)
        {
            if (IsDicomLoggingEnabled() == false)
            {
                return;
            }

            // Runs outside the try block, so anything it throws reaches the caller instead of
            // being logged as a warning.
            this.DeduceDicomCommand(dicomCmdSet);
            try
            {
                DICOMNetworkLogDumper networkDumper = new DICOMNetworkLogDumper();
                networkDumper.SetupAndDumpObject(dicomCommand, 101, mode, 302, dicomLogBaseFolder, dicomLogSubFolder, dicomCmdSet);
            }
            catch (Exception ex)
            {
                if (LogEvent.objectDump.IsOn)
                {
                    Log.LogWarning(LogEvent.objectDump, "Unable to Create DICOM Log ", ex);
                }
            }
        }

        /// <summary>
        /// Names the dump after the command stored by the last CreateDICOMCmdLog call; before any
        /// such call that name is null.
        /// </summary>
        public void CreateDICOMDataLog(IDataObject dicomDataSet, int mode)
        {
            if (IsDicomLoggingEnabled() == false)
            {
                return;
            }

            try
            {
                DICOMNetworkLogDumper networkDumper = new DICOMNetworkLogDumper();
                networkDumper.SetupAndDumpObject(dicomCommand, 101, mode, 303, dicomLogBaseFolder, dicomLogSubFolder, dicomDataSet);
            }
            catch (Exception ex)
            {
                if (LogEvent.objectDump.IsOn)
                {
                    Log.LogWarning(LogEvent.objectDump, "Unable to Create DICOM Log ", ex);
                }
            }
        }

        /// <summary>
        /// Rebuilds the data set from the stored file, then delegates to the object overload, which
        /// checks the enabled flag again; a null fileName yields a null data set that is passed on.
        /// </summary>
        public void CreateDICOMDataLog(string fileName, int mode, string transferSyntax)
        {
            if (IsDicomLoggingEnabled() == false)
            {
                return;
            }

            try
            {
                IDataObject dataSetFromFile = CreateDataSetFromFile(fileName, transferSyntax);
                this.CreateDICOMDataLog(dataSetFromFile, mode);
            }
            catch (Exception ex)
            {
                if (LogEvent.objectDump.IsOn)
                {
                    Log.LogWarning(LogEvent.objectDump, "Unable to Create DICOM Log ", ex);
                }
            }
        }

        /// <summary>
        /// Prefers the system ID on the parent network object and falls back to the repository's
        /// own value; returns null when the configuration is not hierarchical.
        /// </summary>
        private string GetSystemID(IDataObject repConfiguration)
        {
            string systemID = null;
            IHierarchicalDataObject hierarchical = repConfiguration as IHierarchicalDataObject;
            if (hierarchical != null)
            {
                IDataObject network = hierarchical.Parent;
                systemID = DAIUtil.GetStringValue(network, 0x30011065);
                //  System ID will be missing in Association Acceptors
                if (systemID == null)
                {
                    systemID = DAIUtil.GetStringValue(repConfiguration, 0x300114D7);
                }
            }

            return systemID;
        }

        /// <summary>
        /// Example: base "D:\Logs", systemID "SYS1", aeTitle "AE1" give aeFolder
        /// "D:\Logs\SYS1\AE1\"; with Assoc1_SCU and Assoc2_SCP present the count starts at 2,
        /// "Assoc2*" matches so it moves to 3, "Assoc3*" matches nothing, and the sub-folder
        /// becomes "SYS1\AE1\Assoc3_SCU".
        /// </summary>
        private void InitDICOMLogFolder(string baseFolder, string systemID, string aeTitle, bool isSCP)
        {
            StringBuilder subFolder = new StringBuilder();

            if (systemID != null)
            {
                subFolder.Append(systemID);
            }

            if (aeTitle != null)
            {
                subFolder.Append(FolderSeperator);
                subFolder.Append(aeTitle);
                subFolder.Append(FolderSeperator);
            }

            // A null systemID or aeTitle simply drops that level from the path.
            string aeFolder = baseFolder + FolderSeperator + subFolder.ToString();

            // Parts such as ".." in the system ID or AE title could resolve the path to somewhere
            // outside the base folder; the exception is caught by Init, which then disables
            // logging.
            if (!IsWithinFolder(baseFolder, aeFolder))
            {
                throw new ArgumentException("The DICOM Log Folder for the AE Title is outside the configured Log Folder.", "aeTitle");
            }

            if (!Directory.Exists(aeFolder))
            {
                Directory.CreateDirectory(aeFolder, FileUtil.DirSecurityForEveryoneWithFullControl);
            }

            // Starting from the number of existing association folders skips most taken numbers in
            // one step; the loop below handles any remaining clashes.
            string[] assocFolders = Directory.GetDirectories(aeFolder, AssociationFolderPrefix + "*");
            int assocFolderCount = 1;
            if (assocFolders != null && assocFolders.Length > 0)
            {
                assocFolderCount = assocFolders.Length;
            }

            bool foundAssocFolder = false;

            // System Clock can be turned back, so it is better to be safe by checking if the folder already exists
            while (foundAssocFolder == false)
            {
                // The wildcard also matches longer numbers, so "Assoc2*" finds "Assoc20_SCP" too
                // and moves the count on even if "Assoc2" itself is free.
                string[] foundFolders = Directory.GetDirectories(aeFolder, AssociationFolderPrefix + assocFolderCount + "*");
                if (foundFolders != null && foundFolders.Length > 0)
                {
                    assocFolderCount++;
                }
                else
                {
                    foundAssocFolder = true;
                    subFolder.Append(AssociationFolderPrefix + assocFolderCount);

                    if (isSCP == true)
                    {
                        subFolder.Append("_SCP");
                    }
                    else
                    {
                        subFolder.Append("_SCU");
                    }
                }
            }

            dicomLogSubFolder = subFolder.ToString();
        }

        /// <summary>
        /// Appending the separator before resolving keeps "D:\Logs2" from passing as inside
        /// "D:\Logs"; the prefix test ignores case.
        /// </summary>
        private static bool IsWithinFolder(string baseFolder, string folder)
        {
            string basePath = Path.GetFullPath(baseFolder + FolderSeperator);
            string fullPath = Path.GetFullPath(folder);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The meta header is read first so the returned stream is positioned at the data set,
        /// which is then decoded with the given transfer syntax; both objects get the DICOM
        /// dictionary before reading.
        /// </summary>
        private IDataObject CreateDataSetFromFile(string fileName, string transferSyntax)
        {
            IDataObject dataSet = null;
            if (fileName != null)
            {
                IDataObject metaHeader = (IDataObject)Broker.CreateInstance("IDataObject", "DICOM");
                metaHeader.Init(null);
                ((ISetDictionary)metaHeader).Dictionary = DAIDictionaryUtil.DICOMDictionary;
                IByteInputStream byteInputStream = DICOMCopyUtils.ReadMetaHeaderAndStream(fileName, metaHeader);

                dataSet = (IDataObject)Broker.CreateInstance("IDataObject", "DICOM");
                dataSet.Init(null);
                ((ISetDictionary)dataSet).Dictionary = DAIDictionaryUtil.DICOMDictionary;
                DICOMCopyUtils.ReadDataSet(transferSyntax, byteInputStream, false, dataSet);

            }
            return dataSet;
        }

        /// <summary>
        /// Turning off here is one-way: once the timeout has passed, no later call turns logging
        /// back on for this instance.
        /// </summary>
        private bool IsDicomLoggingEnabled()
        {
            if (dicomLogEnabled == true && dicomLogBackdoorEnabled == false && dicomLoggingTimeout != DateTime.MinValue && dicomLoggingTimeout < DateTime.UtcNow)
            {
                dicomLogEnabled = false;
            }

            return dicomLogEnabled;
        }

        private void DeduceDicomCommand(IDataObject cmdSet)
        {
            // The DICOM Command Field; the response form of each command sets the 0x8000 bit, so a
            // request and its response map to the same name below.
            uint command = DAIUtil.GetUInt16Value(cmdSet, 0x00000100);                                 // Command Field

            switch (command)
            {
                case 0x0030:
                case 0x8030:
                    dicomCommand = "C-ECHO";
                    break;
                case 0x0001:
                case 0x8001:
                    dicomCommand = "C-STORE";
                    break;
                case 0x0020:
                case 0x8020:
                    dicomCommand = "C-FIND";
                    break;
                case 0x0021:
                case 0x8021:
                    dicomCommand = "C-MOVE";
                    break;
                case 0x0010:
                case 0x8010:
                    dicomCommand = "C-GET";
                    break;
                case 0x0130:
                case 0x8130:
                    dicomCommand = "N-ACTION";
                    break;
                case 0x0140:
                case 0x8140:
                    dicomCommand = "N-CREATE";
                    break;
                case 0x0150:
                case 0x8150:
                    dicomCommand = "N-DELETE";
                    break;
                case 0x0100:
                case 0x8100:
                    dicomCommand = "N-EVENT-REPORT";
                    break;
                case 0x0110:
                case 0x8110:
                    dicomCommand = "N-GET";
                    break;
                case 0x0120:
                case 0x8120:
                    dicomCommand = "N-SET";
                    break;
            }
        }
    }
}
