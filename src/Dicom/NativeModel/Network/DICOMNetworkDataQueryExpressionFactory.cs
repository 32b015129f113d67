using System;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.Query;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using DataStorageDataQueryExpressionFactory=Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query.IDataQueryExpressionFactory;
using DorlelioDataAccessFactory=Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.Query.DICOMDataQueryExpressionFactory;
using DataStorageDataQueryExpression=Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query.IDataQueryExpression;
using DorlelioDataQueryExpression=Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.Query.DICOMDataQueryExpression;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network
{
    /// <summary>
    /// QueryExpression factory
    /// </summary>
    public class DICOMNetworkDataQueryExpressionFactory : DataStorageDataQueryExpressionFactory, ISetDictionary
    {
        private static readonly String NL = SystemConstants.eol;

        protected internal IDataDictionary dictionary = null;

        protected internal Hashtable tagToQueryTable = null;

        private Boolean logIsOn = LogEvent.dicomDataQueryExpressionFactory.isOn;

        /// <summary>Public Constructor.</summary>
        public DICOMNetworkDataQueryExpressionFactory()
        {
        }

        /// <summary>Sets the dictionary.</summary>
        public virtual IDataDictionary Dictionary
        {
            set
            {
                this.dictionary = value;

                // The table is rebuilt on every assignment, so entries from a previously set
                // dictionary are discarded and not merged.
                tagToQueryTable = new Hashtable();
                String dictVersion = dictionary.DataDictionaryIdVersion;
                String dictIssuer = dictionary.DataDictionaryIdIssuer;
                String dictModality = dictionary.DataDictionaryIdModality;
                if (logIsOn)
                {
                    LogMessage("Data Dictionary " + dictVersion + " " + dictIssuer + " " + dictModality);
                }

                IList allObjectTypeDefinitions = dictionary.AllObjectTypeDefinitions;
                Int32 count = allObjectTypeDefinitions.Count;
                for (Int32 i = 0; i < count; i++)
                {
                    // Each top-level type is walked recursively, so tags of nested types reachable
                    // through queryable sequence attributes are also registered.
                    CheckAttributeQueryability((IDataObjectTypeDefinition) allObjectTypeDefinitions[i]);
                } //End for
            }
        }

        /// <summary>Returns an expression capable of matching all instances.</summary>
        /// <returns>An expression that always matches.</returns>
        public virtual DataStorageDataQueryExpression AlwaysTrue()
        {
            DataStorageDataQueryExpression alwaysTrue = CreateExpression();

            return alwaysTrue;
        }

        /// <summary>Logical AND of two expressions.</summary>
        /// <returns>An expression that matches if both of the input expressions match.</returns>
        public virtual DataStorageDataQueryExpression And(DataStorageDataQueryExpression firstExpression, DataStorageDataQueryExpression secondExpression)
        {
            // Use a copy all the attributes from the first expression.
            IDataObject firstObj = (IDataObject) firstExpression;
            Int32 firstCount = firstObj.NumberOfAttributes;

            // add all attributes and values from the second expression.
            IDataObject secondObj = (IDataObject) secondExpression;
            Int32 secondCount = secondObj.NumberOfAttributes;
            

            // Writing starts right after the copied first tags. The array is sized for the worst
            // case with no overlap, so slots past combinedArraySize stay unused when tags are
            // shared.
            Int32 combinedArraySize = firstCount;
            UInt32[] combinedTags = new UInt32[firstCount + secondCount];
            UInt32[] firstTags = firstObj.AttributeTags;
            firstTags.CopyTo(combinedTags, 0);
            foreach (UInt32 secondObjTag in secondObj.AttributeTags)
            {
                // Tags present in both expressions are added only once, and the loop below merges
                // their values.
                if (!firstObj.HasAttribute(secondObjTag))
                {
                    combinedTags[combinedArraySize++] = secondObjTag;
                } //End if
            } //End foreach

            // need to create query expression from an empty object, because a copy of
            // the original query may contain values for attribute, which would, when set from
            // a composite OR, cause a conflict and an exception.
            IDataObjectAttributeModify tmpQuery = (IDataObjectAttributeModify) CreateExpression();
            for (Int32 i = 0; i < combinedArraySize; i++)
            {
                UInt32 tag = combinedTags[i];
                try
                {
                    // Each tag is first registered without a value. A failure is only logged, and
                    // the value is still set below.
                    tmpQuery.SetAttributeNoValue(tag, -1, -1);
                }
                catch (FailException ex)
                {
                    Log.LogWarning(LogEvent.dicomDataQueryExpressionFactory, ex + NL + "Unable to setAttributeNoValue " + Tag.ToString(tag) + " - ignored ", ex);
                }
                IDataAttributeValue value = null;
                IDataAttributeValue firstValue = null;
                IDataAttributeValue secondValue = null;
                try
                {
                    if (firstObj.HasAttribute(tag))
                    {
                        firstValue = firstObj.GetAttributeValue(tag);
                        value = firstValue;
                    }
                }
                catch (NotPresentException)
                {
                }
                try
                {
                    if (secondObj.HasAttribute(tag))
                    {
                        secondValue = secondObj.GetAttributeValue(tag);
                        // When only one side holds the tag, that side's value is used. When both
                        // do, it is replaced by the merged range below.
                        value = secondValue;
                    }
                }
                catch (NotPresentException)
                {
                }
                if (firstValue != null && secondValue != null)
                {
                    // Only Dates and Times expect to support an AND of two values, with combining into a date or time range being the outcome
                    // The tests are carried out against the tag content, not the value being realized into a Date or Time, because while it is expected,
                    // it is not guaranteed. The exception is thrown if an attempt is made to add a range to a tag that cannot support it.
                    Int32 vr = GetDicomVR(tag);
                    // Only DA, TM and DT tags may appear with a value on both sides. Any other tag
                    // with two values aborts the whole AND.
                    switch (vr)
                    {
                        case Vr.DA:
                            break;
                        case Vr.TM:
                            break;
                        default:
                            if (vr != Vr.DT)
                            {
                                ThrowIllegalStateException(false, "Attempt to perform an AND with tag: " + Tag.ToString(tag) + " having two values.");
                            }
                            break;
                    }
                    // GetDateTimeRange throws unless the two values form compatible opposite
                    // half-open ranges. Two plain equality values on the same date tag are
                    // therefore rejected.
                    value = GetDateTimeRange(tag, firstValue, secondValue);
                } //End if
                // A tag whose value lookup raised NotPresentException on both sides is set with a
                // null value.
                tmpQuery.SetAttributeValue(tag, -1, -1, value);
            } //End for

            return (DataStorageDataQueryExpression) tmpQuery;
        } //End function And

        /// <summary>Logical OR of two expressions.</summary>
        /// <returns>An expression that matches if either of the input expressions match.</returns>
        /// <remarks>
        /// The default implementation throws an exception.
        /// </remarks>
        public virtual DataStorageDataQueryExpression Or(DataStorageDataQueryExpression firstExpression, DataStorageDataQueryExpression secondExpression)
        {
            ThrowIllegalStateException(false, "or Function not supported.");
            return null;
        }

        /// <summary>Logical NOT an expression.</summary>
        /// <returns>An expression that matches if the input expression did not match.</returns>
        /// <remarks>
        /// The default implementation throws an exception.
        /// </remarks>
        public virtual DataStorageDataQueryExpression Not(DataStorageDataQueryExpression expression)
        {
            ThrowIllegalStateException(false, "not Function not supported.");
            return null;
        }

        /// <summary>
        /// Create an expression from a sub-query expression. The sub-query expression is evaluated against elements defined in
        /// the dictionary (referenced by the tag). All subobjects of type referenced by the tag are tested. The expression returns 
        /// true if any of the subobjects matches. An example of sub-query expression usage would be if one wanted certain
        /// images from the medical record.
        /// medical record (referenced by TAG_OBJECT_ASSOCIATION_SEQUENCE) when one of the contained image objects
        /// contains certain series (and the subexpression would look something like this: eq(TAG_SERIES_INSTANCE_UID,"1.1.1.1"))
        /// </summary>
        /// <param name="tag">Tells which element in the dictionary describes the subobjects to perform the subo query against.</param>
        /// <param name="subExpression">the sequence to evaluate.</param>
        /// <returns>An expression that matches if either of the input expressions match.</returns>
        /// <remarks>
        /// The default implementation throws an exception.
        /// </remarks>
        public virtual DataStorageDataQueryExpression Contains(UInt32 tag, DataStorageDataQueryExpression subExpression)
        {
            ThrowIllegalStateException(false, "contains Function not supported.");
            return null;
        }

        /// <summary>
        /// Create an expression from an element in the dictionary. This expression returns true dependent on if
        /// a given element has a value. The value itself is not considered.
        /// </summary>
        /// <param name="tag">The tag to test.</param>
        /// <returns>An expression that matches on existence.</returns>
        /// <remarks>
        /// The default implementation throws an exception.
        /// </remarks>
        public virtual DataStorageDataQueryExpression Exists(UInt32 tag)
        {
            ThrowIllegalStateException(false, "exists Function not supported.");
            return null;
        }

        /// <summary>Create an expression that matches if the given element equals the test value.</summary>
        /// <returns>Expression that matches if the given element has the same value as the test element.</returns>
        public virtual DataStorageDataQueryExpression Equals(UInt32 tag, IDataAttributeValue Value)
        {
            DataStorageDataQueryExpression equalsExpr = CreateExpression();

            // Only tags registered from the dictionary's type definitions may be queried. Every
            // query operation throws for any other tag.
            if (!tagToQueryTable.ContainsKey(tag))
            {
                ThrowIllegalStateException(false, "Attempt to set non queryable tag: " + Tag.ToString(tag));
            }
            Int32 dicomVR = GetDicomVR(tag);
            if (dicomVR == Vr.DA || dicomVR == Vr.TM || dicomVR == Vr.DT)
            {
                // Equality takes a single date or time. A '-' marks a range, and ranges must be
                // built through Less/Greater and And.
                String strValue = Value != null ? ((IString)Value).Value : null;
                if (strValue != null && strValue.IndexOf("-") >= 0)
                {
                    ThrowIllegalStateException(true, "Attempt to equals with DateTime range: " + strValue);
                }
                // Null is passed through to the syntax check, which decides how a null date or
                // time is handled.
                DateOrTimeSyntaxCheck(tag, strValue, dicomVR);
            }

            //make a copy of the passed in attribute value to not mess with the clients idea of it
            DICOMDataAttribute tmpDa = new DICOMDataAttribute();
            tmpDa.Init(tag, dictionary);
            tmpDa.Value = Value;
            DICOMDataAttribute dicomVal = new DICOMDataAttribute();
            dicomVal.InitFrom(tmpDa);
            ((IDataObjectAttributeModify) equalsExpr).SetAttributeValue(tag, -1, -1, dicomVal.Value);
            return equalsExpr;
        }

        /// <summary>
        /// Create an expression from an element in the dictionary. This expression returns true 
        /// if the given element has a value which is less than the specified test value.
        /// </summary>
        /// <param name="tag">The tag to test.</param>
        /// <param name="Value">The test value.</param>
        /// <returns>Expression that matches if the given element has a value less than the test element.</returns>
        public virtual DataStorageDataQueryExpression Less(UInt32 tag, IDataAttributeValue Value)
        {
            // This delegates to the inclusive form, so the boundary value itself also matches.
            DataStorageDataQueryExpression lessEqualExpr = LessEqual(tag, Value);
            return lessEqualExpr;
        }

        /// <summary>
        /// Create an expression from an element in the dictionary. This expression returns true 
        /// if the given element has a value which is less than or equal to the specified test value.
        /// </summary>
        /// <param name="tag">The tag to test.</param>
        /// <param name="Value">The test value.</param>
        /// <returns>
        /// Expression that matches if the given element has a value less than or equal to the test element.
        /// </returns>
        [SuppressMessage("Microsoft.Security", "CA2100:Review SQL queries for security vulnerabilities", Justification = "This is only the evaluation of the database query, not the construction.")]
        public virtual DataStorageDataQueryExpression LessEqual(UInt32 tag, IDataAttributeValue Value)
        {
            // The queryability check runs before CreateExpression, so a non-queryable tag fails
            // even before dictionary initialisation is checked.
            if (!tagToQueryTable.ContainsKey(tag))
            {
                ThrowIllegalStateException(false, "Attempt to set non queryable tag: " + Tag.ToString(tag));
            }
            DataStorageDataQueryExpression lessEqualExpr = CreateExpression();

            Int32 dicomVR = GetDicomVR(tag);
            switch (dicomVR)
            {
                case Vr.DA:
                    break;
                case Vr.TM:
                    break;
                default:
                    if (dicomVR != Vr.DT)
                    {
                        ThrowIllegalStateException(false, "=< not supported for tag: " + Tag.ToString(tag));
                    }
                    break;
            }
            // The value must be an IString. The cast fails for any other value type.
            String dateTimeString = ((IString)Value).Value;
            DateOrTimeSyntaxCheck(tag, dateTimeString, dicomVR);

            // The base set function will set a Date or Time range here.
            String queryString = "-" + dateTimeString;
            ((IDataObjectWriteAccess) lessEqualExpr).SetString(tag, Vr.DATETIMERANGE, -1, new String[] {queryString});
            return lessEqualExpr;
        }

        /// <summary>
        /// Create an expression from an element in the dictionary. This expression returns true 
        /// if the given element has a value which is greater than the specified test value.
        /// </summary>
        /// <param name="tag">The tag to test.</param>
        /// <param name="Value">The test value.</param>
        /// <returns>Expression that matches if the given element has a value greater than the test element.</returns>
        public virtual DataStorageDataQueryExpression Greater(UInt32 tag, IDataAttributeValue Value)
        {
            // This delegates to the inclusive form, so the boundary value itself also matches.
            DataStorageDataQueryExpression greaterEqualExpr = GreaterEqual(tag, Value);
            return greaterEqualExpr;
        }

        /// <summary>
        /// Create an expression from an element in the dictionary. This expression returns true 
        /// if the given element has a value which is greater than or equal to the specified test value.
        /// </summary>
        /// <param name="tag">The tag to test.</param>
        /// <param name="Value">The test value.</param>
        /// <returns>Expression that matches if the given element has a greater than or equal value to the test element.</returns>
        [SuppressMessage("Microsoft.Security", "CA2100:Review SQL queries for security vulnerabilities", Justification = "This is only the evaluation of the database query, not the construction.")]
        public virtual DataStorageDataQueryExpression GreaterEqual(UInt32 tag, IDataAttributeValue Value)
        {
            if (!tagToQueryTable.ContainsKey(tag))
            {
                ThrowIllegalStateException(false, "Attempt to set non queryable tag: " + Tag.ToString(tag));
            }
            DataStorageDataQueryExpression greaterEqualExpr = CreateExpression();

            Int32 dicomVR = GetDicomVR(tag);
            switch (dicomVR)
            {
                case Vr.DA:
                    break;
                case Vr.TM:
                    break;
                default:
                    if (dicomVR != Vr.DT)
                    {
                        ThrowIllegalStateException(false, ">= not supported for tag: " + Tag.ToString(tag));
                    }
                    break;
            }
            String dateTimeString = ((IString)Value).Value;
            DateOrTimeSyntaxCheck(tag, dateTimeString, dicomVR);

            // The base set function will set a Date or Time range here.
            String queryString = dateTimeString + "-";
            ((IDataObjectWriteAccess) greaterEqualExpr).SetString(tag, Vr.DATETIMERANGE, -1, new String[] {queryString});
            return greaterEqualExpr;
        }

        /// <summary>Create an expression based on a wildcard match to a string element. This expression returns true if the given element matches the
        /// specified wildcard match pattern.  The characters '*', '-', '?' are used as wildcard matching operators.  '*' matches any string of zero 
        /// or more characters.  '?' will match one single character of any type. '-' is only used with DateTime base sequences and indicates a range matching.</summary>
        /// <returns>An expression that matches if an element matches the specified wildcard value.</returns>
        public virtual DataStorageDataQueryExpression Matches(UInt32 tag, String wildcardString)
        {
            DataStorageDataQueryExpression matchesExpr = CreateExpression();

            if (!tagToQueryTable.ContainsKey(tag))
            {
                ThrowIllegalStateException(false, "Setting non queryable tag: " + Tag.ToString(tag));
            }
            Int32 dicomVR = GetDicomVR(tag);
            switch (dicomVR)
            {
                case Vr.AE:
                case Vr.CS:
                case Vr.LO:
                case Vr.LT:
                case Vr.PN:
                case Vr.SH:
                case Vr.ST:
                case Vr.UT:
                    // A text VR on the wire can be held internally either as a range string or as
                    // a string array, and each needs a different setter.
                    Int32 dorlelioVR = GetDorlelioVR(tag);
                    if (dorlelioVR == Vr.DATETIMERANGE)
                    {
                        // Range-represented string tags only accept a pattern containing '*' or
                        // '?'. A literal value is refused here.
                        if (wildcardString.IndexOf("*") == -1 && wildcardString.IndexOf("?") == -1)
                        {
                            // The pattern is anonymised before it goes into the always-logged
                            // message, because it may carry patient data.
                            ThrowIllegalStateException(true, "The query expression contains no wildcard characters" + PatientAnonymization.AnonymizePatientInfoForDeployment(wildcardString));
                        }

                        ((IDataObjectWriteAccess) matchesExpr).SetString(tag, Vr.DATETIMERANGE, -1, new String[] {wildcardString});
                    }
                    else if (dorlelioVR == Vr.STRINGARRAY)
                    {
                        // Generic WQS
                        IStringArray strArray = new DICOMStringArrayAttributeValue();
                        // The pattern is stored as a one-element array, so a single wildcard
                        // string is matched against the tag.
                        strArray.Init(1);
                        strArray[0] = wildcardString;

                        ((IDataObjectAttributeModify) matchesExpr).SetAttributeValue(tag, Vr.STRINGARRAY, -1, strArray);
                    }
                    else
                    {
                        ThrowIllegalStateException(false, "Attempt to match on not supported tag: " + Tag.ToString(tag));
                    }
                    break;
                default:
                    // Wildcard matching is limited to the text VRs listed above, and date and time
                    // tags never reach it.
                    ThrowIllegalStateException(false, "Attempt to match on not supported tag: " + Tag.ToString(tag));
                    break;
            }
            return matchesExpr;
        }

        #region private

        /// <summary>
        /// Gets the DICOM VR for a given tag
        /// </summary>
        private Int32 GetDicomVR(UInt32 tag)
        {
            // -1 means the tag is not in the dictionary, and every caller's VR switch then falls
            // through to its rejection path.
            Int32 vr = -1;
            IDataAttributeDefinition attributeDefinition = dictionary.get_AttributeDefinition(tag);

            if (null != attributeDefinition)
            {
                vr = attributeDefinition.DICOMRepresentation;
            }
            return vr;
        }

        /// <summary>
        /// Gets the DORLELIO VR for a given tag
        /// </summary>
        private Int32 GetDorlelioVR(UInt32 tag)
        {
            Int32 vr = -1;
            IDataAttributeDefinition attributeDefinition = dictionary.get_AttributeDefinition(tag);

            if (null != attributeDefinition)
            {
                // This is the internal representation, which is distinct from the DICOM VR
                // returned by GetDicomVR for the same tag.
                vr = attributeDefinition.Representation;
            }
            return vr;
        }

        /// <summary>
        /// Force a date and time syntax check. As partial date queries are legal, a syntax check is all that is required
        /// </summary>
        /// <param name="tag">tag being tested </param>
        /// <param name="dateTime">date or time</param>
        private void DateOrTimeSyntaxCheck(UInt32 tag, String dateTime)
        {
            DateOrTimeSyntaxCheck(tag, dateTime, GetDicomVR(tag));
        }

        /// <summary>
        /// Force a date and time syntax check. As partial date queries are legal, a syntax check is all that is required
        /// </summary>
        /// <param name="tag">tag being tested</param>
        /// <param name="dateTime">date or time</param>
        /// <param name="dicomVR">corresponding VR</param>
        private void DateOrTimeSyntaxCheck(UInt32 tag, String dateTime, Int32 dicomVR)
        {
            String exceptionSpecifics = null;
            switch (dicomVR)
            {
                case Vr.DA:
                    if (!DateTimeUtil.IsCorrectDate(dateTime))
                    {
                        exceptionSpecifics = "Incorrect Date";
                    }
                    break;
                case Vr.TM:
                    if (!DateTimeUtil.IsCorrectTime(dateTime))
                    {
                        exceptionSpecifics = "Incorrect Time";
                    }
                    break;
                case Vr.DT:
                    // A DT value may be partial and may omit the fraction and the zone offset.
                    // When a '.' is present it must come after index 13.
                    Int32 timeEnd = dateTime.IndexOfAny(new Char[] {'.', '+', '-'});
                    if (timeEnd < 0)
                    {
                        timeEnd = dateTime.Length;
                    }
                    if (dateTime.IndexOf(".") >= 0 && dateTime.IndexOf(".") <= 13)
                    {
                        exceptionSpecifics = "Tag does not indicate this is a Date or Time";
                        break;
                    }
                    // Up to the first eight characters are checked as a date.
                    String DAValue = dateTime.Substring(0, Math.Min(8, timeEnd));

                    // The characters from index 8 up to the '.' or zone offset are checked as a
                    // time, so the fraction and offset are not passed to the time check.
                    String TMValue = timeEnd > 8 ? dateTime.Substring(8, timeEnd - 8) : null;
                    if (!DateTimeUtil.IsCorrectDate(DAValue) || (TMValue != null && !DateTimeUtil.IsCorrectTime(TMValue)))
                    {
                        exceptionSpecifics = "Tag does not indicate this is a Date or Time";
                    }
                    break;
                default:
                    // Any other VR, including -1 for a tag missing from the dictionary, is
                    // rejected as not a date or time.
                    exceptionSpecifics = "Tag does not indicate this is a Date or Time";
                    break;
            }
            if (exceptionSpecifics != null)
            {
                // A null dateTime reaching the DT branch would fail on Length before this point.
                // DA and TM leave null handling to DateTimeUtil.
                ThrowIllegalStateException(true, "Invalid Date or Time '" + dateTime + "' for tag " + Tag.ToString(tag) + ": " + exceptionSpecifics);
            }
        }

        /// <summary>
        /// This method takes two values, which are prospective End Points of a range and constructs a date
        /// or time range double endpoint range.
        /// </summary>
        /// <param name="tag">tag being tested</param>
        /// <param name="firstValue">first candidate range end point</param>
        /// <param name="secondValue">second candidate range end point</param>
        [SuppressMessage("Microsoft.Security", "CA2100:Review SQL queries for security vulnerabilities", Justification = "This is only the evaluation of the database query, not the construction.")]
        private IDataAttributeValue GetDateTimeRange(UInt32 tag, IDataAttributeValue firstValue, IDataAttributeValue secondValue)
        {
            // A missing side yields the other side unchanged, so no range is built from a single
            // value.
            if (firstValue == null)
            {
                return secondValue;
            }
            if (secondValue == null)
            {
                return firstValue;
            }
            String firstString = ((IString)firstValue).Value;
            String secondString = ((IString)secondValue).Value;
            if (firstString == null)
            {
                return secondValue;
            }
            if (secondString == null)
            {
                return firstValue;
            }
            Int32 firstMark = firstString.IndexOf("-");
            Int32 secondMark = secondString.IndexOf("-");
            String result = null;

            // Valid cases:
            if (firstMark == 0 && secondMark > 0 && secondMark == secondString.Length - 1 && firstString.Substring(1).CompareTo(secondString.Substring(0, secondMark)) >= 0)
            {
                DateOrTimeSyntaxCheck(tag, firstString.Substring(1));
                DateOrTimeSyntaxCheck(tag, secondString.Substring(0, secondMark));
                // The open-ended upper bound comes first and the lower bound is appended. For
                // example, "0900-" AND "-1800" gives "0900-" + "1800" = "0900-1800".
                result = secondString + firstString.Substring(1);
            }
            else if (secondMark == 0 && firstMark > 0 && firstMark == firstString.Length - 1 && secondString.Substring(1).CompareTo(firstString.Substring(0, firstMark)) >= 0)
            {
                DateOrTimeSyntaxCheck(tag, firstString.Substring(0, firstMark));
                DateOrTimeSyntaxCheck(tag, secondString.Substring(1));
                // For example, "0900-" AND "-1800" gives "0900-1800".
                result = firstString + secondString.Substring(1);
            }
                // Invalid cases
            else
            {
                // This covers two full values, two bounds in the same direction, a bound in the
                // middle of the string, and an upper end below the lower end.
                ThrowIllegalStateException(true, "AND with incompatible Date/Time ranges: " + SystemConstants.eol + Tag.ToString(tag) + " '" + firstString + "' - '" + secondString + "'");
            } //End if
            IDataAttributeValue ret = new DICOMStringAttributeValue();
            ((IString) ret).Value = result;

            return ret;
        }

        /// <summary>
        /// This method depends on the DataDictionary (client-side in DORLELIO-DAL (MIP))
        /// </summary>
        /// <param name="typeDef">type that assuming is a DICOM type or a compound DICOM type</param>
        private void CheckAttributeQueryability(IDataObjectTypeDefinition typeDef)
        {
            IList attributeDefinitions = typeDef.AttributeDefinitions;
            Int32 count = attributeDefinitions.Count;
            StringBuilder buffer = null;
            if (logIsOn)
            {
                buffer = new StringBuilder();
            }
            for (Int32 curElementIndex = 0; curElementIndex < count; curElementIndex++)
            {
                IDataAttributeDefinition currentAttributeDefinition = (IDataAttributeDefinition) attributeDefinitions[curElementIndex];
                UInt32 currentTag = currentAttributeDefinition.Tag;
                try
                {
                    // The per-attribute listing is only built when the unknown event is off. When
                    // it is on, failures are logged as stack traces instead.
                    if (logIsOn && !LogEvent.unknown.isOn)
                    {
                        buffer.Append(SystemConstants.eol);
                        buffer.Append("\t").Append(Tag.ToString(currentTag)).Append(" ").Append(typeDef.GetQueryable(currentTag)).Append(" ").Append(currentAttributeDefinition.Name);
                    }

                    bool currentTagQueryable = typeDef.GetQueryable(currentTag);
                    // Hashtable returns null for an absent key, so the first type definition that
                    // mentions a tag sets its initial flag.
                    if (tagToQueryTable[currentTag] == null)
                    {
                        tagToQueryTable[currentTag] = currentTagQueryable;
                    }
                    else
                    {
                        Boolean prev = (Boolean) tagToQueryTable[currentTag];
                        if (prev != currentTagQueryable && logIsOn)
                        {
                            buffer.Append(SystemConstants.eol);
                            buffer.Append("Conflicting queryability ").Append("values for ").Append(Tag.ToString(currentTag)).Append(" ").Append(currentAttributeDefinition.Name).Append(" (").Append(typeDef.Name).Append(") initial value was: ").Append(prev).Append("; queryable set to true. ");
                        }
                        // When a tag appears in several types, any later sighting forces it to
                        // true, so a tag is queryable if any later type definition lists it.
                        tagToQueryTable[currentTag] = true;
                    }

                    Int32 currentVR = currentAttributeDefinition.Representation;
                    if (currentTagQueryable)
                    {
                        // Only queryable sequence or nested-object attributes are descended into.
                        // Tags under a non-queryable parent are never registered through it.
                        if (currentVR == Vr.NESTEDARRAY || currentVR == Vr.NESTEDOBJECT)
                        {
                            IList nestedTypeDefs = currentAttributeDefinition.NestedObjectTypeDefinitions;
                            if (nestedTypeDefs != null && nestedTypeDefs.Count >= 1)
                            {
                                if (logIsOn)
                                {
                                    buffer.Append(SystemConstants.eol);
                                    buffer.Append("\t").Append(Tag.ToString(currentTag)).Append(" Nested Type(s): ");
                                }

                                Int32 nestedCount = nestedTypeDefs.Count;
                                for (Int32 nestedIndex = 0; nestedIndex < nestedCount; nestedIndex++)
                                {
                                    IDataObjectTypeDefinition nestedDef = (IDataObjectTypeDefinition) nestedTypeDefs[nestedIndex];

                                    if (logIsOn)
                                    {
                                        buffer.Append(SystemConstants.eol);
                                        buffer.Append("\t\t").Append(nestedDef.Name).Append(" {");
                                    }
                                    CheckAttributeQueryability(nestedDef);
                                    if (logIsOn)
                                    {
                                        buffer.Append(SystemConstants.eol);
                                        buffer.Append("\t\t} ").Append(nestedDef.Name);
                                    }
                                } //End for
                            } //End if
                        } //End if
                    } //End if
                }
                catch (NotPresentException ex)
                {
                    // A missing attribute skips only this attribute, and the rest of the type is
                    // still processed.
                    Log.LogStackTrace(LogEvent.unknown, ex);
                } //End try catch
            } //End for
            // The buffer is emitted as a single log entry per type, so nested types log their own
            // entries before the parent's entry.
            if (buffer != null && buffer.Length != 0)
            {
                LogMessage(buffer);
            }
        } //End function checkAttributeQueryability

        protected internal virtual DataStorageDataQueryExpression CreateExpression()
        {
            DataStorageDataQueryExpression expr = null;
            // Dictionary must be assigned before any expression is built.
            if (dictionary == null)
            {
                ThrowIllegalStateException(true, "Factory not initialized.");
            }
            expr = new DICOMDataQueryExpression();
            ((IPkgDataObject) expr).Init(null, dictionary);

            return expr;
        }

        protected void ThrowIllegalStateException(Boolean logAlways, String msg)
        {
            if (logAlways)
            {
                // Calls flagged logAlways are logged even when the internal log event is off,
                // while other calls are logged only when it is on.
                Log.LogInfoAlways(LogEvent.Internal, msg);
            }
            else if (LogEvent.Internal.isOn)
            {
                Log.LogInfo(LogEvent.Internal, msg);
            }
            // This method always throws. The "return null" after calls to it is never reached.
            throw new Exception(msg);
        }

        /// <summary>
        /// Log a message
        /// </summary>
        /// <param name="msg"></param>
        private void LogMessage(String msg)
        {
            Log.LogInfo(LogEvent.dicomDataQueryExpressionFactory, msg);
        }

        /// <summary>
        /// Log a message
        /// </summary>
        /// <remarks>Needed to print a single message avoiding the to print multiple messages
        /// because of the line return.
        /// @remarks .NET doesn't accept sending a CLR's StringBuilder object into the log 
        /// function, because of that we don't use StringBuilder.ToString() but indirectly 
        /// the getters and setters to have a new a full string and send it properly.
        /// </remarks>
        /// <param name="msg">message to be sent into the log.</param>
        private void LogMessage(StringBuilder msg)
        {
            // A new string is built from the buffer's characters so that only a String reaches the
            // logger.
            Log.LogInfo(LogEvent.dicomDataQueryExpressionFactory,
                        new String(msg.ToString().ToCharArray()));
        }

        #endregion

    } //End class
} //End namespace
