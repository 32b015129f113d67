/*
 * Runs three command-line jobs over DICOM files; each returns 0 or throws, and reports what it did
 * on the given writer. Export opens a multi-format sink from a config repository and either pushes
 * a Series, Image and Frame tree to it or stores each file whole, then lists the file names the
 * sink recorded. Both export paths read files through Load, which types each extracted composite
 * as Image. Anonymize reads a file through a DICOM file connection, passes its data set to
 * AnonymizeController and writes the result under the input's meta header. Extract prints the
 * extracted tags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.Piim;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.MultiFormat;
using Zentevik.EvvaVex.Private.Connectivity.MultiFormat;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace ConnectivityHost
{
    /// <summary>
    /// The export and anonymization jobs:
    ///   export SINK FILE...            write the DICOM files through the multi-format sink SINK (a repository of the config:
    ///                                  its broker context names the format); a movie sink gets the files as one series,
    ///                                  a multi-frame image with its frames below it (a movie of its own)
    ///   anonymize IN OUT [INPARAMS]    anonymize the data set of IN through AnonymizeController, write OUT
    ///   extract FILE [TAG...]          the given tags (all without any) of a DICOM file through DICOMTagExtractor
    /// </summary>
    public static class ExportJobs
    {
        private const uint BrokerContextTag = 0x30011004u;
        private const uint FileNameTag = 0x30012023u;
        private const uint PixelDataTag = 0x7FE00010u;

        public static int Export(HostConfig config, List<string> args, TextWriter output)
        {
            IDataObject sinkConfig = config.Repository(args[1]);
            var sink = new MultiFormatSink();
            sink.Init(sinkConfig);
            var connection = sink.ConnectToSink();
            // The sink repository must carry a broker context: one ending in _AVI selects the push
            // path, and any other selects the store path.
            if (DAIUtil.GetStringValue(sinkConfig, BrokerContextTag).EndsWith("_AVI", StringComparison.Ordinal))
            {
                IDataObject series = DataItemsFactoryUtil.CreateDataObject(null, null, "DEFAULT");
                series.Init("Series");
                connection.PushObject(series, 0, 0);
                // pushed counts the objects pushed so far, starting at 1 for the series. Each
                // image takes the next number and its frames the numbers after it. Example: the
                // series is 1, a three-frame image is 2 with frames 3 to 5, and the next file's
                // image is 6.
                for (int i = 2, pushed = 1; i < args.Count; i++)
                {
                    IDataObject image = Load(args[i]);
                    int frames = MultiFrameUtils.GetNrOfFrames(image, false), imageIndex = ++pushed;
                    // A frame count below 2 leaves pixels null, so a single-frame image keeps its
                    // pixel data and gets no Frame children.
                    IBulkData pixels = frames > 1 ? DAIUtil.GetBulkDataValue(image, PixelDataTag) : null;
                    if (pixels != null)
                    {
                        // As a transfer hands a multi-frame image: the image without its pixel data, each frame below it.
                        ((IPkgDataObject)image).Type = "MFImage";
                        ((IDataObjectModify)image).RemoveAttribute(image.GetAttribute(PixelDataTag));
                    }
                    connection.PushObject(image, 1, 1);   // each image under the series, the first object pushed
                    var frameCodec = new DORLELIOFrameCodec();
                    for (uint frame = 1; pixels != null && frame <= frames; frame++, pushed++)
                    {
                        IDataObject frameObject = DataItemsFactoryUtil.CreateDataObject("Frame", null, "DEFAULT");
                        // Each frame takes its slice of the shared pixel bulk data by its number,
                        // counted from 1 up to the frame count.
                        frameCodec.SetFramePixelData(frameObject, MultiFrameUtils.GetFrameSize(image), frame, frames, pixels);
                        // Frames are pushed under their image's number, not under the series.
                        connection.PushObject(frameObject, imageIndex, 1);
                    }
                }
                connection.PushObject(null, 0, 2);
            }
            else
            {
                // Other sinks take each file whole through the data-store interface; the stored
                // object returned is not used.
                for (int i = 2; i < args.Count; i++)
                {
                    IPersistentDataObject stored;
                    ((IDataStore)connection).StoreObject(Load(args[i]), null, out stored);
                }
            }
            // The sink keeps one object per written file, with the file's name under 0x30012023;
            // it is read before the connection closes.
            foreach (IDataObject written in ((IMultiFormatConnection)connection).FileNameObjectCollection)
                output.WriteLine("written " + DAIUtil.GetStringValue(written, FileNameTag));
            connection.CloseSinkConnection();
            return 0;
        }

        private static IDataObject Load(string file)
        {
            using (Stream stream = File.OpenRead(file))
            {
                // Null tags ask the extractor for every tag, as Extract does when no tag is given.
                IDataObject composite = new DICOMTagExtractor().ExtractFromDICOM(stream, null);
                ((IPkgDataObject)composite).Type = "Image";
                return composite;
            }
        }

        public static int Extract(List<string> args, TextWriter output)
        {
            uint[] tags = null;
            // Tags are hex, with or without 0x; ParseTag gets line number 0 because they come from
            // the command line.
            if (args.Count > 2)
            {
                tags = new uint[args.Count - 2];
                for (int i = 2; i < args.Count; i++) tags[i - 2] = HostConfig.ParseTag(args[i], 0);
            }
            IDataObject extracted = new DICOMTagExtractor().ExtractFromDICOM(File.OpenRead(args[1]), tags);
            foreach (uint tag in extracted.AttributeTags)
                output.WriteLine("0x" + tag.ToString("X8") + " " + DAIUtil.GetStringRepresentationOfValue(extracted, tag));
            return 0;
        }

        public static int Anonymize(List<string> args, TextWriter output)
        {
            string input = Path.GetFullPath(args[1]);
            var file = new Zentevik.EvvaVex.Private.Connectivity.Dicom.Access.DICOMFileConnection();
            file.DICOMHomeDir = Path.GetDirectoryName(input);
            IDataObjectModify meta = DicomJobs.NewObject(), dataSet = DicomJobs.NewObject();
            file.ReadDataObject(input, meta, dataSet);
            var controller = new AnonymizeController(DAIDictionaryUtil.DICOMDictionary);
            // Without an in-params file, the controller gets an empty DEFAULT data object.
            IDataObject inParams = args.Count > 3 ? HostConfig.LoadDataObject(args[3]) : DataItemsFactoryUtil.CreateDataObject(null, null, "DEFAULT");
            controller.InParamsData = inParams;
            IDataObject result = controller.AnonymizeComposite(DAIUtil.GetStringValue(dataSet, 0x00080016u), null, inParams, dataSet);
            // The meta header names the new instance.
            DAIUtil.SetStringValue(meta, 0x00020003u, DAIUtil.GetStringValue(result, 0x00080018u));
            // The home folder moves from the input's folder to the output's before writing, as in
            // DicomJobs.Run.
            file.DICOMHomeDir = Path.GetDirectoryName(Path.GetFullPath(args[2]));
            // A result that is not modifiable is copied into an object of the DICOM dictionary,
            // which WriteDataObject takes.
            var written = result as IDataObjectModify ?? (IDataObjectModify)DataItemsFactoryUtil.CopyDataObject(result, DAIDictionaryUtil.DICOMDictionary, "DICOM");
            file.WriteDataObject(Path.GetFullPath(args[2]), meta, written);
            output.WriteLine("anonymized " + args[2]);
            return 0;
        }
    }
}
