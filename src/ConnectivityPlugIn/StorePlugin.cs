using System.Collections.Generic;
using System.IO;
using System;
using System.Text;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.IO;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;

using Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Media;

namespace Zentevik.EvvaVex.Private.Connectivity.ConnectivityPlugIn
{
    /// <summary>
    /// Saves media files into a DICOM subfolder of a home directory. File names are a record-type
    /// prefix plus a four-digit counter. The counter is static, so all instances share it.
    /// </summary>
    public class StorePlugin : IDICOMFileStore, IContextData
    {  
        const string defaultPath = "c:\\DicomMedia\\target_on_server\\";
        /// <summary>
        /// The counter is shared by every instance without locking, so concurrent writers could get
        /// the same number.
        /// </summary>
        static int curFileNum = 0;
        static bool resetCurFileNum = true;
        static Wall myWall = Wall.RootGetWall("StorePlugin");
        static bool returnAbsolutePath = Wall.GetBoolean(myWall, "returnAbsolutePath", false);
        
        private  IDataObject contextData;
        private Stream fileStream = null;

        private string cachedHomeDir = null;

        //Return the Path where stream has to be written 
        private string CreateOutputPath(IDictionary<int, string> indicativeFileInfo)
        {
            // The previous cached value is still in the field when GetHomeDirectory compares
            // against it, and is replaced only after that comparison.
            cachedHomeDir = GetHomeDirectory();

            // Create homeDirectory if it doesnot Exist
            CreateHomeDir(cachedHomeDir);

            StringBuilder outputFilePath = new StringBuilder(cachedHomeDir);
            outputFilePath.Append("DICOM\\");
            // This indexer throws KeyNotFoundException when the key is absent. GetWritableStream
            // catches that and returns null.
            string relativePath = indicativeFileInfo[524310]; // file path from DICOMDIR for Mediabased Image        

            string recordType = null;
            //get the record type ie, if file is Image , presentation or others from DICOMDIR
            if (relativePath != null)
            {
                DICOMDIRRecordTypes dicomdirRecords = new DICOMDIRRecordTypes();
                string[] dicomdirInfo = dicomdirRecords.GetDicomDirRecordInfo(relativePath);
                // Index 1 of the returned record info is taken as the record type. The names below
                // depend on that position.
                if (dicomdirInfo != null)
                    recordType = dicomdirInfo[1];
            }

            //append the record type to the file name: IMG/PS/SR/others
            if (recordType == null)
                outputFilePath.Append("FF_");
            else if (recordType.Equals("IMAGE"))
                outputFilePath.Append("IM_");
            else if (recordType.Equals("PRESENTATION"))
                outputFilePath.Append("PS_");
            else if (recordType.Equals("SR DOCUMENT"))
                outputFilePath.Append("SR_");
            else if (recordType.Equals("KEY OBJECT DOC"))
                outputFilePath.Append("KS_");
            else
                outputFilePath.Append("XX_");
                       
           
            // Numbers are padded to four digits. Past 9999 the name simply grows longer, for
            // example 10000.
            int numberAt = outputFilePath.Length;
            outputFilePath.Append((curFileNum + 1).ToString("0000"));       
           
            curFileNum++;
            // A number whose file is there (a restart counts the files, and deleted ones leave gaps) is passed over.
            while (File.Exists(outputFilePath.ToString()))
                outputFilePath.Remove(numberAt, outputFilePath.Length - numberAt).Append((++curFileNum).ToString("0000"));

            string finalPath = outputFilePath.ToString();
            string dir = Path.GetDirectoryName(finalPath);

            // If directory does not exist, create it.
            if (!Directory.Exists(dir))
            {
                // The DICOM subfolder, like the home folder made in CreateHomeDir, uses default
                // security: it inherits the home folder's access rules.
                Directory.CreateDirectory(dir);
            }
            return finalPath;
        }

        private string GetHomeDirectory()
        {
            string configuredPath = null;
            if (contextData != null)
                configuredPath = DAIUtil.GetStringValue(ContextData, 0x30011024); // local storage path in data object                 

            if (configuredPath == null)
            {
                configuredPath = defaultPath;
                // Taken both when no context data is set and when the path attribute is missing.
                Log.LogWarning(LogEvent.storePlugin, "Default path not configured , fallback :" + defaultPath);
            }

            // A trailing separator is added so the path compares the same as the cached value, and
            // so that appending "DICOM\\" builds a valid path.
            if (!configuredPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                configuredPath = configuredPath + Path.DirectorySeparatorChar;

            //set a flag, if the home directoty changes
            if (!string.IsNullOrEmpty(configuredPath) && !string.IsNullOrEmpty(cachedHomeDir) && string.Compare(configuredPath, cachedHomeDir, StringComparison.InvariantCultureIgnoreCase) != 0)
                resetCurFileNum = true;

            return configuredPath;
        }

        private void CreateHomeDir(string homeDir)
        {
            if (!Directory.Exists(homeDir))
            {
                Directory.CreateDirectory(homeDir);
                // A new home directory restarts numbering at 1.
                curFileNum = 0;
            }
            else
            {
                if (resetCurFileNum)
                {
                    // The counter restarts from the number of files in the home directory and its
                    // subfolders, the DICOM subfolder the files are written into among them. Any
                    // unrelated file there still moves the starting number.
                    string[] listing = Directory.GetFiles(homeDir, "*", SearchOption.AllDirectories);
                    int fileCount = 0;
                    if (listing != null)
                        fileCount = listing.Length;
                    if (curFileNum != fileCount)
                        curFileNum = fileCount;
                    resetCurFileNum = false;
                }
            }
        }      

        public Stream GetWritableStream(IDictionary<int, string> indicativeFileInfo, out string actualFilePath)
        {
            actualFilePath = null;
            try
            {
                Log.LogDebug(LogEvent.storePlugin, "Request to create a file arrived");
                string outputFilePath = CreateOutputPath(indicativeFileInfo);
                if (returnAbsolutePath)
                    actualFilePath = outputFilePath;
                else
                    actualFilePath = outputFilePath.Substring(GetHomeDirectory().Length);

                fileStream = FileUtil.GetFullAccessStreamForWrite(outputFilePath);

                Log.LogDebug(LogEvent.storePlugin, "File Created :" + actualFilePath);
                Log.LogDebug(LogEvent.storePlugin, " FileName : " + actualFilePath + " FileSize: " + fileStream.Length + " bytes");               
            }
            catch (Exception ex)
            {
                Log.LogFailed(LogEvent.storePlugin, "Error while Creating file ", ex);
                fileStream = null;
            }
            // After a failure this returns null, never the stream of an earlier file.
            return fileStream;
        }

        /// <summary>
        /// Finishing a file needs no work here. The name passes through unchanged.
        /// </summary>
        public string FinalizeStream(string fileName)
        {
            return fileName;
        }

        public IDataObject ContextData
        {
            get
            {
                return contextData;
            }
            set
            {
                contextData = value;
            }
        }

    }
}
