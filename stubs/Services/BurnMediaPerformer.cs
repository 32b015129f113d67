// Stand-in for the platform's disc burner (the BurnMedia performer of the removable-media service): "burns" by copying the composed image folder to the drive's folder; a drive that holds a written medium waits (hangs) for the next one until resumed.
using System;
using System.IO;
using System.Threading;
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
    /// the status and reason. A drive that holds a written medium (files in its folder, e.g. the first disc of a spanned
    /// export) hangs, sub-status Swiching, for the next medium until Resume: the written medium is taken out (its folder
    /// kept as FOLDER-LABEL) and a blank one put in; a cancel or abort of the hanging burn ends it Cancelled.
    /// </summary>
    public class BurnMediaPerformer : Performer, ISubtaskProgressEvent, Zentevik.EvvaVex.Public.Interfaces.Job.IResume
    {
        private const uint HomeDirTag = 0x30011024u, StorageIdTag = 0x30011E03u;
        private const int BurnFailed = 1;

        private string[] files;
        private string image, drive;
        private bool resumed;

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
            if (Directory.Exists(drive) && Directory.GetFileSystemEntries(drive).Length > 0)
                WaitForNextMedium();
        }

        private void WaitForNextMedium()
        {
            if (OutParameters == null) OutParameters = new Zentevik.EvvaVex.Private.Base.DataAccess.DataObject.DataObject("PerformerOutParameters");
            DAIUtil.SetInt32Value(OutParameters, DataDictionaryTags.SUBSTATUS, (int)ProgressIndicationMessages.Swiching);
            lock (this)
            {
                resumed = false;
                StartHanging();
                while (!resumed && !CancelFlag && !AbortFlag) Monitor.Wait(this);
            }
            if (resumed)
            {
                string disc = drive.TrimEnd('/', '\\'), label = disc + ".label";
                Directory.Move(drive, disc + "-" + (File.Exists(label) ? File.ReadAllText(label) : "written"));
                Directory.CreateDirectory(drive);
            }
            StopHanging();
        }

        /// <summary>The user's answer to the hang: the next medium is in.</summary>
        public void Resume(IDataObject actionToTake)
        {
            lock (this) { resumed = true; Monitor.PulseAll(this); }
        }

        public override void CancelRequest()
        {
            base.CancelRequest();
            lock (this) Monitor.PulseAll(this);
        }

        protected override void ExecuteAbort()
        {
            lock (this) Monitor.PulseAll(this);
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
