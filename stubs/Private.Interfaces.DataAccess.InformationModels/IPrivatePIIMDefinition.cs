// Stand-in for the platform dictionary's knowledge of which attributes are private to the platform and stay out of exports.
namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels
{
    public interface IPrivatePIIMDefinition
    {
        /// <summary>Whether the attribute is private to the platform; fails (NotPresentException) for a tag the dictionary does not know.</summary>
        bool IsPrivateAttribute(uint tag);
    }
}
