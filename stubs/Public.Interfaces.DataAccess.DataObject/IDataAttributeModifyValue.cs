// Stand-in for the platform's interface that replaces or clears the value of an attribute.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
    public interface IDataAttributeModifyValue
    {
        IDataAttributeValue Value { set; }
        /// <summary>Leaves the attribute present with an empty value.</summary>
        void SetNoValue();
    }
}
