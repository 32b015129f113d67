// Stand-in for the platform toolkit's write access levels of attributes.
namespace Zentevik.EvvaVex.Private.Base.Utilities.Dicom
{
    public enum WriteAccessLevel
    {
        /// <summary>Anyone may write; as a platform representation it is the data-object array code.</summary>
        WideOpen = 20
    }
}
