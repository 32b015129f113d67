// Stand-in for the platform's disc burner (the BurnMedia performer of the removable-media service): "burns" by copying the composed image folder to the drive's folder.
using System;
using System.IO;
using Zentevik.EvvaVex.Private.Base.Job.Performer;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Interfaces.RemovableMediaEvents;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;

namespace Zentevik.EvvaVex.Services
{
    /// <summary>
    /// In-params: the removable-media repository (TARGETREPOSITORY), the virtual repository whose store (or home folder)
    /// holds the composed image (VIRTUALREPOSITORYID), the disc label (BURNMEDIALABEL). The image's files are copied into the
    /// drive's folder (its home dir; a drive name "E:" is the folder of the setting Devices.E), the label is kept
    /// beside it (FOLDER.label). One subtask per file; the out-params give the sub-status IsCompleted, or on failure
    /// the status and reason.
    /// </summary>
    public class BurnMediaPerformer : Performer, ISubtaskProgressEvent
    {
        private const uint HomeDirTag = 0x30011024u, StorageIdTag = 0x30011E03u;
        private const int BurnFailed = 1;

        private string[] files;
        private string image, drive;

        public event SubtaskProgressEventHandler SubtaskProgressChanged;

        protected override void InitializeSteps()
        {
            if (!VerifyInParametersOk())
                return;
            ConfigurationAccessLayer cal = Factory.ConfigurationAccessLayer;
            IDataObject target = cal.GetRepositoryDefinition(DAIUtil.GetStringValue(InParameters, DataDictionaryTags.TARGETREPOSITORY));
            IDataObject composed = cal.GetRepositoryDefinition(DAIUtil.GetStringValue(InParameters, DataDictionaryTags.VIRTUALREPOSITORYID));
            // The composed image is the store of the virtual repository's storage id (setting QStore.ID), else its home dir.
            string storageId = composed != null ? DAIUtil.GetStringValue(composed, StorageIdTag) : null;
            image = storageId != null ? Wall.RootGetString("QStore", storageId, null) : composed != null ? DAIUtil.GetStringValue(composed, HomeDirTag) : null;
            drive = target != null ? FolderOf(DAIUtil.GetStringValue(target, HomeDirTag)) : null;
            if (image == null || drive == null || !Directory.Exists(image))
            {
                Failed();
                return;
            }
            files = Directory.GetFiles(image, "*", SearchOption.AllDirectories);
            SetCompletion(files.Length);
        }

        /// <summary>Writes one file of the image onto the disc.</summary>
        protected override void ExecuteStep()
        {
            string file = files[Progress];
            string copy = Path.Combine(drive, file.Substring(image.TrimEnd('/', '\\').Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy, true);
            SubtaskProgressEventHandler handler = SubtaskProgressChanged;
            if (handler != null) handler(this, Progress + 1, copy, 1.0f);
        }

        protected override void AdjustOutParameters()
        {
            base.AdjustOutParameters();
            if (files == null || Progress < files.Length || AbortFlag || CancelFlag) return;
            File.WriteAllText(drive.TrimEnd('/', '\\') + ".label", DAIUtil.GetStringValue(InParameters, DataDictionaryTags.BURNMEDIALABEL) ?? "");
            DAIUtil.SetInt32Value(OutParameters, DataDictionaryTags.SUBSTATUS, (int)ProgressIndicationMessages.IsCompleted);
        }

        private void Failed()
        {
            FailExecution(BurnFailed);
            DAIUtil.SetInt32Value(OutParameters, DataDictionaryTags.STATUS, BurnFailed);
            DAIUtil.SetInt32Value(OutParameters, DataDictionaryTags.COMPREASON, BurnFailed);
        }

        private static string FolderOf(string deviceName)
        {
            if (deviceName == null) return null;
            string name = deviceName.Trim().TrimEnd('\\', '/');
            if (name.Length == 2 && name[1] == ':' && char.IsLetter(name[0]))
                return Wall.RootGetString("Devices", name.Substring(0, 1).ToUpperInvariant(), null);
            return deviceName;
        }
    }
}
