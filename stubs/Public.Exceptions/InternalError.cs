// Stand-in for the platform's internal error numbers: a cluster id ORed with the engine error of an association failure.
namespace Zentevik.EvvaVex.Public.Exceptions
{
    public static class InternalError
    {
        /// <summary>The cluster of the network engine errors (high word).</summary>
        public const int ErrorClusterID = 0x00130000;
        /// <summary>Association rejected by the called AE.</summary>
        public const int ENG_CADENY = 0x0001;
        /// <summary>Association rejected for the calling AE.</summary>
        public const int ENG_CLDENY = 0x0002;
        /// <summary>Transport error while associating.</summary>
        public const int ENG_TRAER = 0x0003;
        /// <summary>Service not supported by the peer.</summary>
        public const int ENG_NOTSUB = 0x0004;
    }
}
