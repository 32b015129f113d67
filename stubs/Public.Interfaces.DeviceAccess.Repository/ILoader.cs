// Stand-in for the platform's storage-device access: loads stored composites by URI.
namespace Zentevik.EvvaVex.Public.Interfaces.DeviceAccess.Repository
{
    public interface ILoader
    {
        ILoadableDicomObject GetComposite(string compositeURI);
        System.Collections.Generic.IList<ILoadableDicomObject> GetComposites(string[] compositeURIs);
        /// <summary>Loads the composites now.</summary>
        void PreLoad(System.Collections.Generic.IList<ILoadableDicomObject> composites, DAIStarPreLoadOptions options);
        /// <summary>Loads the composites on another thread: ProgressChanged per composite, then PreloadCompleted with the userState.</summary>
        void PreloadAsync(System.Collections.Generic.IList<ILoadableDicomObject> composites, DAIStarPreLoadOptions options, object userState);
        event System.EventHandler<PreloadProgressChangedEventHandler> ProgressChanged;
        event System.EventHandler<PreloadCompleteEventArgs> PreloadCompleted;
    }
}
