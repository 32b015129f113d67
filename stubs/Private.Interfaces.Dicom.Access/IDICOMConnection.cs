// Stand-in for the platform's DICOM access-level connection: configured, then initialized before use; a network connection also carries its association.
namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.Access
{
    public interface IDICOMConnection : IDataObjectOutput
    {
        void Init();
        /// <summary>Read files through random access rather than as a stream.</summary>
        bool PreferRandomOverStream { get; set; }

        /// <summary>Sets up the association (network); false for connections without one.</summary>
        bool Associate(IDICOMAssociateDescriptor dicomDesc);

        /// <summary>The association of a network connection; null for other connections.</summary>
        IDICOMAssociateDescriptor AssociateDescriptor { get; }

        /// <summary>Ends the association (network) in order; nothing for other connections.</summary>
        void Release();

        /// <summary>Aborts the association (network); nothing for other connections.</summary>
        void Abort();

        /// <summary>Whether bulk data (pixel data) is read only when it is used.</summary>
        bool LazyBulkData { get; set; }

        /// <summary>The settings of the connection (AE titles, SOP classes, timeouts).</summary>
        Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject ConfigurationData { get; set; }
    }
}
