// Stand-in for the platform's constants of its own (DORLELIO) information model: tags of the attributes of a service request (print, reconstruction ...) handed to a service session (private group 3004; the request type, reconstruction and images with their SOP class and instance are those of PIMConstants), tags of repository configuration (group 3001) and of repository information.
namespace Zentevik.EvvaVex.Public.Types
{
    public enum DORLELIOConstant : uint
    {
        /// <summary>The kind of service asked for.</summary>
        DORLELIO_PIM_SERVICE_REQUEST_TYPE = 0x30017003,
        DORLELIO_PIM_SERVICE_NR_OF_COPIES = 0x30041002,
        DORLELIO_PIM_SERVICE_RECONSTRUCTION_METHOD = 0x30017005,
        DORLELIO_SERVICE_FILM_SIZE_ID = 0x30041004,
        DORLELIO_PIM_SERVICE_FILM_ORIENTATION = 0x30041005,
        DORLELIO_PIM_SERVICE_FILM_DESTINATION = 0x30041006,
        /// <summary>Sequence of the objects the service works on.</summary>
        DORLELIO_PIM_SERVICE_DATA_SEQUENCE = 0x30017006,
        DORLELIO_PIM_SERVICE_SOP_CLASS_UID = 0x00080016,
        DORLELIO_PIM_SERVICE_SOP_INSTANCE_UID = 0x00080018,
        /// <summary>Repository configuration: its home folder (or drive) and its id.</summary>
        DORLELIO_REPOSITORY_HOME_DIR = 0x30011024,
        DORLELIO_REPOSITORY_ID = 0x30011059,
        /// <summary>Repository information: presence of the medium (MediaPresent/NoMediaPresent), its label, total and free bytes, drive type and file system.</summary>
        DORLELIO_REPOSITORY_STATUS = 0x40016007,
        DORLELIO_REPOSITORY_LABEL = 0x40016001,
        DORLELIO_REPOSITORY_SPACE_TOTAL = 0x40016003,
        DORLELIO_REPOSITORY_SPACE_FREE = 0x40016004,
        DORLELIO_REPOSITORY_TYPE = 0x40016005,
        DORLELIO_REPOSITORY_FILE_SYSTEM = 0x40016006,
        /// <summary>Repository configuration: the definitions of the queryable (organ) attributes.</summary>
        DORLELIO_DATADEF_QUERYABLE_ORGAN = 0x30011100,
        /// <summary>Repository configuration: where the data-definition (dictionary) file set lies.</summary>
        DORLELIO_DATADEFINITION_FILE_SET_LOCATION = 0x30011101,
        /// <summary>System configuration: the RIS AE titles.</summary>
        DORLELIO_SYSTEM_RIS_AETITLE = 0x30011102
    }
}
