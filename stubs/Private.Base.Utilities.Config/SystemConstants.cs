// Stand-in for the platform's system constants: line end, path separator and the platform's folders (below the system temp folder here).
using System;
using System.IO;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Config
{
    public static class SystemConstants
    {
        public static readonly string eol = Environment.NewLine;
        /// <summary>The path separator: the platform's own backslash on every thread (MONO_IOMAP=all makes it work in paths
        /// here), so that file IDs on a medium are its components, the values of the multi-valued ReferencedFileID.</summary>
        public static readonly string fileSeparator = "\\";
        /// <summary>Whether DICOM that breaks the standard is read as far as possible by default (off: it is rejected).</summary>
        public static readonly bool AllowIllegalDICOM = false;
        public static readonly string tempPath = Path.Combine(Path.GetTempPath(), "EvvaVex") + Path.DirectorySeparatorChar;
        /// <summary>Folder where the platform keeps data across runs (caches): "Persistency" below tempPath.</summary>
        public static readonly string persistencyPath = Path.Combine(tempPath, "Persistency") + Path.DirectorySeparatorChar;
        /// <summary>Whether service back doors (such as object dumps on log events) are open: the root setting "BackDoors", default off.</summary>
        public static readonly bool BackDoors = Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping.Wall.RootGetBoolean("BackDoors", false);
        /// <summary>Root setting names: whether DICOM repositories make their bulk data in shared or in managed memory by default.</summary>
        public const string DicomRepositoryDefaultUseSharedMem = "DicomRepositoryDefaultUseSharedMem";
        public const string DicomRepositoryDefaultUseManagedMem = "DicomRepositoryDefaultUseManagedMem";
        /// <summary>Tags of DICOM attributes the code names.</summary>
        public const int attribute_TransferSyntaxUID = 0x00020010;
        public const int attribute_PatientID = 0x00100020;
        public const int attribute_StudyInstanceUID = 0x0020000D;
        public const int attribute_SeriesInstanceUID = 0x0020000E;
        public const int attribute_NumberOfFrames = 0x00280008;
        public const int attribute_PixelData = 0x7FE00010;
    }
}
