using System;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.InformationModels.Dicom;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network
{
    public class DICOMWorklistDataQueryExpressionFactory : DICOMNetworkDataQueryExpressionFactory, IConfiguration, IBrokerContext
    {
        //~ Constructors ///////////////////////////////////////////////////////////////
        public DICOMWorklistDataQueryExpressionFactory()
        {
        }

        virtual public IDataObject ConfigurationData
        {
        	get
        	{
        		return configurationData;
        	}
        	set
        	{
        		configurationData = value;
				// If this attribute is absent the split setting keeps its previous value, false by
				// default; when present, only a case-insensitive "TRUE" enables splitting.
				uint tag = 0x3001001E;
				//if there is no setting for the config value, the default behaviour
				//where the date range will be split, occurs                                
				string configOptionValue = null;
				if (LogEvent.dicomDataQueryExpressionFactory.isOn)
				{
					Log.LogInfo(LogEvent.dicomDataQueryExpressionFactory, "Configuration data = " + configurationData);
				}
				if (configurationData.HasAttribute(tag))
				{
					configOptionValue = DAIUtil.GetStringValue(configurationData, tag);
					if (configOptionValue == null)
					{
						// An attribute that exists but cannot be read counts as "false", which
						// turns splitting off.
						configOptionValue = "false";
						Log.LogUserRecoverableError(LogEvent.dicomDataQueryExpressionFactory, ToString() + " Config data has attribute " + Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess.Tag.ToString(tag) + " but attr cannot be read  configuration value ignored, using default = " + configOptionValue);
					}
					splitMultiDayRange = string.Compare(configOptionValue, "TRUE", true, System.Globalization.CultureInfo.InvariantCulture) == 0;
				}
			}
        }

        /// <summary>
        /// Gets/Sets the current broker context (used by the broker system when instantiating an object through the broker system)  
        /// </summary>
        virtual public string BrokerContext
        {
            get { return brokerContext; }
            set { brokerContext = value; }
        }

        //~ Other Various Methods //////////////////////////////////////////////////////

        /// <summary>
        /// Returns a DataQueryExpression that evaluates to true if
        /// firstExpression and at least one of the secondExpression
        /// evaluates to true.
        /// </summary>
        /// <param name="firstExpression">the first sub expression for the or operator.</param>
        /// <param name="secondExpression">the second sub expression for the or operator.</param>
        /// <returns>IDataQueryExpression. An expression that describes the or operator.</returns>
        public override IDataQueryExpression Or(IDataQueryExpression firstExpression, IDataQueryExpression secondExpression)
        {
            // This tag marks an Or expression; And and Contains test for it to find Or nodes.
            uint orTag = 0xFFFF0001;

            IDataQueryExpression orExpression = CreateExpression();
            IDataObject[] doarray = new IDataObject[2];
            doarray[0] = (IDataObject)firstExpression;
            doarray[1] = (IDataObject)secondExpression;
            ((IDataObjectWriteAccess)orExpression).SetDataObject(orTag, 20, 17, doarray);

            return orExpression;
        }

        /// <summary>
        /// Returns a DataQueryExpression that evaluates to true if the firstExpression and the
        /// secondExpression evaluates to true. Overrides And(IDataItem, IDataItem) in
        /// DataQueryExpressionFactory to make sure that, if splitMultiDayRange is true,
        /// multi-day ranges (e.g. 19700101-19700103) are replaced with 3 single-day ranges
        /// connected with OR.
        /// </summary>
        /// <param name="firstExpression">the first sub expression for the and operator.</param>
        /// <param name="secondExpression">the second sub expression for the and operator.</param>
        /// <returns>IDataQueryExpression. An expression that describes the and operator.</returns>
        public override IDataQueryExpression And(IDataQueryExpression firstExpression, IDataQueryExpression secondExpression)
        {
            uint andTag = 0xFFFF0001;
            uint tag = 0x00400002;
            IDataQueryExpression result = null; // overrules 'andExpression'
            // And distributes over Or: (A or B) and C becomes (A and C) or (B and C), recursing
            // until no operand is an Or.
            if (((IDataObject)firstExpression).HasAttribute(andTag))
            {
                // The 'And' is applied onto an 'Or' expression.
                // Recursively:
                // Check whether the 2-element array within 'firstExpression' is valid
                IDataObject[] value = ((IDataObjectReadAccess)firstExpression).GetDataObject(andTag);
                // An Or node is expected to hold exactly two sub expressions.
                if (value.Length != QuerySequenceLength)
                {
                    ThrowIllegalStateException(true, "The Attribute value for " + Tag.ToString(andTag) + " should consist of two expressions");
                }
                // do the 'And'-ing of each attribute within the array seperately
                IDataQueryExpression firstArg = And((IDataQueryExpression) value[0], secondExpression);
                IDataQueryExpression secondArg = And((IDataQueryExpression) value[1], secondExpression);
                // the resulting 'answers' are only 'ored' together
                result = Or(firstArg, secondArg);
            }
            else if (((IDataObject)secondExpression).HasAttribute(andTag))
            {
                // Move the 'And'-ing with the expression with the Or-expression into the Or something
                result = And(secondExpression, firstExpression);
            }
            else if (((IDataObject)firstExpression).HasAttribute(tag) && ((IDataObject)secondExpression).HasAttribute(tag))
            {
                // Split the date ranges into its single day
                // In order to do this:
                // 1. The First and the Second expression should be always of type date range.
                // 2. Check who is getting the SPS start date
                try
                {
                    if (splitMultiDayRange)
                    {
                        if (LogEvent.dicomDataQueryExpressionFactory.isOn)
                        {
                            Log.LogInfo(LogEvent.dicomDataQueryExpressionFactory, "Splitting multi-day range");
                        }
                        IDataAttributeValue dav1 = ((IDataObject)firstExpression).GetAttributeValue(tag);
                        IDataAttributeValue dav2 = ((IDataObject)secondExpression).GetAttributeValue(tag);
                        if (dav1 == null || dav2 == null)
                        {
                            throw new NotPresentException();
                        }
                        String date1 = ((IString) dav1).Value;
                        String date2 = ((IString) dav2).Value;

                        if (date1 == null || date2 == null)
                        {
                            Log.LogNonRecoverableError(LogEvent.dicomDataQueryExpressionFactory, "The Attribute for tag " + Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess.Tag.ToString(tag) + " is null");
                            ThrowIllegalStateException(false, "The Attribute for tag " + Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess.Tag.ToString(tag) + " is null");
                        }

                        // Only when both values contain a dash is the pair treated as a date range
                        // to split; otherwise the base And is used.
                        if (date1.IndexOf('-') != -1 && date2.IndexOf('-') != -1)
                        {
                            // The attribute value is a date range
                            result = SplitDateRangeExpression(date1, date2);
                        }
                        else
                        {
                            result = base.And(firstExpression, secondExpression);
                        }
                    }
                    else
                    {
                        if (LogEvent.dicomDataQueryExpressionFactory.isOn)
                        {
                            Log.LogInfo(LogEvent.dicomDataQueryExpressionFactory, "Multi-day range not split");
                        }
                        result = base.And(firstExpression, secondExpression);
                    }
                }
                catch (Zentevik.EvvaVex.Public.Exceptions.NotPresentException ex)
                {
                    result = null;
                    Log.LogNonRecoverableError(LogEvent.dicomDataQueryExpressionFactory, ToString() + " Exception occurred " + ex.Message);
                    ThrowIllegalStateException(false, "The Attribute for tag " + Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess.Tag.ToString(andTag) + " is not of type IDataObject.");
                }
            }
            else
            {
                result = base.And(firstExpression, secondExpression);
            }
            return result;
        }

        /// <summary>Returns a DataItemQueryExpression that evaluaties to true if 
        /// the desired sub expression
        /// evaluates to true on an item that is specified with the tag argument.
        /// </summary>
        /// <param name="tag">nesting sub sequence</param>
        /// <param name="subExpression">sub expression between the parenthesis of the contains operator.</param>
        /// <returns>An expression that describes the contains operator.</returns>
        public override IDataQueryExpression Contains(uint tag, IDataQueryExpression subExpression)
        {
            if (tag != DICOMObjectConstants.DICOM_SCHEDULED_PROCEDURE_STEP_SEQUENCE)
            {
                throw new Exception("Sorry, tag " + Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess.Tag.ToString(tag) + " not supported - only DICOM_SCHEDULED_PROCEDURE_STEP_SEQUENCE is possible");
            }
                        
            uint orTag = 0xFFFF0001;
            
            IDataQueryExpression expressionToReturn = null;
            
            // An Or cannot be nested inside Contains, so Contains is pushed into each branch:
            // Contains(A or B) becomes Contains(A) or Contains(B).
            if (((IDataObject)subExpression).HasAttribute(orTag))
            {
                //it's an or - we can't put that inside the contains..
                IDataObject[] orElements;
                IDataQueryExpression firstExpression;
                IDataQueryExpression secondExpression;

                // try to contain each member
                orElements = ((IDataObjectReadAccess)subExpression).GetDataObject(orTag);
                if (orElements.Length != QuerySequenceLength)
                {
                	ThrowIllegalStateException(true, "The Attribute value for " + Tag.ToString(orTag) + " should consist of two expressions");
                }
                               
                firstExpression = Contains(tag, (IDataQueryExpression)orElements[0]);
                secondExpression = Contains(tag, (IDataQueryExpression)orElements[1]);
                expressionToReturn = Or(firstExpression, secondExpression);
            }
            else
            {
                // its not an or
                expressionToReturn = CreateExpression();
                IDataObject[] expressionToSet = new IDataObject[1];
                expressionToSet[0] = (IDataObject)subExpression;
                ((IDataObjectWriteAccess)expressionToReturn).SetDataObject(tag, 20, 17, expressionToSet);
            }
            return expressionToReturn;
        }

        //no wildcard matches on the scheduled station AE title
        public override IDataQueryExpression Matches(uint tag, string wildcardString)
        {
            if (tag == DICOMObjectConstants.DICOM_SCHEDULED_STATION_AE_TITLE)
            {
                // Both '*' and '?' are refused for this tag; other tags pass through unchanged.
                if (wildcardString.IndexOf("*") != -1 || wildcardString.IndexOf("?") != -1)
                {
                    throw new FailException("The query expression for Scheduled Station AE Title should not contain wildcard characters " + wildcardString);
                }
            }
            return base.Matches(tag, wildcardString);
        }

        #region Helper Methods
        private IDataQueryExpression SplitDateRangeExpression(String date1, String date2)
        {
            IDataQueryExpression resultsExpression = null;

            if (LogEvent.dicomDataQueryExpressionFactory.isOn)
            {
                Log.LogInfo(LogEvent.dicomDataQueryExpressionFactory, "Splitting multi-day range");
            }
            uint tag = 0x00400002;
            int endIndex = 8;
            // For these attributes, it is assumed that they are of type Date(DA)
            date1 = date1.Replace('-', ' ').Trim();
            date2 = date2.Replace('-', ' ').Trim();

            // Each value must then be exactly eight characters, as in yyyyMMdd.
            if (endIndex != date1.Length || endIndex != date2.Length)
            {
                ThrowIllegalStateException(false, "The Attribute for tag " + Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess.Tag.ToString(tag) + " does not contain proper information.");
            }

            // The dates are ordered before expansion, so the two values can arrive in either
            // order. Equal dates take the else branch and give one day.
            if (date1.CompareTo(date2) < 0)
            {
                resultsExpression = CreateMultiDateRangeExpression(date1, date2);
            }
            else
            {
                resultsExpression = CreateMultiDateRangeExpression(date2, date1);
            }
            return resultsExpression;
        }

        private IDataQueryExpression CreateMultiDateRangeExpression(String from, String to)
        {
            // ParseExact throws on a value that is eight characters but not a valid yyyyMMdd date.
            DateTime fromDate = DateTime.ParseExact(from, dateFormatString, null);
            uint tag = 0x00400002;

            IDataQueryExpression dataExpression = null;
            // The loop body runs at least once and adds one Equals per day, chaining them with Or;
            // for 20240101 to 20240103 this gives ((d1 or d2) or d3).
            do
            {
                IDataQueryExpression exp2 = null;
                IString dataIString = (IString)Broker.GetBroker("DICOM").CreateInstance("IString");
                dataIString.Value = from;
                IDataAttributeValue dav = dataIString;
                if (dataExpression == null)
                {
                    dataExpression = Equals(tag, dav);
                }
                else
                {
                    exp2 = Equals(tag, dav);
                }
                if (dataExpression != null && exp2 != null)
                {
                    dataExpression = Or(dataExpression, exp2);
                }
                fromDate = fromDate.AddDays(1);
                from = fromDate.ToString(dateFormatString);
            } while (from.CompareTo(to) <= 0);

            return dataExpression;
        }
        #endregion

        //~ Attributes - protected /////////////////////////////////////////////////////
        protected internal IDataObject configurationData = null;
        
        //~ Constants //////////////////////////////////////////////////////////

        private static string dateFormatString = "yyyyMMdd";
        private bool splitMultiDayRange = false;
        private string brokerContext = "DICOM_RIS_SCU";

        /// <summary>
        /// The element count that Or builds and that And and Contains require when taking an Or
        /// apart.
        /// </summary>
        private const int QuerySequenceLength = 2;
    }
}
