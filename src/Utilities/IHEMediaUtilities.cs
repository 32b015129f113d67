/*
 * Prepares the README and INDEX pages for exported media, along with a folder of documents that
 * goes with them. The static constructor reads configuration once. It fills a shared table that
 * maps placeholder tokens to text and works out the source folders. CopyIHEInformation copies the
 * templates into the target directory. FillTemplates then rewrites those copies in place, so it
 * has to run after the copy on the same directory. The token table and the disc counter are static
 * and shared by every call, and the table is locked while it is changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.NativeUtilities;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;


namespace Zentevik.EvvaVex.Private.Connectivity.Utilities
{
	/// <summary>
	/// Every member is static. If a required setting is missing, the type initializer throws
	/// FailException, which makes the first use of any member fail.
	/// </summary>
	public sealed class IHEMediaUtilities
	{
		/// <summary>
		/// Maps each token, written between percent signs, to its text. FillTemplate replaces every
		/// key it finds. FillTemplates changes the patients and institute entries on each call.
		/// </summary>
		private static Hashtable mappings = new Hashtable(25);
		private static ConfigurationAccessLayer configAccess = Factory.ConfigurationAccessLayer;
		private static string readmeSrcPath = null;
		private static string indexSrcPath = null;
		private static string dicomViewerExePath = null;
		/// <summary>
		/// Counts index markers across FillTemplates calls for the life of the process; no shown
		/// code resets it.
		/// </summary>
		private static int mediumIndexNumber = 0;

		/// <summary>
		/// OtherDisc forces an index marker into INDEX.HTM. LastDisc adds ":End" to a marker.
		/// </summary>
		public enum SplitConstants
		{
			OtherDisc = 1,
			LastDisc = 2
		}

		static IHEMediaUtilities()
		{
			IDataObject localSystem = configAccess.LocalSystem;

			IDataObject ihePackageSettings =
				DAIUtil.GetDataObjectValue(localSystem, 805377103u);

			StringBuilder nullValues = new StringBuilder();

			// Without the package settings there is nothing to read the source paths from, so this
			// fails at once, before the other checks.
			if (ihePackageSettings == null)
			{
				nullValues.Append("IHEMediaUtils: IHE Profile settings are null");
				throw new FailException(nullValues.ToString());
			}
			
			string vendorAddress = DAIUtil.GetStringValue(localSystem, 805377211u);

			// Each missing value is only recorded at this point, so that a single exception can
			// name every missing setting together.
			if (String.IsNullOrEmpty(vendorAddress))
				nullValues.Append("Vendor Address, ");
			else
				mappings["%applicationvendoraddress%"] = vendorAddress;

			string instituteName = DAIUtil.GetStringValue(localSystem, 805376055u);

			if (String.IsNullOrEmpty(instituteName))
				nullValues.Append("Institute name, ");
			else
				mappings["%creatinginstitute%"] = instituteName;

			string instituteAddress = DAIUtil.GetStringValue(localSystem, 805377212u);

			if (String.IsNullOrEmpty(instituteAddress))
				nullValues.Append("Creating institute address, ");
			else
				mappings["%creatinginstituteaddress%"] = instituteAddress;

			string productName = DAIUtil.GetStringValue(localSystem, 805376057u);

			if (String.IsNullOrEmpty(productName))
				nullValues.Append("Product Name, ");
			else
				mappings["%applicationname%"] = productName;

			string sftName = DAIUtil.GetStringValue(localSystem, 131091u);

			if (String.IsNullOrEmpty(sftName))
				nullValues.Append("Implementation Version Name");
			else
				mappings["%applicationversion%"] = sftName;

			// This is built before the missing-value check. If either part is null, the
			// concatenation treats it as empty: a folder "Viewer\\" with no exe name gives
			// "Viewer\\".
			dicomViewerExePath = GetDicomViewerRelativeFolder() + GetDicomViewerExeName();

			// Trim strips the trailing separator left by the last entry: "Vendor Address, Product
			// Name, " becomes "Vendor Address, Product Name".
			if (nullValues.Length > 0)
			{
				char[] commaAndSpaceChars = {',', ' '};
				string message = nullValues.ToString().Trim(commaAndSpaceChars);
				throw new FailException(message);
			}

			// An empty setting falls back to IHEMediaResources under the install folder. The check
			// that follows guarantees a trailing backslash, so file names can be appended
			// directly.
			readmeSrcPath = DAIUtil.GetStringValue(ihePackageSettings, 805377209u);

			if (String.IsNullOrEmpty(readmeSrcPath) == true)
			{
				string installDir = NativeConfiguration.InstallDir;
				if (!installDir.EndsWith("\\"))
					readmeSrcPath = installDir + "\\IHEMediaResources\\";
				else
					readmeSrcPath = installDir + "IHEMediaResources\\";
			}
			if (readmeSrcPath.EndsWith("\\") == false)
				readmeSrcPath = readmeSrcPath + "\\";

			indexSrcPath = DAIUtil.GetStringValue(ihePackageSettings, 805377210u);

			if (String.IsNullOrEmpty(indexSrcPath) == true)
			{
				string installDir = NativeConfiguration.InstallDir;
				if (!installDir.EndsWith("\\"))
					indexSrcPath = installDir + "\\IHEMediaResources\\";
				else
					indexSrcPath = installDir + "IHEMediaResources\\";
			}
			if (indexSrcPath.EndsWith("\\") == false)
				indexSrcPath = indexSrcPath + "\\";
		}

		/// <summary>
		/// Returns null if the package settings, the viewer settings or the folder value is
		/// missing. Otherwise the folder is returned with a trailing backslash.
		/// </summary>
		private static string GetDicomViewerRelativeFolder()
		{
			string dicomViewerFolder = null;

			ConfigurationAccessLayer configAccessLayer = Factory.ConfigurationAccessLayer;
			IDataObject localSystem = configAccessLayer.LocalSystem;

			IDataObject ihePackageSettings =
				DAIUtil.GetDataObjectValue(localSystem, 805377103u);

			if (ihePackageSettings != null)
			{
				IDataObject dicomViewerSettings =
					DAIUtil.GetDataObjectValue(ihePackageSettings, 805377104u);

				if (dicomViewerSettings != null)
					dicomViewerFolder = DAIUtil.GetStringValue(dicomViewerSettings, 805377190u);
			}

			if (dicomViewerFolder != null && dicomViewerFolder.EndsWith("\\") == false)
				dicomViewerFolder = dicomViewerFolder + "\\";

			return dicomViewerFolder;
		}

		/// <summary>
		/// Returns null when the package settings are absent.
		/// </summary>
		private static string GetDicomViewerExeName()
		{
			IDataObject localSystem = configAccess.LocalSystem;

			IDataObject ihePackageSettings =
				DAIUtil.GetDataObjectValue(localSystem, 805377103u);

			string dicomViewerExeName = null;

			if (ihePackageSettings != null)
				dicomViewerExeName = DAIUtil.GetStringValue(ihePackageSettings, 805377213u);

			return dicomViewerExeName;
		}

		/// <summary>
		/// Both templates must exist, or FailException is thrown before anything is copied.
		/// FileInfo.CopyTo without overwrite throws if README.TXT, INDEX.HTM or a document already
		/// exists in the target. Read-only is cleared on every copy so that FillTemplates can write
		/// the files back.
		/// </summary>
		public static void CopyIHEInformation(string virtualRepositoryHomeDir)
		{
			if (virtualRepositoryHomeDir.EndsWith("\\") == false)
				virtualRepositoryHomeDir = virtualRepositoryHomeDir + "\\";

			System.IO.FileInfo readmeSrcInfo = new System.IO.FileInfo(readmeSrcPath + "README_TEMPLATE.TXT");

			System.IO.FileInfo indexSrcInfo = new System.IO.FileInfo(indexSrcPath + "INDEX_TEMPLATE.HTM");

			if (readmeSrcInfo.Exists && indexSrcInfo.Exists)
			{
				string readmeDstFile = virtualRepositoryHomeDir + "README.TXT";

				string indexDstFile = virtualRepositoryHomeDir + "INDEX.HTM";

				readmeSrcInfo.CopyTo(readmeDstFile);

				System.IO.FileAttributes attribute = System.IO.File.GetAttributes(readmeDstFile);

				System.IO.File.SetAttributes(readmeDstFile, attribute & ~System.IO.FileAttributes.ReadOnly);

				indexSrcInfo.CopyTo(indexDstFile);

				attribute = System.IO.File.GetAttributes(indexDstFile);

				System.IO.File.SetAttributes(indexDstFile, attribute & ~System.IO.FileAttributes.ReadOnly);
			}
			else
				throw new FailException("Check the paths given for Readme.txt and Index.htm");

			string installDir = NativeConfiguration.InstallDir;

			if (!installDir.EndsWith("\\"))
				installDir += "\\";

			// The document folder always comes from the install folder, unlike the template
			// folders, which can be configured.
			string iheSrcPath = installDir + "IHEMediaResources\\IHE_PDI\\";

			System.IO.DirectoryInfo iheDocInfo = new System.IO.DirectoryInfo(iheSrcPath);

			System.IO.DirectoryInfo storageMediaInfo = new System.IO.DirectoryInfo(virtualRepositoryHomeDir);

			// CreateSubdirectory does nothing if the folder already exists.
			storageMediaInfo.CreateSubdirectory("IHE_PDI\\");

			string iheDstPath = virtualRepositoryHomeDir + "IHE_PDI\\";

			// GetFiles lists only the top level, so any subfolders of IHE_PDI are not copied.
			System.IO.FileInfo[] iheDocuments = iheDocInfo.GetFiles();

			for (int i = 0; i < iheDocuments.Length; i++)
			{
				iheDocuments[i].CopyTo(iheDstPath + iheDocuments[i].Name);

				System.IO.FileAttributes attribute = System.IO.File.GetAttributes(iheDstPath + iheDocuments[i].Name);

				System.IO.File.SetAttributes(iheDstPath + iheDocuments[i].Name, attribute & ~System.IO.FileAttributes.ReadOnly);
			}
		}

		/// <summary>
		/// Fills README.TXT and INDEX.HTM in templateDir. Each entry in patientDetails must hold at
		/// least an ID at index 0 and a name at index 1.
		/// </summary>
		public static void FillTemplates(bool splitPatientPresent, IDataObject jobInParams, string templateDir, 
			                               List<string[]> patientDetails, SplitConstants disc)
		{
			string tempInstitute = null;
			string tempInstituteAddress = null;
			
			string dicomViewerSetting = DAIUtil.GetStringValue(jobInParams, 805377188u);

			bool dicomViewerReq = true;

			// The viewer is on unless the setting is empty or equals "false" in any case, so "yes"
			// also turns it on. Anonymity, by contrast, needs exactly "true" in any case.
			if (String.IsNullOrEmpty(dicomViewerSetting) || String.Compare(dicomViewerSetting,"false",true) == 0)
				dicomViewerReq = false;

			string anonymitySetting = DAIUtil.GetStringValue(jobInParams, 805377128u);
			bool anonymityReq = !String.IsNullOrEmpty(anonymitySetting) && String.Compare(anonymitySetting, "true", true) == 0;

			if (!templateDir.EndsWith("\\"))
				templateDir += "\\";

			StringBuilder patients = new StringBuilder();

			if (patientDetails != null)
			{
				for (int i = 0; i < patientDetails.Count; i++)
				{
					string[] patiInfo = patientDetails[i];

					string pId = patiInfo[0];
					string pName = patiInfo[1];
					
					// Both parts are HTML-encoded: ["12","A&B"] gives "12, A&amp;B<br />". The
					// same text goes into README.TXT as well.
					patients.Append(System.Net.WebUtility.HtmlEncode(pId) + ", " + System.Net.WebUtility.HtmlEncode(pName) + "<br />");
				}
			}

			System.IO.StreamReader reader = null;
			System.IO.StreamWriter writer = null;
			string content = null;

			// The lock covers both fills, so another call cannot swap the patients or institute
			// entries while these templates are being filled.
			lock ( mappings )
			{
				mappings["%patients%"] = patients.ToString();

				if (anonymityReq)
				{
					tempInstitute = (string)mappings["%creatinginstitute%"];
					tempInstituteAddress = (string)mappings["%creatinginstituteaddress%"];

					// The restore below runs in a finally block, so the placeholder text does not
					// stay in the shared table for later exports.
					mappings["%creatinginstitute%"] = "Name:Data Anonymized";
					mappings["%creatinginstituteaddress%"] = "Address:Data Anonymized";
				}
				try
				{
				// README is written back straight away. The INDEX content is kept in memory
				// because an index marker may still be added to it.
				using (reader = new System.IO.StreamReader(templateDir + "README.TXT"))
					FillTemplate(reader.ReadToEnd(), dicomViewerReq, out content, splitPatientPresent); 

				using (writer = new System.IO.StreamWriter(templateDir + "README.TXT"))
					writer.Write(content);

				using (reader = new System.IO.StreamReader(templateDir + "INDEX.HTM"))
				{
					content = null;
					FillTemplate(reader.ReadToEnd(), dicomViewerReq, out content, splitPatientPresent);
				}
				}
				finally
				{
				if (anonymityReq)
				{
					mappings["%creatinginstitute%"] = tempInstitute;
					mappings["%creatinginstituteaddress%"] = tempInstituteAddress;
				}
				}
			}

			string maskedData;
			// Example: the counter is at 2 and disc is LastDisc, so it becomes 3 and "<!--Index
			// 3:End -->" is appended to the INDEX content.
			if (splitPatientPresent || disc == SplitConstants.OtherDisc)
			{
				mediumIndexNumber++;
	
				maskedData = "<!--Index ";
				maskedData += mediumIndexNumber.ToString();

				if (disc == SplitConstants.LastDisc)
					maskedData += ":End";

				maskedData += " -->";
				content += maskedData;
			}

			using (writer = new System.IO.StreamWriter(templateDir + "INDEX.HTM"))
				writer.Write(content);
			
		}

		/// <summary>
		/// The viewer token is set or removed first, and the conditional blocks are handled next.
		/// Replacement comes last, so tokens inside removed blocks vanish with them.
		/// </summary>
		private static void FillTemplate(string templateData, bool needDicomViewer, out string filledData, bool splitPatientPresent)
		{
			StringBuilder templateBuffer = new StringBuilder(templateData);

			string originalText, replacedText;

			lock ( mappings )
			{
				if (needDicomViewer && !String.IsNullOrEmpty(dicomViewerExePath))
					mappings["%dicomviewerpath%"] = dicomViewerExePath;
				else
					mappings.Remove("%dicomviewerpath%");
			}

			// A viewer block is kept only when one was requested and an exe path could be built.
			needDicomViewer = needDicomViewer && !String.IsNullOrEmpty(dicomViewerExePath);

			HandleDelimiters("<viewerpresent>", "</viewerpresent>", templateBuffer, needDicomViewer);

			HandleDelimiters("<splitpatient>", "</splitpatient>", templateBuffer, splitPatientPresent);

			foreach (string key in mappings.Keys)
			{
				originalText = key;
				replacedText = (string) mappings[originalText];
				templateBuffer.Replace(originalText, replacedText);
			}
			filledData = templateBuffer.ToString();
		}

		/// <summary>
		/// When the text is kept, only the tags are dropped. Otherwise each start tag is removed up
		/// to and including the first end tag in the buffer: "a&lt;x&gt;b&lt;/x&gt;c" becomes "ac".
		/// </summary>
		private static void HandleDelimiters(string startDelim, string endDelim, StringBuilder buffer, bool retainInnerText)
		{
			if (retainInnerText)
			{
				buffer.Replace(startDelim, "");
				buffer.Replace(endDelim, "");
			}
			else
			{
				int startIndex = buffer.ToString().IndexOf(startDelim);
				int endIndex = buffer.ToString().IndexOf(endDelim) + endDelim.Length;

				while (startIndex != -1)
				{
					buffer.Remove(startIndex, endIndex - startIndex);
					startIndex = buffer.ToString().IndexOf(startDelim);
					endIndex = buffer.ToString().IndexOf(endDelim) + endDelim.Length;
				}
			}
		}
	}
}
