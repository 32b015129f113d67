using System;
using System.Collections;
using System.IO;
using System.Text;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;

namespace Zentevik.EvvaVex.Private.Connectivity.Utilities
{
	/// <summary>
	/// Writes data objects (or text) as readable text to a dump file, one file per Setup. The
	/// file goes to the overrule directory when one is given, else to the folder of the setting
	/// "dumpDirectory" (section DICOMAsciiDumper; default the temp folder's DICOMDump), below
	/// the optional sub directory. Context, mode and category are the codes of the callers:
	/// context 101 network, 102 DICOM media, 104 ACR-NEMA MOD, 105 multi-format; mode 201 send,
	/// 202 receive, 203 read, 204 write; category 301 meta header, 302 command set, 303 data set,
	/// 304 query result, 305 read result, 306 PDU.
	/// </summary>
	public class DICOMAsciiDumper : IDICOMAsciiDumper
	{
		private static Wall myWall = Wall.RootGetWall("DICOMAsciiDumper");
		private static int dumpCounter;

		/// <summary>Path of the dump file of the latest Setup.</summary>
		protected string dicomDumpFileName;

		private Stream dumpStream;

		public virtual void Setup(string describe, int context, int mode, int category, string overruleDirectory, string subDirectory)
		{
			Close();
			string folder = overruleDirectory;
			if (folder == null || folder.Length == 0)
				folder = Wall.GetString(myWall, "dumpDirectory", Path.Combine(Path.GetTempPath(), "DICOMDump"));
			if (subDirectory != null && subDirectory.Length > 0)
				folder = Path.Combine(folder, subDirectory);
			Directory.CreateDirectory(folder);
			dicomDumpFileName = ComputeDicomDumpFileName(folder, context, mode, category, describe);
			dumpStream = new FileStream(dicomDumpFileName, FileMode.Create, FileAccess.Write, FileShare.Read);
			if (LogEvent.unknown.isOn)
				Log.LogInfo(LogEvent.unknown, "Dumping " + describe + " to " + dicomDumpFileName);
		}

		public virtual void WriteSeparator(string separator)
		{
			byte[] bytes = Encoding.ASCII.GetBytes(separator + Environment.NewLine);
			dumpStream.Write(bytes, 0, bytes.Length);
			dumpStream.Flush();
		}

		public virtual void DumpObject(IDataObject dataObject)
		{
			DICOMObjectPrintWriter.PrintDataObjectToStream(dumpStream, dataObject);
			dumpStream.Flush();
		}

		public virtual void SetupAndDumpObject(string describe, int context, int mode, int category, string overruleDirectory, string subDirectory, IDataObject obj)
		{
			Setup(describe, context, mode, category, overruleDirectory, subDirectory);
			DumpObject(obj);
			Close();
		}

		public virtual void SetupAndDumpObjectAsVector(string describe, int context, int mode, int category, string overruleDirectory, string subDirectory, ArrayList objects)
		{
			Setup(describe, context, mode, category, overruleDirectory, subDirectory);
			if (objects != null)
			{
				DICOMObjectPrintWriter.PrintDataObjectToStream(dumpStream, objects);
			}
			Close();
		}

		public virtual void SetupAndDumpString(string describe, int context, int mode, int category, string overruleDirectory, string subDirectory, string text)
		{
			Setup(describe, context, mode, category, overruleDirectory, subDirectory);
			if (text != null)
				WriteSeparator(text);
			Close();
		}

		/// <summary>
		/// "folder/nnnn context mode description category.ext": a running number keeps the files
		/// of one process in order; characters a file name can't hold become '_'.
		/// </summary>
		protected virtual string ComputeDicomDumpFileName(string logFolder, int context, int mode, int category, string description)
		{
			int index = System.Threading.Interlocked.Increment(ref dumpCounter);
			StringBuilder name = new StringBuilder(index.ToString("D4"));
			name.Append(" ").Append(ContextString(context));
			name.Append(" ").Append(ModeString(mode));
			if (description != null && description.Length > 0)
				name.Append(" ").Append(description);
			name.Append(" ").Append(CategoryString(category));
			name.Append(GetFileExtension());
			char[] invalid = Path.GetInvalidFileNameChars();
			for (int i = 0; i < name.Length; i++)
			{
				if (Array.IndexOf(invalid, name[i]) >= 0 || name[i] == '\\' || name[i] == ':')
					name[i] = '_';
			}
			return Path.Combine(logFolder, name.ToString());
		}

		protected static string ContextString(int context)
		{
			switch (context)
			{
				case 101: return "Network";
				case 102: return "DICOMMedia";
				case 104: return "ACRNEMAMOD";
				case 105: return "MultiFormat";
				default: return context.ToString();
			}
		}

		protected static string ModeString(int mode)
		{
			switch (mode)
			{
				case 201: return "send";
				case 202: return "recv";
				case 203: return "read";
				case 204: return "write";
				default: return mode.ToString();
			}
		}

		protected static string CategoryString(int category)
		{
			switch (category)
			{
				case 301: return "MetaHeader";
				case 302: return "CmdSet";
				case 303: return "DataSet";
				case 304: return "QueryResult";
				case 305: return "ReadResult";
				case 306: return "PDU";
				default: return category.ToString();
			}
		}

		/// <summary>The extension of dump files: the setting "dumpFileExtension", default ".txt".</summary>
		protected virtual string GetFileExtension()
		{
			return Wall.GetString(myWall, "dumpFileExtension", ".txt");
		}

		private void Close()
		{
			if (dumpStream != null)
			{
				dumpStream.Close();
				dumpStream = null;
			}
		}
	}
}
