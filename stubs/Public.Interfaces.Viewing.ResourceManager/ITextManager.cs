// Stand-in for the platform's resource manager interface: resolves a text id to the displayed text.
namespace Zentevik.EvvaVex.Public.Interfaces.Viewing.ResourceManager
{
    public interface ITextManager
    {
        string GetText(string text);
    }
}
