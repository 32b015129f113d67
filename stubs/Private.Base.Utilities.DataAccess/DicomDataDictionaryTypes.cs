// Stand-in for the platform's data-dictionary types of performer in-params: one nested class per item, holding its tag (or its values).
namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess
{
    public static class DicomDataDictionaryTypes
    {
        public static class DD_OVER_WRITE_POLICY { public const uint OVER_WRITE_POLICY = 0x30011452u; }
        public static class DD_PERFORMER_ADDITIONAL_FILES_SOURCE_DIR { public const uint PERFORMER_ADDITIONAL_FILES_SOURCE_DIR = 0x30011208u; }
        public static class DD_PERFORMER_ADDITIONAL_FILES { public const uint PERFORMER_ADDITIONAL_FILES = 0x30011209u; }
        public static class DD_PERFORMER_ADDITIONAL_FILES_TARGET_DIR { public const uint PERFORMER_ADDITIONAL_FILES_TARGET_DIR = 0x3001120Au; }
        public static class DD_TARGET_REPOSITORY_ID { public const uint TARGET_REPOSITORY_ID = 0x30012001u; }
        public static class DD_SOURCE_REPOSITORY_ID { public const uint SOURCE_REPOSITORY_ID = 0x30012005u; }
        /// <summary>The tag whose objects get the job's status (the code's PerformerStatusTagAttribute 0x30012003).</summary>
        public static class DD_PERFORMER_TAG { public const uint PERFORMER_TAG = 0x30012003u; }
        // The tags below are chosen here; the medium to write and the management folder are the ones the export-media
        // performer's removable-media tags (0x30012040, 0x30012047) name.
        public static class DD_SINK_PREFERRED_SOP_CLASS_NAME { public const uint SINK_PREFERRED_SOP_CLASS_NAME = 0x30012040u; }
        public static class DD_MANAGEMENT_DIR { public const uint MANAGEMENT_DIR = 0x30012047u; }
        public static class DD_SPANNING_MEDIA { public const uint SPANNING_MEDIA = 0x30012051u; }
        public static class DD_NUMBER_OF_COPIES { public const uint NUMBER_OF_COPIES = 0x30012052u; }
        public static class DD_NO_OF_MEDIASETS_ADDITIONAL { public const uint NO_OF_MEDIASETS_ADDITIONAL = 0x30012053u; }
        public static class DD_PERSISTENT_CHOSEN_ANNOTATIONS_CONTAINER { public const uint PERSISTENT_CHOSEN_ANNOTATIONS_CONTAINER = 0x30012054u; }
        public static class DD_PERSISTENT_CHOSEN_TEMPLATE_CONTAINER { public const uint PERSISTENT_CHOSEN_TEMPLATE_CONTAINER = 0x30012055u; }
        /// <summary>The user's answer to a hanging job (a UserAction value).</summary>
        public static class DD_TRANSIENT_RESUME_ACTION { public const uint TRANSIENT_RESUME_ACTION = 0x30012056u; }

        /// <summary>Media types (value of SINK_PREFERRED_SOP_CLASS_NAME).</summary>
        public static class MT_DVD { public const string MEDIA_TAG = "DVD"; }

        /// <summary>Media write policies (value of OVER_WRITE_POLICY).</summary>
        public static class MT_WRITE_POLICY
        {
            public const string DoNotOverwrite = "DoNotOverwrite";
        }
    }
}
