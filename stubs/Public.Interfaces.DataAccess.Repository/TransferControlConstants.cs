// Stand-in for the platform's repository framework: the transfer control of a pulled or pushed object (its place in a run of objects).
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository
{
    public static class TransferControlConstants
    {
        /// <summary>The first object of a run.</summary>
        public const int START = 0;
        /// <summary>An object inside a run.</summary>
        public const int CONTINUE = 1;
        /// <summary>The last object of a run.</summary>
        public const int STOP = 2;
        /// <summary>The only object of a run.</summary>
        public const int START_STOP = 3;

        /// <summary>The names of the values, by value.</summary>
        public static readonly string[] strings = { "START", "CONTINUE", "STOP", "START_STOP" };
    }
}
