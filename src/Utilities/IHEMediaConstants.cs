using System;
using Zentevik.EvvaVex.Private.Base.Utilities;

namespace Zentevik.EvvaVex.Private.Connectivity.Utilities
{
	/// <summary>
	/// This file containst the Constants that are used by the IHE Media Export
	/// </summary>
	public sealed class IHEMediaConstants
	{
        #region Constants expected in the HTMLPattern for the TemplateLibrary

        /// <summary>
        /// Have to Pass the Application Name of the 
        /// DICOMViewer
        /// </summary>
        public const string ProductName = "%applicationname%";

        /// <summary>
        ///  Have to Pass the Application Version 
        ///  of the DICOMViewer
        /// </summary>
        public const string ProductVersion = "%applicationversion%";

        /// <summary>
        /// Have to Pass the Address of the Vendor who owns 
        /// the DICOMViewer.
        /// </summary>
        public const string ProductVendorAddress = "%applicationvendoraddress%";

        /// <summary>
        /// This is replaced by Creating Site Name. Our Scenario, 
        /// we have anonymized
        /// </summary>
        public const string CreatingInstitute = "%creatinginstitute%";

        /// <summary>
        /// This is replaced by Creating Site Address. Our 
        /// Scenario we have anonymized
        /// </summary>
        public const string CreatingInstituteAddress = "%creatinginstituteaddress%";

        /// <summary>
        /// we will replace it with the Location of the DICOMViewer.
        /// ie DICOMViewer Path on the CD.
        /// </summary>
        public const string DicomViewerPath = "%dicomviewerpath%";

        /// <summary>
        /// Should contain the Format of the dicomviewer
        /// viewer is started by passing the Full Path of the index.html file
        /// dicom.exe C:\%destinationName%\%index.htmlLocation%\index.html
        /// </summary>
        public const string ViewerStartDelimiter = "<viewerpresent>";

        /// <summary>
        /// EndDelimiter of the DICOM Viewer
        /// </summary>
        public const string ViewerEndDelimiter = "</viewerpresent>";

        /// <summary>
        /// If the AutoTaggingUtilities module has splitted the 
        /// patient, define the Delimiters for 
        /// this.
        /// </summary>
        public const string SplitPatientStartDelimiter = "<splitpatient>";

        /// <summary>
        /// Split PatientEndDelimiter
        /// </summary>
        public const string SplitPatientEndDelimiter = "</splitpatient>";

        /// <summary>
        /// IndexFiles TargetDir. This folder will be deleted by 
        /// the viewer once it exits.
        /// </summary>
        public const string IndexFilesTargetDir = "IHE_PDI\\";

        /// <summary>
        /// Placeholder for the list of Patients.
        /// </summary>
        public const string Patients = "%patients%";
        #endregion
                
        /// <summary>
        /// Folder on disc which stores the resources required for generating
        /// the IHEmedia Index File. Same folder will be used in the CD, when the
        /// Viewer is shipped in the CD.
        /// </summary>
        public const string IHEMediaResources = @"IHEMediaResources\";

        /// <summary>
        /// Place Holder for anonymized site name.
        /// </summary>
        public const string CreatingInstituteNameAnonymized = "Name:Data Anonymized";

        /// <summary>
        /// Place holder for anonymized sitename.
        /// </summary>
        public const string CreatingInstituteAddressAnonymized = "Address:Data Anonymized";
		}
}
