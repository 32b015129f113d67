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

        /// <summary>Media write policies (value of OVER_WRITE_POLICY).</summary>
        public static class MT_WRITE_POLICY
        {
            public const string DoNotOverwrite = "DoNotOverwrite";
        }
    }
}
