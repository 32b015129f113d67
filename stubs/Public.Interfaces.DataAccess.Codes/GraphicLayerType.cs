// Stand-in for the platform's codes of the kinds of graphic layer a presentation state holds.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Codes
{
    public enum GraphicLayerType
    {
        ADDITIONAL
    }
}
