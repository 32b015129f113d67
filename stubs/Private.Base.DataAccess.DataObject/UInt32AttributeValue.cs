// Stand-in for the platform's single-valued UInt32 attribute value (IUInt32) of a generic data object, e.g. a configured port number.
using System;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.DataObject
{
    public class UInt32AttributeValue : ArrayAttributeValue, IUInt32
    {
        public UInt32AttributeValue(uint value) : base(new uint[] { value }) { }

        public virtual uint Value
        {
            get { return (uint)Values.GetValue(0); }
            set { Values = new uint[] { value }; }
        }
    }
}
