// Stand-in for the platform's broker context names (the contexts of the start's broker config).
namespace Zentevik.EvvaVex.Private.Base.Utilities.Brokering
{
    public static class IFactoryNames
    {
        /// <summary>The context of the performer registrations ("broker Performer alias = class").</summary>
        public const string PERFORMERS = "Performer";
    }
}
