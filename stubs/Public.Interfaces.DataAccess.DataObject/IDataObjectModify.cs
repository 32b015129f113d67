// Stand-in for the platform's interface that adds and removes whole attributes of a data object.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public interface IDataObjectModify : IDataObject
    {
        /// <summary>Adds the attribute, replacing one with the same tag.</summary>
        void AddAttribute(IDataAttribute attribute);
        void RemoveAttribute(IDataAttribute attribute);
    }
}
