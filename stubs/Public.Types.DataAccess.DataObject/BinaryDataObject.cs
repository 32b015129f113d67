// Stand-in for the platform's data object in transport form, as services hand data objects across process borders; here it carries the object itself.
using System;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Types.DataAccess.DataObject
{
    [Serializable]
    public class BinaryDataObject
    {
        public BinaryDataObject(IDataObject dataObject)
        {
            DataObject = dataObject;
        }

        public IDataObject DataObject { get; private set; }
    }
}
