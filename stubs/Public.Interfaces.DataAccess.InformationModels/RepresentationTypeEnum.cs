// Stand-in for the platform's value representations (how a value is held in memory); codes as the data-object code switches on them.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels
{
    public enum RepresentationTypeEnum
    {
        /// <summary>A single data object (sequence item).</summary>
        ItemInSetType = 19,
        /// <summary>An array of data objects (sequence).</summary>
        SetType = 20,
    }
}
