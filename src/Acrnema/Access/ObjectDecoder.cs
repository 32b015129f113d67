using System;

using Zentevik.EvvaVex.Private.Base.DataAccess.Bulk;
using Zentevik.EvvaVex.Private.Base.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Config;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Connectivity.Acrnema.Access
{
    /// <summary> Decodes a byte stream to data objects in packed ACRNEMA structure. Decoding is tolerant of tags not
    /// present in the data dictionary: they will be accepted as untyped.<p>
    /// Title: Object Decoder <br>
    /// Description: This Class takes a parameter stream and builds a Parameter structure. The Object
    /// Decoder is used to read the structures we want to decipher (e.g. the content of VOL1BIOS.VOL) into a local
    /// descriptor that we then use to specify where to find content. </p>
	/// </summary>
    public class ObjectDecoder : MODDecoder, IDataObjectInput
    {
        /// <summary>
        /// When this tag appears, its value gives the number of bytes remaining in the object and
        /// so bounds decoding.
        /// </summary>
        private const uint lengthToEndTag = 0x00080001;

        // ---- members ----

        private IDataObjectWriteAccess activeDataObject;
        private IDataDictionary dataDictionary;

        private uint lastTag;
        private int minLazyBulkLength;
        private uint[] bulkTags;
        private bool lazyBulkDataJustRead;
        private bool useDataDictionary;

        private Broker contextBroker;

        private bool knownLengthToEnd;
        /// <summary>
        /// lengthToEnd counts remaining bytes including the 8-byte header of each attribute; a
        /// value below 8 means no full attribute is left.
        /// </summary>
        private int lengthToEnd = 8;

        // ---- public methods ----

        /// <summary> Create an objectReader that acts as a DataObject creator and fill.
        /// 
        /// Extends MODDecoder to define MOD-specific object
        /// reading. Instances receive a set of inputStreams decode the
        /// data and install it in the object. In general we read the contents of a specific block to discover the nature
        /// of the information and install the machinery to process it correctly.
        /// 
        /// The DataObject is built from the underlying disk content using the data dictionary it references:
        /// we process each dataset using the dictionary to help store the data in a defined format within
        /// the data object.The dictionary services supplement what the underlying disk content may
        /// or may not contain in this regard.
        /// 
        /// The stream is a sub-part of the overall stream and so is not re-openable (the decoder can never see
        /// the stream's EOS.
        /// 
        /// This data object reader assumes that there is NO EOS provided on the input stream!
        /// 
        /// </summary>
        /// <param name="inputStream">to decode from
        /// </param>
        /// <param name="theUseDataDictionary">true if to use data dictionary
        /// </param>
        /// <param name="theBulkTags">bulkTags to decode as bulk (and not part of the data object itself)
        /// </param>
        /// <param name="newMinLazyBulkLength">minimum length to use lazy-bulk
        /// 
        /// </param>
        public ObjectDecoder(IByteInputStream inputStream, bool theUseDataDictionary, uint[] theBulkTags, int newMinLazyBulkLength)
        {
            // The stream is expected to give no EOS inside an object, so the end comes from the
            // length tag or lazy bulk data.
            this.ByteStream = inputStream;
            this.useDataDictionary = theUseDataDictionary;
            this.bulkTags = theBulkTags;
            this.minLazyBulkLength = newMinLazyBulkLength;

            // Bulk data instances come from this broker context.
            contextBroker = Broker.GetBroker("ACRNEMA_MOD");
        }

        public virtual uint[] BulkTags
        {
            set { this.bulkTags = value; }
        }

        private void Failure(string why)
        {
            string msg = "Decoding problem: " + why;
            Log.LogNonRecoverableError(LogEvent.decoding, msg);
            throw new ACRNEMAException(msg);
        }

        private void Warning(string why)
        {
            string msg = "Decoding problem: " + why;
            Log.LogWarning(LogEvent.decoding, msg);
        }

        /// <summary> Read a single (complete) data object and returns it.
        /// 
        /// We consume the object from the underlying stream but we do not consume and further object data
        /// after completion. Total consumption can be problematic because of quirks such as DICOM image
        /// streams that have residual closure data added to their end. If the caller wants to retrieve
        /// that data, the stream is left positioned for it to happen.
        /// 
        /// Note that the appearance of EOS on the stream is an error: we expect to be decoding within a sub-part of the
        /// stream with a well-defined contract for termination.
        /// 
        /// Presumption is that the grouping is the first group of the object.
        /// </summary>
        public virtual void ReadDataObject(IDataObjectModify dataObject)
        {
            // The cast needs an object that supports write access, or an InvalidCastException is
            // thrown.
            activeDataObject = (IDataObjectWriteAccess)dataObject;

            if (useDataDictionary)
            {
                dataDictionary = ((IGetDataDictionary)dataObject).Dictionary;

                if (dataDictionary == null)
                {
                    // This change persists on the decoder, so later objects are decoded without a
                    // dictionary too.
                    useDataDictionary = false; // disable accesses to dictionary for a little performance boost
                }
            }
            else
            {
                ((ISetDictionary)activeDataObject).Dictionary = null;
            }
            
			// Lazy bulk data leaves the stream pointing at unread payload, so decoding has to stop
			// right after it.
			lazyBulkDataJustRead = false;

            if (LogEvent.decodingAttr.isOn)
            {
                Log.LogInfo(LogEvent.decodingAttr, "Decoding MOD Stream:");
            }

            // knownLengthToEnd and lengthToEnd are reset here, so each ReadDataObject call starts
            // without a length bound.
            knownLengthToEnd = false;
            lengthToEnd = 8;
            while (!((lazyBulkDataJustRead)
                  || (IsEndOfStream)
                  || ((knownLengthToEnd) && (lengthToEnd < 8))))
            {
                ReadDataAttribute();
			}

			// References are dropped so the decoder holds no object between calls.
			activeDataObject = null;
            dataDictionary = null;

        } 

        /// <summary> Read a single data attribute.</summary>
        private void ReadDataAttribute()
        {
            // -- read (raw) --
            uint tag = ReadTag();
            // Each attribute header is a 4-byte tag followed by a 4-byte length, which is the 8
            // subtracted below.
            int length = ReadInt();
            if (LogEvent.decodingAttr.isOn)
            {
                Log.LogInfo(LogEvent.decodingAttr, "    Tag " + Tag.ToString(tag) + ", " + length + " bytes" + (knownLengthToEnd ? " (lte=" + (lengthToEnd - 8) + ")" : ""));
            }

            // A negative length would make the later uint casts huge, so it is rejected first.
            if (length < 0)
            {
                Failure("Tag " + Tag.ToString(tag) + " has invalid length " + length); // throws Exception
            }

            // -- create new data attribute for the target object --
            CheckOrderOfAttribute(tag);

            int dorlelioVr = -1;
            int implVr = -1;

            // -- find out the data-format --
            if (useDataDictionary)
            {
                // Tags missing from the dictionary decode as Undefined, so they are stored as raw
                // bytes.
                IDataAttributeDefinition attrDef = dataDictionary.get_AttributeDefinition(tag);
                if (attrDef != null)
                {
                    implVr = DictionaryUtil.DefaultVRForImplicitVR(tag, attrDef.DICOMRepresentation);
                    dorlelioVr = DictionaryUtil.MatchingDorlelioVR(tag, implVr, attrDef.DICOMRepresentation, attrDef.Representation, attrDef.MaxMultiplicity == 1);
                }
                else
                {
                    dorlelioVr = DorlelioValueRepresentation.Undefined;
                    implVr = ImplicitValueRepresentation.Undefined;
                }
            }
            else
            {
                dorlelioVr = DorlelioValueRepresentation.Undefined;
                implVr = ImplicitValueRepresentation.Undefined;
            }

            if (bulkTags != null)
            {
                // Bulk tags override any type from the dictionary and are always routed to the
                // bulk case.
                for (int j = 0; j < bulkTags.Length; j++)
                {
                    if (tag == bulkTags[j])
                    {
                        dorlelioVr = DorlelioValueRepresentation.Unknown;
                        if (implVr == -1)
                        {
                            implVr = ImplicitValueRepresentation.Undefined;
                        }
                        break;
                    }
                }
            }

            if (knownLengthToEnd)
            {
                // Example: lengthToEnd 20 with a 4-byte attribute leaves 20 - (8 + 4) = 8, room
                // for one more header.
                lengthToEnd -= 8 + length;
                if (lengthToEnd < 0)
                {
                    Failure(length + " bytes not available (lengthToEnd)"); // this is a real problem; throws Exception
                }
            }

            // -- read the data (from raw) and store in target --
			
			// *** LENGTH-TO-END-TAG
			if (tag == lengthToEndTag)
            {
                // The value is read as one 32-bit integer, so any other length is rejected.
                if (length != 4)
                {
                    Failure("Long has length " + length);
                }
                knownLengthToEnd = true;
                // Taken from this attribute's value, it replaces the running count instead of
                // being subtracted from it.
                lengthToEnd = ReadInt();
                activeDataObject.SetUInt32(tag, DorlelioVRClass.Unsigned_Integer, ImplicitValueRepresentation.Unsigned_Long, new uint[] { (uint) lengthToEnd });
                return;
            }
			switch (length)
			{				
				// *** ZERO LENGTH ATTRIBUTE
				case 0:  
                    // It would be nice to preserve the Dorlelio-VR here, but the accessor used to represent empty data varies (invisibly to PP).
					((IDataObjectAttributeModify)activeDataObject).SetAttributeNoValue(tag, dorlelioVr, implVr);
					return;
			}

            switch (dorlelioVr)
			{
				// *** STRING REPRESENTATION
                case DorlelioValueRepresentation.String_Multi:
					// Only spaces are trimmed; the whole value is stored as one string element.
					activeDataObject.SetString(tag, dorlelioVr, implVr, new string[]{ ReadString((uint)length).Trim(new char[] { ' ' })});
					return;
				
				// *** BULK REPRESENTATION
                case DorlelioValueRepresentation.Unknown:
					// At or above the threshold the bytes stay in the stream for BulkDataStream,
					// and this ends the object.
					bool lazy = (length >= minLazyBulkLength);
					IBulkData bulk = null;
					if (lazy)
					{
						lazyBulkDataJustRead = true;
						bulk = (IBulkData) contextBroker.CreateInstance("BulkDataStream"); // Subclass of IBulkDataLazy
                        ((BulkDataStream) bulk).Init(ByteStream, length, true);
					}
					else
					{
						bulk = DataItemsFactoryUtil.CreateIBulkData(contextBroker);
						((IBulkDataMemory) bulk).Init(ReadBytes((uint)length));
					}
					activeDataObject.SetBulkData(tag, dorlelioVr, implVr, new IBulkData[]{bulk});
					return;
				
				// *** PROPRIETARY numeric 16-bit
                case DorlelioValueRepresentation.Short_Signed_Integer:
                    if (length != 2)
                    {
                        // Failure throws, so the read below happens only when the length matches.
                        Failure("Short has length " + length);
                    }
                    activeDataObject.SetInt16(tag, dorlelioVr, implVr, new short[] { ReadShort() });
                    return;
				
                case DorlelioValueRepresentation.Short_Unsigned_Integer:
					if (length != 2)
					{
						Failure("UnsignedShort has length " + length);
					}
                    activeDataObject.SetUInt16(tag, dorlelioVr, implVr, new ushort[] { (ushort)ReadShort() });
					return;
				
				// *** PROPRIETARY numeric 32-bit
                case DorlelioValueRepresentation.Integer_Signed:
					if (length != 4)
					{
						Failure("Long has length " + length);
					}
                    activeDataObject.SetInt32(tag, dorlelioVr, implVr, new int[] { ReadInt() });
					return;
				
                case DorlelioValueRepresentation.Integer_Unsigned:
					if (length != 4)
					{
						Failure("UnsignedLong has length " + length);
					}
                    activeDataObject.SetUInt32(tag, dorlelioVr, implVr, new uint[] { (uint)ReadInt() });
					return;
				
				// *** OTHER
                case DorlelioValueRepresentation.Unsigned_Integer:
                case DorlelioValueRepresentation.Undefined:
                    // Unsigned_Integer is stored as raw bytes here, not converted to a number.
                    activeDataObject.SetByte(tag, dorlelioVr, implVr, ReadBytes((uint)length));
                    return;

                default:
                    // nondefined attr -> as bytea (i.e. unknown VR !!!)
                    dorlelioVr = DorlelioValueRepresentation.Undefined;
                    implVr = ImplicitValueRepresentation.Undefined;
                    activeDataObject.SetByte(tag, dorlelioVr, implVr, ReadBytes((uint)length));
                    return;
            } // switch
        } // readSingleAttribute

        /// <summary>
        /// Out-of-order tags produce only a warning; the attribute is still decoded.
        /// </summary>
        private void CheckOrderOfAttribute(uint tag)
        {
            // lastTag starts at 0 and is not reset per object, so the first tag of a later object
            // can trigger this warning.
            if (tag <= lastTag)
            {
                string warning = "Attributes are not in ascending order:  current tag " + Tag.ToString(tag) + " follows previous tag " + Tag.ToString(lastTag);
                Warning(warning);
            }
            lastTag = tag;
        }
    }
}
