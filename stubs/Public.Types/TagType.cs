// Stand-in for the platform's named tags, grouped by module.
namespace Zentevik.EvvaVex.Public.Types
{
    public static class TagType
    {
        /// <summary>Tags of the SOP common and general series modules.</summary>
        public enum Sop : uint
        {
            Modality = 0x00080060u
        }
    }
}
