/*
 * Holds a data object together with a parent sequence number and a transfer-control value, all set
 * by the constructor and exposed through read-only virtual properties. The fields are internal, so
 * code in the same assembly can still change them after construction.
 */
using System;
namespace Zentevik.EvvaVex.Private.Connectivity.Utilities
{
    using Zentevik.EvvaVex.Public.Exceptions;
    using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
    using System.Xml.Serialization;

    public class CacheObject
    {

        internal IDataObject objectData;

        /// <summary>
        /// Starts at -1, but the constructor always overwrites it with its argument.
        /// </summary>
        internal int parentSeqNr = -1;

        internal int transCtrl = -1;


        public CacheObject(IDataObject dataObject, int parentSequenceNumber, int transferControl)
        {
            this.objectData = dataObject;
            this.parentSeqNr = parentSequenceNumber;
            this.transCtrl = transferControl;
        }

        #region Public Members
        public virtual int ParentSeqNr
        {
            get
            {
                return parentSeqNr;
            }
        }

        public virtual int TransCtrl
        {
            get
            {
                return transCtrl;
            }
        }

        public virtual IDataObject Object
        {
            get
            {
                return objectData;
            }
        }
        #endregion

    }
}
