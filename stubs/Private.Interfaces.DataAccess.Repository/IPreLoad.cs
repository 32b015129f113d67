// Stand-in for the platform's preloading of repository objects: a connection that reads the headers and bulk data of objects ahead of their use.
using System.Collections;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Services.MemoryManager;

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository
{
    /// <summary>Preloading reads objects in full, so a preloader is a full-access provider.</summary>
    public interface IPreLoad : IFullAccessProvider
    {
        void Preload(IDataObject preloadPoint, IPrimitiveArrayFactory memoryFactory);
        void Preload(IDataObject preloadPoint, IPrimitiveArrayFactory memoryFactory, PreloadCallBack callback, bool callbackViaThreadPool);
        void Preload(IList preloadPoints, IPrimitiveArrayFactory memoryFactory);
        void Preload(IList preloadPoints, IPrimitiveArrayFactory memoryFactory, PreloadCallBack callback, bool callbackViaThreadPool);
        /// <summary>One of PreloadStrategy.</summary>
        void SetPreloadStrategy(int strategy);
        bool CanPreload { get; }
        void PreloadHeaders(IList preloadPoints);
        bool CanPreloadHeaders { get; }
    }
}
