// Stand-in for the platform's size of an object to transfer: its ROID and the bytes of it and everything below it.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository
{
    public class RoidVsSize
    {
        public RoidVsSize(string roid, long size)
        {
            Roid = roid;
            Size = size;
        }

        public string Roid { get; private set; }

        public long Size { get; private set; }
    }
}
