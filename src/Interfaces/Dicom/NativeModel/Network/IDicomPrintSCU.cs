using System;
using System.Collections;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network
{
    /// <summary>
    /// A print SCU (PS3.4 annex H): associates with a printer, prints pages of images on film and reports the printer status.
    /// </summary>
    public interface IDicomPrintSCU
    {
        void Initialize(IDataObject configData, IDataDictionary dict, bool printGreyScale, String printLutShape);

        IHierarchicalDataObject Page { get; set; }

        bool Associated { get; }

        void OnDICOMNEventReceived(IDICOMNEventReceived nEvent);

        void Associate();

        void Release();

        bool ReportPrinterStatus();

        int PrinterStatus { get; }

        string PrinterStatusInfo { get; }

        void CreateAndPrintPage();

        void DeletePageAfterPrint();

        String GetlastWarningMessage();

        IList RejectedSOPs { get; }

        IList ProposedSOPs { get; }
    }
}
