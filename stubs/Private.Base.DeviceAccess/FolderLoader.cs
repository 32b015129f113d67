// Stand-in for the platform's storage device: loads composites whose URI is the path of their file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DeviceAccess.Repository;

namespace Zentevik.EvvaVex.Private.Base.DeviceAccess
{
    public class FolderLoader : ILoader
    {
        public ILoadableDicomObject GetComposite(string compositeURI)
        {
            if (!File.Exists(compositeURI)) throw new NotPresentException("No stored composite " + compositeURI);
            return new LoadableDicomObject(compositeURI);
        }

        public IList<ILoadableDicomObject> GetComposites(string[] compositeURIs)
        {
            List<ILoadableDicomObject> composites = new List<ILoadableDicomObject>();
            foreach (string uri in compositeURIs) composites.Add(GetComposite(uri));
            return composites;
        }

        /// <summary>The header is read when the composite is made; this brings its pixel data into memory.</summary>
        public void PreLoad(IList<ILoadableDicomObject> composites, DAIStarPreLoadOptions options)
        {
            foreach (ILoadableDicomObject composite in composites)
            {
                IntPtr pixels = composite.Pixels;
            }
        }

        public event EventHandler<PreloadProgressChangedEventHandler> ProgressChanged;
        public event EventHandler<PreloadCompleteEventArgs> PreloadCompleted;

        public void PreloadAsync(IList<ILoadableDicomObject> composites, DAIStarPreLoadOptions options, object userState)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                Exception error = null;
                try
                {
                    foreach (ILoadableDicomObject composite in composites)
                    {
                        PreLoad(new[] { composite }, options);
                        EventHandler<PreloadProgressChangedEventHandler> progress = ProgressChanged;
                        if (progress != null) progress(this, new PreloadProgressChangedEventHandler(composite));
                    }
                }
                catch (Exception e)
                {
                    error = e;
                }
                EventHandler<PreloadCompleteEventArgs> completed = PreloadCompleted;
                if (completed != null) completed(this, new PreloadCompleteEventArgs(error, false, userState));
            });
        }
    }
}
