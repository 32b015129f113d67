using System;
using System.Collections;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Media;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Access {

    /// <summary>
    /// The base class to handle media events.
    /// </summary>
    public abstract class MediaEventsHelperBase : MarshalByRefObject, IMediaEventsHelper  {

        /// <summary>
        /// Maps a media key such as a drive letter to the list of handlers for that key; eject and
        /// insert keep separate tables, each locked on its own during updates.
        /// </summary>
        private Hashtable mediaInfoVsEjectEventHandler = new Hashtable();
        private Hashtable mediaInfoVsInsertEventHandler = new Hashtable();

        ///<summary>
        /// Registers a listener for the eject or insert events of the given media and starts listening.
        /// </summary>
        public virtual void Subscribe(MediaEventHandler eventListener, string mediaInfo, bool forEjectEvent, IRemovableMediaEvents mediaDevice) {
            // A listener subscribed twice is stored twice and will be called twice for each event.
            ArrayList mediaEventlist;
            if (forEjectEvent) {
                lock (mediaInfoVsEjectEventHandler) {
                    mediaEventlist = (ArrayList)mediaInfoVsEjectEventHandler[mediaInfo];
                    if (mediaEventlist != null) {
                        mediaEventlist.Add(eventListener);
                    } else {
                        mediaEventlist = new ArrayList(2);
                        mediaEventlist.Add(eventListener);
                    } 
                    mediaInfoVsEjectEventHandler[mediaInfo] = mediaEventlist;
                }
            } else {
                lock (mediaInfoVsInsertEventHandler) {
                    mediaEventlist = (ArrayList)mediaInfoVsInsertEventHandler[mediaInfo];
                    if (mediaEventlist != null) {
                        mediaEventlist.Add(eventListener);
                    } else {
                        mediaEventlist = new ArrayList(2);
                        mediaEventlist.Add(eventListener);
                    }
                    mediaInfoVsInsertEventHandler[mediaInfo] = mediaEventlist;
                }

            }
            // Called on every subscribe; the override must make repeated starts harmless.
            StartListening(mediaDevice);
        }

        ///<summary>
        /// Removes a listener for the eject or insert events of the given media; stops listening when no listeners remain.
        /// </summary>
        public virtual void Unsubscribe(MediaEventHandler eventListener, string mediaInfo, bool forEjectEvent, IRemovableMediaEvents mediaDevice) {
           ArrayList mediaEventlist;
            if (forEjectEvent) {
                lock (mediaInfoVsEjectEventHandler) {
                    mediaEventlist = (ArrayList)mediaInfoVsEjectEventHandler[mediaInfo];
                    if (mediaEventlist != null) {
                        if (mediaEventlist.Contains(eventListener)) {
                            // Removes only one occurrence, so a listener added twice needs two
                            // unsubscribes.
                            mediaEventlist.Remove(eventListener);
                        }
                        // An empty list is dropped from the table so that the table counts below
                        // reach zero once every listener is gone.
                        if (mediaEventlist.Count == 0) {
                            mediaInfoVsEjectEventHandler.Remove(mediaInfo);
                        }
                    }
                }
            } else {
                lock (mediaInfoVsInsertEventHandler) {
                    mediaEventlist = (ArrayList)mediaInfoVsInsertEventHandler[mediaInfo];                    
                    if (mediaEventlist != null) {
                        if (mediaEventlist.Contains(eventListener)) {
                            mediaEventlist.Remove(eventListener);
                        }
                        if (mediaEventlist.Count == 0) {
                            mediaInfoVsInsertEventHandler.Remove(mediaInfo);
                        }
                    }
                }
            }

            // The count check runs after both table locks are released, so a concurrent Subscribe
            // can add an entry between the removal and this check.
            lock (this) {
                if ((mediaInfoVsEjectEventHandler.Count == 0) && (mediaInfoVsInsertEventHandler.Count == 0)) {
                    StopListening(mediaDevice);
                }
            }
        }

        ///<summary>
        /// An abstract method to start listening to the media events.
        /// </summary>
        protected abstract void StartListening(IRemovableMediaEvents mediaEvents);

        ///<summary>
        /// An abstract method to stop listening to the media events.
        /// </summary>
        protected abstract void StopListening(IRemovableMediaEvents eventsArgs);

        ///<summary>
        /// A method to get driv letter for the corresponding unit mask.
        /// </summary>
        public virtual string GetDriveLetter(long unitmask) {
            string drive = null;
            for (char driveLetter = 'A'; driveLetter <= 'Z'; driveLetter++) {
                if ((unitmask & 0x1) > 0) {
                    drive = new string(driveLetter, 1);
                    break;
                }

                unitmask = unitmask>>1;
            }
            return drive;
        }

        ///<summary>
        /// A helper method to get the listeners interested in eject or insert events for the provided key
        ///</summary>
        protected virtual ArrayList GetMediaEventHandler(string key, bool forEject) {
            ArrayList mediaEventlist = null;
            if (forEject) {
                mediaEventlist = (ArrayList)mediaInfoVsEjectEventHandler[key];
            } else {
                mediaEventlist = (ArrayList)mediaInfoVsInsertEventHandler[key];
            }
            return mediaEventlist;
        }
    }
}
