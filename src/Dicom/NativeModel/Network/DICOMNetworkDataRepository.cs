/*
 * Builds and hands out DICOM network connections. Init stores the configuration data, picks a
 * broker for the configured context and sets up a dictionary factory from the queryable definition
 * and the system's application list. Settings pushed in beforehand, such as the TCP/IP connection,
 * presentation contexts, role-reversal SOP class, association usage, session ID and import
 * dictionary, are held in fields and copied onto each connection that ConnectToRepository gets
 * from the broker. ConnectToSource does a reduced version of this for source access.
 * VerifyUsability and VolumeLabel each open a short-lived connection through ConnectToRepository
 * and close it again.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;

using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;

using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.DataAccess;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.NativeModel.Network
{
    /// <summary>
    /// Implements many small setter interfaces so callers can configure it through whichever
    /// interface they hold; most setters only store a value that is applied to later connections.
    /// </summary>
    public class DICOMNetworkDataRepository : IDataRepository, IDataSource, IGetDataDictionary, ISetUsageContext,
                                              IBrokerContext, ISetTCPIPConnection, IDICOMNetwork, IConfiguration,
                                              IVerifyUsability, IGetVolumeLabel,
                                              ISetPresentationContext, IRequestRoleReversal, IDICOMAssociationContext, ISessionID
    {
        /// <summary>
        /// Configuration attribute tag read by QueryableDefinition; the attribute is optional.
        /// </summary>
        private const uint queryableDefinitionTag = 0x3001107C;
        /// <summary>
        /// VR code passed to ConfigUtil to fetch the application list from the "System" parent of
        /// the configuration.
        /// </summary>
        private const uint dataObjectArrayVR = 0x30011483;

        /// <summary>
        /// Copied onto each repository connection when non-null; protected so subclasses can set it
        /// directly.
        /// </summary>
        protected string sessionStoreID;

        /// <summary>
        /// Created from the broker in Init and null until then, so the dictionary getters return
        /// null before Init.
        /// </summary>
        private IGetDataDictionary dictionaryFactory;
        /// <summary>
        /// Replaced whenever BrokerContext is assigned, so it always matches the current context
        /// name.
        /// </summary>
        private IBroker contextBroker;

        #region IConfiguration descendants etc
        public DICOMNetworkDataRepository()
        {
            // Field initializers run first, so this assigns "DICOM" back to itself; its effect is
            // the setter fetching the broker for that context before Init uses it.
            BrokerContext = brokerContext;
        }

        private IDataObject configurationData;
        /// <summary>
        /// Set by Init, or directly; connections receive whatever object is held here when they are
        /// created.
        /// </summary>
        public virtual IDataObject ConfigurationData
        {
            get { return configurationData; }
            set { configurationData = value; }
        }

        /// <summary>
        /// Returns null both when the attribute is absent and when reading it throws
        /// NotPresentException; the log lines are built only when repository logging is on.
        /// </summary>
        private IDataObject[] QueryableDefinition
        {
            get
            {
                IDataObject[] queryableDefinition = null;
                try
                {
                    if (configurationData.HasAttribute(queryableDefinitionTag))
                    {
                        queryableDefinition = DAIUtil.GetDataObjectArrayValue(configurationData, queryableDefinitionTag);
                    }
                }
                catch (NotPresentException) 
                {
                    // it is optional
                }
                if(LogEvent.repository.isOn)
                {
                    if (queryableDefinition == null)
                    {
                        Base.Utilities.Logging.Log.LogInfo(LogEvent.repository, "No Queryable Definition " + Tag.ToString(queryableDefinitionTag) + " present in Configuration Data");
                    }
                    else
                    {
                        Base.Utilities.Logging.Log.LogInfo(LogEvent.repository, "Queryable Definition: " + queryableDefinition);
                    }
                }
                return queryableDefinition;
            }
        }

        /// <summary>
        /// May be called again with the same object, which rebuilds the dictionary factory; a
        /// different object after the first call, or null, throws FailException.
        /// </summary>
        public virtual void Init(IDataObject initData)
        {
            StringBuilder initFailedMessage;
            if (configurationData != null && configurationData != initData)
            {
                initFailedMessage = new StringBuilder("DICOMNetworkDataRepository");
                initFailedMessage.Append(" is already initialised with another identity.");
                throw new FailException(initFailedMessage.ToString());
            }
            else if (initData == null)
            {
                initFailedMessage = new StringBuilder("Incomplete initialization");
                initFailedMessage.Append(" information.");
                throw new FailException(initFailedMessage.ToString());
            }

            // The configured broker context overrides the default only when non-null, and must be
            // applied before the dictionary factory is created from contextBroker.
            string dictionaryBroker = ConfigUtil.DetermineNativeBrokerContext(initData);
            if (dictionaryBroker != null)
            {
                BrokerContext = dictionaryBroker;
            }
            configurationData = initData;
            dictionaryFactory = (IGetDataDictionary)contextBroker.CreateInstance("IGetDataDictionary");

            // Now Init the DataFilterDictionary with the QueryableDefinition

            IDataObject[] queryableDefinition = QueryableDefinition;
            // The application list is optional; when absent, null is passed to InitNetwork as the
            // associated list.
            IDataObjectArray localApplicationList = (IDataObjectArray)ConfigUtil.GetAttributeValueInParent(configurationData, "System", dataObjectArrayVR, false);
            IDataObject[] associatedApplicationList = null;
            if (localApplicationList != null)
            {
                // Copies every element: indices run from 0 to NrOfElements - 1 inclusive, so 3
                // elements give the range 0..2.
                associatedApplicationList = localApplicationList.GetElementsRange(0, localApplicationList.NrOfElements - 1);
            }
            ((IDICOMDataDictionaryFactory)dictionaryFactory).InitNetwork(queryableDefinition, associatedApplicationList);

            // Applies an import dictionary set before Init, which SetACPImportContext could not
            // forward while the factory was still null.
            if (exportTargetDictionary != null && dictionaryFactory is ISetUsageContext)
            {
                //Data Acces to get rid of filters etc.
                ((ISetUsageContext)dictionaryFactory).SetACPImportContext(exportTargetDictionary, null);
            }
        }

        /// <summary>
        /// Takes a fresh connection object from the broker, applies each stored setting the object
        /// supports, then lets it connect; it must also implement ISetDictionaryFactory and
        /// IConfiguration, or the casts throw InvalidCastException.
        /// </summary>
        public virtual IDataRepositoryConnection ConnectToRepository()
        {
            IDataRepositoryConnection connection = (IDataRepositoryConnection)contextBroker.CreateInstance("IDataRepositoryConnection");

            // Session ID, TCP/IP connection, association usage and role reversal are optional on
            // the connection and are skipped when it lacks the interface.
            if (connection is ISessionID && sessionStoreID != null)
            {
                ((ISessionID)connection).SessionID = sessionStoreID;
            }

            if (connection is ISetTCPIPConnection)
            {
                ((ISetTCPIPConnection)connection).TCPIPConnection = networkConnection;
            }

            IDICOMAssociationContext da = connection as IDICOMAssociationContext;
            if (da != null) 
            {
                 da.AssociationUsage = associationContext;
            }

            // The role reversal request goes out only when RequestScuScpRoleReversal stored a UID.
            if (affectedSOPClassUID != null && connection is IRequestRoleReversal)
            {
                ((IRequestRoleReversal)connection).RequestScuScpRoleReversal(affectedSOPClassUID);
            }

            if (connection is ISetPresentationContext && presentationContextArray != null)
            {
                ((ISetPresentationContext)connection).PresentationContexts = presentationContextArray;
                // Later connections receive no presentation contexts unless PresentationContexts
                // is set again.
                presentationContextArray = null; //allowd for single connect situation
            }

            ((ISetDictionaryFactory)connection).DictionaryFactory = dictionaryFactory;
            ((IConfiguration)connection).ConfigurationData = configurationData;
            
            // The broker object is itself a repository; its own ConnectToRepository makes the
            // connection, and the connection it returns is the one handed back.
            connection = ((IDataRepository)connection).ConnectToRepository();
            return connection;
        }

        /// <summary>
        /// Returns null before Init; otherwise passes only the TCP/IP connection, dictionary
        /// factory and configuration, without session, association, role or presentation settings.
        /// </summary>
        public virtual IDataSourceConnection ConnectToSource()
        {
            // it returns a wrapper around a TaggedTextstream
            // to make the DICOM data available to a processor having the standard 
            // IDataSource - IDataProcessor - IDataReporter calling interface.

            IDataSourceConnection connection = null;
            if (configurationData == null)
            {
                return connection;
            }

            connection = (IDataSourceConnection)contextBroker.CreateInstance("IDataSourceConnection");

            if (connection is ISetTCPIPConnection)
            {
                ((ISetTCPIPConnection)connection).TCPIPConnection = networkConnection;
            }

            ((ISetDictionaryFactory)connection).DictionaryFactory = dictionaryFactory;
            ((IConfiguration)connection).ConfigurationData = configurationData;

            // The cast requires the connection returned by the inner connect to also implement
            // IDataSourceConnection.
            connection = (IDataSourceConnection)(((IDataRepository)connection).ConnectToRepository());
            return connection;
        }
        #endregion IConfiguration

        #region IGetDataDictionary

        // The underlying DICOMToTemplateDictionaryFactory provides both IGetDataDictionary and IGetIODDictionary.
        // the one used (D or I) cannot be determined at compile time (isn't known)

        public string DataDictionaryIdIssuer
        {
            get
            {
                // This getter and the next three forward to the dictionary factory and return null
                // before Init.
                if (dictionaryFactory != null)
                {
                    return dictionaryFactory.DataDictionaryIdIssuer;
                }
                return null;
            } 
        }

        public string DataDictionaryIdModality
        {
            get
            {
                if (dictionaryFactory != null)
                {
                    return dictionaryFactory.DataDictionaryIdModality;
                }
                return null;
            } 
        }

        public string DataDictionaryIdVersion
        {
            get 
            {
                if (dictionaryFactory != null)
                {
                    return dictionaryFactory.DataDictionaryIdVersion;
                }
                return null;
            } 
        }

        public virtual IDataDictionary Dictionary
        {
            // IDataDictionaryAccess
            get
            {
                if (dictionaryFactory != null)
                {
                    return dictionaryFactory.Dictionary;
                }
                return null;
            } 
        }

        // exportTargetDictionary can not be replace, as it is set before calls to Init.
        private IDataDictionary exportTargetDictionary;
        /// <summary>
        /// The second argument is not stored; null is always forwarded instead. If the factory does
        /// not exist yet, Init forwards the stored dictionary later.
        /// </summary>
        public virtual void SetACPImportContext(IDataDictionary targetDataDictionary, IDataObject targetConfigData)
        {
            exportTargetDictionary = targetDataDictionary;
            if(dictionaryFactory != null && dictionaryFactory is ISetUsageContext)
            {
                //Data Acces to get rid of filters etc.
                ((ISetUsageContext)dictionaryFactory).SetACPImportContext(exportTargetDictionary, null);
            }
        }
        #endregion

        #region IBrokerContext

        private string brokerContext = "DICOM";
        public virtual string BrokerContext
        {
            get{  return brokerContext; }
            // Fetching the broker here keeps contextBroker and the context name in step.
            set{ brokerContext = value; contextBroker = Zentevik.EvvaVex.Private.Base.Utilities.Brokering.Broker.GetBroker(brokerContext); }
        }
        #endregion

        #region ISetTcpIpConnection

        /// <summary>
        /// Set-only from outside; null if never set, and then no TCP/IP connection is assigned.
        /// </summary>
        internal ITCPIPNetworkConnection networkConnection;
        public virtual ITCPIPNetworkConnection TCPIPConnection
        {
            set{ networkConnection = value; }
        }

        #endregion

        #region ISetPresentationContex
        internal IPresentationContext[] presentationContextArray;
        public virtual IPresentationContext[] PresentationContexts
        {
            set { presentationContextArray = value; }
        }
        #endregion

        #region IVerifyUsability

        /// <summary>
        /// Opens a connection, lists the negotiated abstract syntaxes, and runs the connection's
        /// own verification only when the Verification SOP Class was negotiated. Example: two
        /// syntaxes negotiated, one of them Verification, gives a text with both listed plus the
        /// C-ECHO result, and the inner status code.
        /// </summary>
        public virtual bool VerifyUsability(out uint statusCode, out string statusText)
        {
            IDataRepositoryConnection verifierConnection = null;

            // Start values that are reported only if a later branch does not overwrite them.
            statusText = "?";
            statusCode = 1u;
            try
            {
                verifierConnection = ConnectToRepository();
            }
            catch (Exception exception)
            {
                // A failed connect returns 4096 with the exception message; there is no connection
                // to close.
                statusCode = 4096u;
                statusText = exception.Message;
                return false;
            }

            StringBuilder appendResults = new StringBuilder("");

            bool verificationNegotiated = false; //start assuming that verifiaction was NOT negotiated

            // first repport all negotiaded synatxes. (verifiaction or not)
            IList associatedSOP = ((DICOMNetworkDataRepositoryConnection)verifierConnection).AssociatedSOPs;
            // Casts the connection to the concrete DICOMNetworkDataRepositoryConnection type to
            // read its negotiated SOP list, so other connection types throw InvalidCastException.
            if (associatedSOP.Count > 0)
            {
                int nrSyntax = associatedSOP.Count;
                appendResults.Append("" + nrSyntax);
                appendResults.Append(" abstract syntaxes negotiated:");
                appendResults.Append(SystemConstants.eol);
                for (int synr = 0; synr < nrSyntax; synr++)
                {
                    string syntax = (string)associatedSOP[synr];
                    appendResults.Append("    ");
                    appendResults.Append(syntax);
                    appendResults.Append(SystemConstants.eol);
                    // Verification SOP Class UID from the DICOM standard; Trim lets padded values
                    // still match.
                    if (syntax.Trim().Equals("1.2.840.10008.1.1"))
                    { 
                        verificationNegotiated = true;
                    }
                }
            }
            else
            {
                // Connected but nothing usable was negotiated, so the connection is closed before
                // returning false.
                statusCode = 4096u;
                statusText = "Association succeeded but no common abstract syntaxes were negotiated";
                verifierConnection.CloseRepositoryConnection();
                return false; //all abstract syntaxes of the Filter-Dictionary for this DTP fail to negotiate
            }

            bool verification = false;
            if (verifierConnection is IVerifyUsability && verificationNegotiated != false) // has to be negotiated !
            {
                string statusComment;
                // Overwrites statusCode with the inner verification's code; statusComment is
                // appended after the succeed or fail prefix.
                bool verificationOK = ((IVerifyUsability)verifierConnection).VerifyUsability(out statusCode, out statusComment);
                if (verificationOK)
                {
                    appendResults.Append("C-ECHO succeeds: ");
                }
                else
                {
                    appendResults.Append("C-ECHO fails: ");
                }
                appendResults.Append(statusComment);
                statusText = appendResults.ToString();
                verification = verificationOK;
            }
            else
            {
                appendResults.Append("C-ECHO was not Negotiated (so not executed)");
                // Without a negotiated Verification syntax this is reported as success with code
                // 0, since the negotiation itself worked.
                statusCode = 0u;
                statusText = appendResults.ToString();
                verification = true;
            }

            // Closed on both paths that reach here; the no-syntax path closed it earlier.
            verifierConnection.CloseRepositoryConnection();
            verifierConnection = null;
            return verification;
        }
        #endregion

        #region IDataRepository
        /// <summary>
        /// Reading the label opens a new repository connection on every access and closes it
        /// again before returning. A connection lacking IGetVolumeLabel yields "&lt;unknown&gt;".
        /// </summary>
        public virtual string VolumeLabel
        {
            // Only IOException is wrapped; other exceptions pass through unchanged, and finally
            // closes the connection even after the return.
            get
            {
                IDataRepositoryConnection repCon = null;
                try
                {
                    repCon = ConnectToRepository();
                    if (repCon is IGetVolumeLabel)
                    {
                        return ((IGetVolumeLabel)repCon).VolumeLabel;
                    }
                    return "<unknown>";
                }
                catch (IOException e)
                {
                    throw new IOException("Connection to Repository failed", e);
                }
                finally
                {
                    if (repCon != null)
                    {
                        repCon.CloseRepositoryConnection();
                    }
                }
            }
        }
        #endregion


        #region IRequestRoleReversal
        /// <summary>
        /// Kept after use, so every later repository connection requests role reversal for this UID
        /// until it is replaced.
        /// </summary>
        private string affectedSOPClassUID;
        public void RequestScuScpRoleReversal(string sopClassUID)
        {
            affectedSOPClassUID = sopClassUID;
        }
        #endregion

        #region IDICOMAssociationContext
        /// <summary>
        /// Settable only through IDICOMAssociationContext, since the property is implemented
        /// explicitly; copied to each connection that supports it.
        /// </summary>
        protected string associationContext = AssociationContextConstants.Default;
        string IDICOMAssociationContext.AssociationUsage
        {
            set { associationContext = value; }
        }
        #endregion

        /// <summary>
        /// Read and written by callers; ConnectToRepository copies a non-null value onto
        /// connections implementing ISessionID.
        /// </summary>
        public virtual string SessionID { get { return sessionStoreID; } set { sessionStoreID = value; } }
    }
}
