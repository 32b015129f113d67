using System;
using System.Collections;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject;


namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.Query
{
    /// <summary>
    /// Builds search expressions over the combined fields of the patient, study, series and image
    /// search types. Only equality, wildcard matching and AND are supported.
    /// </summary>
    public class DICOMDataQueryExpressionFactory : IDataQueryExpressionFactory, ISetDictionary
    {
        private IDataDictionary dictionary;
        /// <summary>
        /// Every expression carries the union of these types' fields. A tag found in several types
        /// is simply set again, empty.
        /// </summary>
        private static readonly string[] findObjectTypes = new string[]
            {
                "FindPatient", 
                "FindStudy", 
                "FindPatientStudy", 
                "FindSeries", 
                "FindImage"
            };

        /// <summary>
        /// Sets the dictionary property.
        /// </summary>
        /// <value>
        /// Sets the dictionary property.
        /// </value>
        public virtual IDataDictionary Dictionary
        {
            // This must be set before any expression is built; otherwise CreateExpression throws.
            set
            {
                dictionary = value;
            }
        }

        /// <summary>
        /// Creates a consistent expression set to default (empty) values.
        /// </summary>
        /// <returns>
        /// DICOM data query expression.
        /// </returns>
        public virtual IDataQueryExpression AlwaysTrue()
        {
            // Every allowed field is present but has no value, so the expression puts no limit on
            // the search.
            IDataQueryExpression expression = this.CreateExpression();
            return expression;
        }

        /// <summary>
        /// Constructs a new DICOMDataQueryExpressionFactory object.
        /// </summary>
        public DICOMDataQueryExpressionFactory()
        {
        }

        /// <summary>
        /// Creates a DICOM data query expression based on the argument's expressions.
        /// </summary>
        /// <param name="firstExpression">
        /// The firstExpression parameter.
        /// </param>
        /// <param name="secondExpression">
        /// The secondExpression parameter.
        /// </param>
        /// <returns>
        /// A DICOM data query expression representing the conjunction of the two arguments.
        /// </returns>
        public virtual IDataQueryExpression And(IDataQueryExpression firstExpression, IDataQueryExpression secondExpression)
        {
            // The result is a fresh expression with every allowed tag, and each tag is filled from
            // whichever input has a value for it.
            IDataQueryExpression result = this.CreateExpression();
            IDataObject res = (IDataObject)result;
            int size = res.NumberOfAttributes;
            uint[] tags = res.AttributeTags;

            // The loop runs over all allowed tags, so both inputs must carry the same field set as
            // CreateExpression gives.
            int resLength = tags.Length;
            for (int i = 0; i < resLength; i++)
            {
                uint tag = tags[i];


                IDataAttributeValue firstAttr = ((IDataObject)firstExpression).GetAttributeValue(tag);
                IDataAttributeValue secondAttr = ((IDataObject)secondExpression).GetAttributeValue(tag);

                // check tag exists in one and only one expression
                if ((null == firstAttr && !((IDataObject)firstExpression).HasAttribute(tag)) ||
                    (null == secondAttr && !((IDataObject)secondExpression).HasAttribute(tag)))
                {
                    throw new ArgumentException("Attempt to perform an AND with tag: " + Tag.ToString(tag) + " which is not present.");
                }
                // A tag set in both inputs cannot be merged. There is no rule for combining two
                // values of one field.
                if (null != firstAttr && null != secondAttr)
                {
                    throw new ArgumentException("Attempt to perform an AND with tag: " + Tag.ToString(tag) + " having two values.");
                }
                // right - set one
                if (null != firstAttr)
                {
                    ((IDataObjectAttributeModify)result).SetAttributeValue(tag, DAIUtil.GetDORLELIOValueRepresentation((IDataObject)firstExpression, tag), -1, firstAttr);
                }
                else
                {
                    ((IDataObjectAttributeModify)result).SetAttributeValue(tag, DAIUtil.GetDORLELIOValueRepresentation((IDataObject)secondExpression, tag), -1, secondAttr);
                }
            }

            return result;
        }

        /// <summary>
        /// Creates a DICOM data query expression based on the argument's expressions.
        /// </summary>
        /// <param name="firstExpression">
        /// The firstExpression parameter.
        /// </param>
        /// <param name="secondExpression">
        /// The secondExpression parameter.
        /// </param>
        /// <returns>
        /// A DICOM data query expression representing the disjunction of the two arguments.
        /// </returns>
        public virtual IDataQueryExpression Or(IDataQueryExpression firstExpression, IDataQueryExpression secondExpression)
        {
            // Does not exist in DICOM!  Break up query into two sequential queries.
            throw new System.Exception("Function not supported.");
        }

        /// <summary>
        /// Creates a DICOM data query expression based on the argument's expressions.
        /// </summary>
        /// <param name="expression">
        /// The expression parameter.
        /// </param>
        /// <returns>
        /// A DICOM data query expression representing the negation of the parameter.
        /// </returns>
        public virtual IDataQueryExpression Not(IDataQueryExpression expression)
        {
            // This does not exist in DICOM!
            throw new System.Exception("Function Not supported.");
        }

        public virtual IDataQueryExpression Contains(uint tag, IDataQueryExpression subExpression)
        {
            // This does not exist in DICOM!
            throw new System.Exception("Function Not supported.");
        }

        public virtual IDataQueryExpression Exists(uint tag)
        {
            // This does not exist in DICOM!
            throw new System.Exception("Function Not supported.");
        }

        /// <summary>
        /// Creates a DICOM data query expression based on the arguments.
        /// </summary>
        /// <param name="tag">
        /// The tag parameter.
        /// </param>
        /// <param name="val">
        /// The val parameter.
        /// </param>
        /// <returns>
        /// A DICOM data query expression representing arguments comparison.
        /// </returns>
        public virtual IDataQueryExpression Equals(uint tag, IDataAttributeValue val)
        {
            IDataQueryExpression expression = this.CreateExpression();

            // Only tags from the search types can be set; any other tag throws.
            if (false == ((IDataObject)expression).HasAttribute(tag))
            {
                throw new Exception("Attempt to set Not supported tag: " + tag);
            }
            ((IDataObjectAttributeModify)expression).SetAttributeValue(tag, -1, -1, val);

            return expression;
        }

        public virtual IDataQueryExpression Less(uint tag, IDataAttributeValue val)
        {
            // This does not exist in DICOM!
            throw new System.Exception("Function Not supported.");
        }

        public virtual IDataQueryExpression LessEqual(uint tag, IDataAttributeValue val)
        {
            IDataQueryExpression expression = this.CreateExpression();
            // Date (0008,0020) and time (0008,0030) are singled out, but every path through this
            // method throws.
            if (((IDataObject)expression).HasAttribute(tag))
            {
                switch (tag)
                {
                    case 0x00080020:
                    case 0x00080030:
                        throw new Exception("DateTime TOBEDONE: " + tag);
                }
            }
            throw new Exception("Attempt to set not supported tag: " + tag);
        }

        /// <summary>
        /// Creates a DICOM data query expression.
        /// </summary>
        /// <param name="tag">
        /// The tag parameter.
        /// </param>
        /// <param name="val">
        /// The val parameter.
        /// </param>
        /// <returns>
        /// A darw DICOM data query expression.
        /// </returns>
        public virtual IDataQueryExpression Greater(uint tag, IDataAttributeValue val)
        {
            // This does not exist in DICOM!
            throw new System.Exception("Function not supported.");
        }

        public virtual IDataQueryExpression GreaterEqual(uint tag, IDataAttributeValue val)
        {
            IDataQueryExpression expression = this.CreateExpression();
            // As with LessEqual, every path ends in an exception.
            if (!((IDataObject)expression).HasAttribute(tag))
            {
                throw new Exception("Attempt to set not supported tag: " + tag);
            }
            switch (tag)
            {
                case 0x00080020:
                case 0x00080030:
                    throw new Exception("DateTime TOBEDONE: " + tag);
            }
            throw new Exception("Attempt to set not supported tag: " + tag);
        }

        /// <summary>
        /// Creates a DICOM data query expression (wildcard-based comparison).
        /// </summary>
        /// <param name="tag">
        /// The tag parameter.
        /// </param>
        /// <param name="wildcardString">
        /// The wildcardString parameter.
        /// </param>
        /// <returns>
        /// A DICOM data query expression.
        /// </returns>
        public virtual IDataQueryExpression Matches(uint tag, string wildcardString)
        {
            IDataQueryExpression expression = this.CreateExpression();

            if (false == ((IDataObject)expression).HasAttribute(tag))
            {
                throw new Exception("Attempt to set not supported tag: " + tag);
            }
            // The wildcard text is stored as a long code string whatever the tag's own
            // representation.
            IString val = null;
            try
            {

                val = (IString)new DICOMStringAttributeValue();
                val.Value = wildcardString;
                ((IDataObjectAttributeModify)expression).SetAttributeValue(tag, (int)DataRepresentation.LongCodeString, -1, (IDataAttributeValue)val);
            }
            catch (Zentevik.EvvaVex.Public.Exceptions.BrokerObjectCreationException excp)
            {
                // If value creation fails, the error is only logged and the expression is returned
                // with the field still empty.
                Log.LogStackTrace(LogEvent.unknown, excp);
            }
            return expression;
        }

        /// <summary>
        /// Builds an empty expression holding every tag from the search types that the dictionary
        /// defines.
        /// </summary>
        private IDataQueryExpression CreateExpression()
        {
            IDataQueryExpression result = null;
            // Throws before anything is created if no dictionary has been set.
            if (dictionary == null)
            {
                throw new Exception("Factory not initialized.");
            }

            try
            {
                result = (IDataQueryExpression)new DICOMDataQueryExpression();
                ((IPkgDataObject)result).Init(null, dictionary);
                IDataObjectAttributeModify resultModify = (IDataObjectAttributeModify)result;
                for (int i = 0; i < findObjectTypes.Length; i++)
                {
                    string findObjectName = findObjectTypes[i];
                    IDataObjectTypeDefinition IndexedFindObjectTypeDef = dictionary.GetObjectTypeDefinition(findObjectName);
                    // A search type missing from the dictionary is skipped without an error.
                    if (IndexedFindObjectTypeDef != null)
                    {
                        IList attrDefList = IndexedFindObjectTypeDef.AttributeDefinitions;
                        for (int j = 0; j < attrDefList.Count; j++)
                        {
                            IDataAttributeDefinition attributeDefinition = (IDataAttributeDefinition)attrDefList[j];
                            uint attributeTag = attributeDefinition.Tag;
                            // A null value marks the field as allowed but not constrained.
                            // HasAttribute is then true while GetAttributeValue returns null,
                            // which And and Equals rely on.
                            resultModify.SetAttributeValue(attributeTag, attributeDefinition.Representation, attributeDefinition.DICOMRepresentation, null);
                        }
                    }
                }
            }
            catch (Zentevik.EvvaVex.Public.Exceptions.BrokerObjectCreationException excp)
            {
                // On a creation failure the error is only logged, and the result may be null or
                // only partly filled.
                Log.LogStackTrace(LogEvent.unknown, excp);
            }
            return result;
        }



    }
}
