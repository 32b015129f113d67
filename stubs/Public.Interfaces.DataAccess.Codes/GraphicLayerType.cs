// Stand-in for the platform's codes of the kinds of graphic layer a presentation state holds (as the integer they are stored as).
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Codes
{
    public static class GraphicLayerType
    {
        /// <summary>A layer added to the ones the presentation state defines (as for curves turned into graphics).</summary>
        public const int ADDITIONAL = 1;
    }
}
