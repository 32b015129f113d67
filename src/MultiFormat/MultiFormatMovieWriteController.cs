/*
 * Decides when movie output moves on to a new file as data objects stream through, and attaches
 * movie settings to each object before it is written. Init reads the settings, with a per-call
 * parameter value winning over the configuration value for each tag, then hands off to the base
 * Init. HandleOneObject raises startNewMovieFile at movie boundaries. ConstructOutputFileName
 * clears that flag after building one new name and otherwise returns the same name again.
 * WriteToConnection stamps frame rate and compression settings onto objects that accept context
 * values. Setting ControlModel overrides the frame rate and switches to one movie per series.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Resources;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.MultiFormat;

namespace Zentevik.EvvaVex.Private.Connectivity.MultiFormat
{
    /// <summary>
    /// This type supports writing a sm DataTree in a specified format block.
    /// </summary>
    public class MultiFormatMovieWriteController : MultiFormatWriteController
    {
        #region Initialization

        /// <summary>
        /// Set by HandleOneObject and cleared by ConstructOutputFileName, so a new file name is
        /// made only once per boundary object, however many times a name is requested.
        /// </summary>
        private bool startNewMovieFile = false;
        /// <summary>
        /// Returned unchanged between boundaries, and stays null until a name has been built while
        /// the flag was set.
        /// </summary>
        private string currentFileName;
        /// <summary>
        /// Initialize the Write Controller with input parameters
        /// </summary>
        /// <param name="sink">instance of sink object</param>
        /// <param name="sinkConnection">instance of sink connection object</param>
        /// <param name="accessLevel">instance of Access Object</param>
        /// <param name="brokerContext">MultiFormat</param>
        /// <param name="config">Instance of <see cref="IDataObject"/></param>
        /// <param name="inParamsData">Instance of <see cref="IDataObject"/></param>
        public override void Init(IDataSink sink, IDataSinkConnection sinkConnection, Zentevik.EvvaVex.Private.Interfaces.Dicom.Access.IDICOMConnection accessLevel, string brokerContext, IDataObject config, IDataObject inParamsData)
        {
            // Reset first so that when no CREATE_MOVIE_PER_SERIES value is found, ParameterValues
            // leaves the mode at false; all settings are read before base.Init is called.
            createMoviePerSeries = false;
            ParameterValues(config, inParamsData);
            base.Init(sink, sinkConnection, accessLevel, brokerContext, config, inParamsData);
        }

        #endregion

        #region IMultiFormatWriteController Members

        /// <summary>
        /// AccESSES the control model.
        /// </summary>
        /// <param>the control model.</param>
        public override IDataObject ControlModel
        {
            set
            {
                base.ControlModel = value;
                // Replaces any configured frame rate; the value is read as a 16-bit unsigned
                // number, and 0 means WriteToConnection adds no frame rate.
                this.frameRate = DAIUtil.GetUInt16Value(value, FRAME_RATE_TAG);
                // Assigning any control model forces per-series mode, so from then on only Series
                // objects start a new file; MFImage objects and new multiframe UIDs no longer
                // split files.
                this.createMoviePerSeries = true;
            }
        }

        #endregion

        #region private Methods

        /// <summary>
        /// Handle one data object.
        /// </summary>
        /// <param name="dataObject">The data object.</param>
        /// <param name="hierarchicalParent">The hierarchical parent.</param>
        /// <param name="pushParentIndex">Index of the push parent.</param>
        protected override void HandleOneObject(IDataObject dataObject, IDataObject hierarchicalParent, int pushParentIndex) 
        {
            if (dataObject != null) 
            {
                // A Series starts a new file in both modes.
                if (dataObject.IsKindOfType("Series"))
                {
                   startNewMovieFile = true;
                    if (LogEvent.movieDetails.isOn)
                    {
                        String intID = ((IPersistentDataObject)dataObject).ROID;
                        Log.LogInfo(LogEvent.movieDetails, 
                            "New Series Found with ROID: " + intID + ". Starting new movie File");
                    }
                }
                else if (dataObject.IsKindOfType("MFImage"))
                {
                    // In per-series mode an image stays in the current series movie.
                    if(!createMoviePerSeries)
                    {
                        startNewMovieFile = true;
                    }
                }
                else if (dataObject.HasAttribute(MF_SOP_INSTANCE_UID_TAG)) 
                {
                    //Another movie.
                    string mfSopInstanceUID = DAIUtil.GetStringValue(dataObject, MF_SOP_INSTANCE_UID_TAG);
                    // The cache starts empty, so the first object carrying a UID is treated as a
                    // new movie; the cache is also updated in per-series mode, so comparisons stay
                    // current if a split is later triggered.
                    if (mfSopInstanceUID != cachedMFSopInstanceUID) 
                    {
                        cachedMFSopInstanceUID = mfSopInstanceUID;
                        if (!createMoviePerSeries) 
                        {
                            startNewMovieFile = true;
                        }
                    }
                }
            }

            // Every object, null included, still goes through base handling after the boundary
            // check.
            base.HandleOneObject(dataObject, hierarchicalParent, pushParentIndex);
        }

        /// <summary>
        /// Constructs the name of the output file.
        /// </summary>
        /// <param name="objectType">Type of the object.</param>
        /// <returns></returns>
        protected internal override string ConstructOutputFileName(string objectType) 
        {
            // The flag is consumed here, so later calls before the next boundary return the same
            // currentFileName.
            if(startNewMovieFile == true)
            {
                if(this.outputfileName == null)
                {               
                    // With no configured output name, the name is built from the object type.
                    currentFileName = ConstructFileName(objectType);
                    AddFileNameToCollection(currentFileName,true);
                }
                else
                {
                    // Cuts from the first dot onward, so "scan.v2.avi" becomes "scan"; the field
                    // itself is overwritten, so later movies reuse the stripped stem.
                    if(outputfileName.Contains("."))
                    {
                        int index=outputfileName.IndexOf('.');
                        outputfileName=outputfileName.Remove(index);
                    }
                    // Each new movie asks for a unique name built from the same stem, so
                    // successive movies do not reuse one name.
                    currentFileName = ConstructUniqueFileName(outputfileName);
                    AddFileNameToCollection(currentFileName,false);
                }                
                startNewMovieFile = false;
            }
            // Logged on every call, including calls that reuse the current name.
            if(LogEvent.movieDetails.isOn)
            {
                Log.LogInfo(LogEvent.movieDetails, "Current File Name: " + currentFileName);
            }

            return currentFileName;
            
        }

        /// <summary>
        /// Writes to connection.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="dataObject">The data object.</param>
        protected internal override void WriteToConnection(string fileName, IDataObject dataObject) 
        {
            // Objects that do not implement IContextAccess go to the base write without any movie
            // settings.
            if ((dataObject != null) && (dataObject is IContextAccess))
            {
                // Stored as a decimal string, e.g. a frame rate of 25 becomes "25".
                if (frameRate > 0) 
                {
                    ((IContextAccess)dataObject).set_ContextObject(FRAME_RATE_TAG, Convert.ToString(this.frameRate));
                }
                
                // A compression ratio is attached only together with a codec; a ratio set without
                // a codec is dropped.
                if (compressionCodec != null) 
                {
                    ((IContextAccess)dataObject).set_ContextObject(COMPRESSION_CODECS_TAG, this.compressionCodec);
                    
                    if(compressionRatio > 0) 
                    {
                        ((IContextAccess)dataObject).set_ContextObject(COMPRESSION_RATIO_TAG, Convert.ToString(this.compressionRatio));
                    }
                }
            }

            base.WriteToConnection(fileName, dataObject);
        }
        #endregion

        #region Private fields

        /// <summary>
        /// Attribute tags used to look up the settings in the configuration, the parameters and the
        /// control model.
        /// </summary>
        private const uint FRAME_RATE_TAG = 805376513u;
        private const uint COMPRESSION_RATIO_TAG = 805376517u;
        private const uint CREATE_MOVIE_PER_SERIES_TAG = 805376519u;
        private const uint COMPRESSION_CODECS_TAG = 805377105u;
        private const uint OUTPUT_FILE_NAME_TAG = 805380131u;
        private const uint MF_SOP_INSTANCE_UID_TAG = 1074204675u;

        /// <summary>
        /// Defaults that remain in effect when a setting is not supplied.
        /// </summary>
        private bool createMoviePerSeries  = false;
        private int  frameRate  = 0;
        private int compressionRatio = 0;
        private string compressionCodec = null;  
        private string outputfileName = null;
        /// <summary>
        /// Last multiframe SOP instance UID seen, used to detect a change of movie.
        /// </summary>
        private string cachedMFSopInstanceUID;
        #endregion
        /// <summary>
        /// Parameters the values.
        /// </summary>
        /// <param name="configurationData">The configuration data.</param>
        /// <param name="performerInParamsData">The performer in params data.</param>
        private void ParameterValues(IDataObject configurationData, IDataObject performerInParamsData)
        {
            string createMoviePerSeriesValue = GetString(configurationData, performerInParamsData, CREATE_MOVIE_PER_SERIES_TAG);
            if(createMoviePerSeriesValue != null)
            {
                // Matched without regard to case, so "true" and "True" both turn the mode on; any
                // other non-null text, such as "yes", turns it off.
                if (createMoviePerSeriesValue.ToUpper(CultureInfo.InvariantCulture).Equals("TRUE")) 
                { 
                    this.createMoviePerSeries = true;
                }
                else
                { 
                    this.createMoviePerSeries = false;
                }
            }

            // Unlike the per-series flag, these fields are assigned whatever the lookup returns,
            // replacing their defaults.
            this.compressionCodec = GetString(configurationData, performerInParamsData, COMPRESSION_CODECS_TAG);
            this.frameRate = GetUInt16(configurationData, performerInParamsData, FRAME_RATE_TAG);           
            this.compressionRatio = GetUInt16(configurationData, performerInParamsData, COMPRESSION_RATIO_TAG);
            outputfileName = GetString(configurationData, performerInParamsData, OUTPUT_FILE_NAME_TAG);
        }

        /// <summary>
        /// Gets the string.
        /// </summary>
        /// <param name="configurationData">The configuration data.</param>
        /// <param name="performerInParamsData">The performer in params data.</param>
        /// <param name="tag">The tag.</param>
        /// <returns></returns>
        private string GetString(IDataObject configurationData, IDataObject performerInParamsData, uint tag)
        {
            IDataObject dataObject = configurationData;

            // A parameter value is used only when the parameter object actually carries the tag;
            // otherwise the configuration object is read.
            if ((performerInParamsData != null) && performerInParamsData.HasAttribute(tag))
            {
                dataObject = performerInParamsData;
            }

            return DAIUtil.GetStringValue(dataObject, tag);
        }

        /// <summary>
        /// Gets the U int16.
        /// </summary>
        /// <param name="configurationData">The configuration data.</param>
        /// <param name="performerInParamsData">The performer in params data.</param>
        /// <param name="tag">The tag.</param>
        /// <returns></returns>
        private ushort GetUInt16(IDataObject configurationData, IDataObject performerInParamsData, uint tag)
        {
            IDataObject dataObject = configurationData;

            // Uses the same precedence as GetString: the parameter object is read only when it
            // carries the tag, otherwise the configuration object.
            if ((performerInParamsData != null) && performerInParamsData.HasAttribute(tag))
            {
                dataObject = performerInParamsData;
            }

            return DAIUtil.GetUInt16Value(dataObject, tag);
        }
    }
}
