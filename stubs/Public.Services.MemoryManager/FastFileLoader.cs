// Stand-in for the platform memory manager's fast file loader: queued asynchronous reads of files (or of bulk data) into memory, started by RequestsGo, at most NrActiveHighWaterMark at a time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Zentevik.EvvaVex.Public.Services.MemoryManager
{
    public class FastFileLoader
    {
        /// <summary>Reads start at a multiple of this many bytes; a buffer needs this much room beyond the data.</summary>
        public const int MemoryAlignment = 16;

        private readonly LinkedList<Request> waiting = new LinkedList<Request>();
        private int active;

        public bool CineStartup { get; set; }
        public int NrActiveLowWaterMark { get; set; } = 10;
        public int NrActiveHighWaterMark { get; set; } = 20;
        public long SizeActiveLowWaterMark { get; set; }
        public long SizeActiveHighWaterMark { get; set; }

        /// <summary>The aligned read of a file of totalLength whose wanted bytes start at blindOffset: its start and length.</summary>
        public static void AlignParameters(int blindOffset, int totalLength, ref int encStart, ref int encLength)
        {
            encStart = blindOffset - blindOffset % MemoryAlignment;
            encLength = totalLength - encStart;
        }

        /// <summary>Queues a read of length bytes of the file into the buffer (from byte offset); the callback gets the request as its IAsyncResult.</summary>
        public IAsyncResult SetupRequest(string fileName, Array buffer, int offset, int length, AsyncCallback callback, object state)
        {
            return Queue(new Request(state, callback, r =>
            {
                byte[] bytes = new byte[length];
                using (FileStream fs = File.OpenRead(fileName))
                {
                    int read = 0, n;
                    while (read < length && (n = fs.Read(bytes, read, length - read)) > 0) read += n;
                    length = read;
                }
                Buffer.BlockCopy(bytes, 0, buffer, offset, length);
                r.Set(buffer, offset, length);
            }));
        }

        /// <summary>Queues a read of the whole file into a new byte array.</summary>
        public IAsyncResult SetupRequest(string fileName, AsyncCallback callback, object state)
        {
            return Queue(new Request(state, callback, r =>
            {
                byte[] bytes = File.ReadAllBytes(fileName);
                r.Set(bytes, 0, bytes.Length);
            }));
        }

        /// <summary>Queues other loading work (e.g. of a bulk data) to run with the reads.</summary>
        public IAsyncResult SetupRequest(Action work, AsyncCallback callback, object state)
        {
            return Queue(new Request(state, callback, r => work()));
        }

        /// <summary>The memory, the offset of the data in it and its length, of a finished request; throws what the read threw.</summary>
        public static void GetResult(IAsyncResult asyncResult, ref Array memory, ref int offset, ref int validLength)
        {
            Request request = (Request)asyncResult;
            request.AsyncWaitHandle.WaitOne();
            if (request.Error != null) throw request.Error;
            memory = request.Memory;
            offset = request.Offset;
            validLength = request.Length;
        }

        /// <summary>Starts the queued requests.</summary>
        public void RequestsGo()
        {
            lock (waiting)
                while (waiting.Count > 0 && active < Math.Max(1, NrActiveHighWaterMark))
                {
                    Request next = waiting.First.Value;
                    waiting.RemoveFirst();
                    active++;
                    ThreadPool.QueueUserWorkItem(Run, next);
                }
        }

        /// <summary>Moves a request that has not started to the front of the queue.</summary>
        public void BoostPriority(IAsyncResult asyncResult)
        {
            lock (waiting)
                if (waiting.Remove((Request)asyncResult)) waiting.AddFirst((Request)asyncResult);
        }

        private IAsyncResult Queue(Request request)
        {
            lock (waiting) waiting.AddLast(request);
            return request;
        }

        private void Run(object o)
        {
            Request request = (Request)o;
            try { request.Work(request); }
            catch (Exception e) { request.Error = e; }
            request.Complete();
            lock (waiting) active--;
            RequestsGo();
        }

        private sealed class Request : IAsyncResult
        {
            private readonly ManualResetEvent done = new ManualResetEvent(false);
            private readonly AsyncCallback callback;
            internal readonly Action<Request> Work;
            internal Array Memory;
            internal int Offset, Length;
            internal Exception Error;

            internal Request(object state, AsyncCallback callback, Action<Request> work)
            {
                AsyncState = state;
                this.callback = callback;
                Work = work;
            }

            internal void Set(Array memory, int offset, int length) { Memory = memory; Offset = offset; Length = length; }

            internal void Complete()
            {
                IsCompleted = true;
                done.Set();
                if (callback != null) callback(this);
            }

            public object AsyncState { get; private set; }
            public WaitHandle AsyncWaitHandle { get { return done; } }
            public bool CompletedSynchronously { get { return false; } }
            public bool IsCompleted { get; private set; }
        }
    }
}
