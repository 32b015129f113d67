// Stand-in for the platform's preloading of repository objects: the strategies a viewer can ask for (IPreLoad.SetPreloadStrategy).
namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository
{
    public static class PreloadStrategy
    {
        /// <summary>Images shown one after another: few reads at a time, the first ones first.</summary>
        public const int preloadstrategyCine = 1;
        /// <summary>A whole volume at once: many reads at a time.</summary>
        public const int preloadstrategyVolume = 2;
    }
}
