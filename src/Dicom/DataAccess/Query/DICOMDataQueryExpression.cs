/*
 * Holds a DICOM query as a data object, where each attribute on it is one matching key. ToString
 * turns those keys into a readable conjunction.
 */
using System.Text;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject;
using System.Collections;


namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.Query
{
    public class DICOMDataQueryExpression : DICOMDataObject, IDataQueryExpression
    {
        /// <summary>
        /// Returns a string representation of the query in DICOM Syntax.  This
        /// method does not perform query validity checks.
        /// </summary>
        /// <returns>
        /// string representation of the DICOM query expression. 
        /// </returns>
        public override string ToString()
        {
            StringBuilder s = new StringBuilder();

            int totalAttr = NumberOfAttributes;
            // With no attributes the result is ".TRUE.", the always-true query.
            if (totalAttr == 0)
            {
                s.Append(".TRUE.");
            }
            else
            {
                IList attrList = Attributes;
                int attrCount = 0;
                // If Attributes is null while the count is nonzero, the loop is skipped and the
                // result is an empty string.
                if (attrList != null)
                {
                    attrCount = attrList.Count;
                }
                for (int i = 0; i < attrCount; i++)
                {
                    IDataAttribute attr = (IDataAttribute)attrList[i];
                    // Example: keys A and B give "A", an end of line, then "AND B". Each attribute
                    // is appended through its own ToString.
                    if (i > 0)
                    {
                        s.Append(SystemConstants.eol);
                        s.Append("AND ");
                    }
                    s.Append(attr);
                }
            }

            return s.ToString();
        }
    }


}
