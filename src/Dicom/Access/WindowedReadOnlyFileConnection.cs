/*
 * Reads a file up to an end offset, starting at the given start offset when it is positive;
 * EndOfStream turns true when the base stream ends or the position reaches the end offset.
 */
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.Access
{
    public class WindowedReadOnlyFileConnection : FileConnection
    {
        private long offsetToEnd;

        public WindowedReadOnlyFileConnection(string file, long offsetToStart, long offsetToEnd)
            : base(file, false)
        {
            if (offsetToStart > 0)
            {
                Offset = offsetToStart;
            }
            this.offsetToEnd = offsetToEnd;
        }

        public override bool EndOfStream
        {
            get
            {
                // The end is exclusive: with offsetToEnd 100, Offset 99 is still readable and 100
                // ends the stream.
                return (base.EndOfStream || !(Offset < offsetToEnd));
            }
        }

    }
}
