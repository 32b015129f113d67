using System;
using System.Collections;

using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Connectivity.Interfaces.Acrnema.NativeModel;
using Zentevik.EvvaVex.Private.Connectivity.Utilities;
using Zentevik.EvvaVex.Private.Interfaces;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Connectivity.Acrnema.Access
{
	/// <summary>
	/// Decodes the binary data contained on the ACRNEMA MOD.
	/// </summary>
	public class MODDecoder
	{
		internal MODDecoder()
			: base()
		{
			contextBroker = (Broker)Broker.GetBroker("ACRNEMA_MOD");			
		}

		//=============================
		// READ PRIMITIVES
		internal virtual IByteInputStream ByteStream
		{
			get { return inputStream; }
			set { inputStream = value; }
		}

		protected virtual void ReadBytes(uint nrOfBytes, byte[] buffer)
		{
			inputStream.ReadBytesExact((int) nrOfBytes, 0, buffer);
		}

		protected virtual byte[] ReadBytes(uint nrOfBytes)
		{
			byte[] buf = new byte[nrOfBytes];
			ReadBytes(nrOfBytes, buf);
			return buf;
		}

		/// <summary>
		/// Read a Little Endian short from the input stream;
		/// </summary>
		/// <returns> The next short from the input stream decoded Little Endian. </returns>
		protected virtual short ReadShort()
		{
			byte[] buf = ReadBytes(2);
			// Example: bytes 0x34 0x12 give 0x1234. The result is signed, so values from 0x8000 up
			// come back negative.
			short val = (short)((((int)buf[1] & 0xFF) << 8) + ((int)buf[0] & 0xFF));
			return val;
		}

		/// <summary>
		/// Read a Little Endian int from the input stream;
		/// </summary>
		/// <returns> The next int from the input stream decoded Little Endian. </returns>
		protected virtual int ReadInt()
		{
			byte[] buf = ReadBytes(4);
			int val = (((int)buf[3] & 0xFF) << 24) + (((int)buf[2] & 0xFF) << 16) +
					   (((int)buf[1] & 0xFF) << 8) + ((int)buf[0] & 0xFF);
			return val;
		}

        protected virtual string ReadString(uint nrOfChars)
        {
            byte[] buf = ReadBytes(nrOfChars);
            return StringResourcesReducer.CreateNewString(buf, 0, buf.Length);
        }

		/// <summary>
		/// Read an MOD tag from the input stream.
		/// </summary> 
		/// <returns> an MOD tag from the input stream.<br>
		/// </br>
		/// A tag is made of:<br>
		/// - a group and an element,<br>
		/// - with each of them on 2 bytes (2 bytes short), Little Endian.<br>
		/// - The result is on 4 bytes.</br></returns>
		protected virtual uint ReadTag()
		{
			// A negative short cast to uint sign-extends, so the casts are only exact for group
			// and element values below 0x8000.
			uint groupCode = (uint)ReadShort();
			uint elementCode = (uint)ReadShort();
			
			// Example: group 0x0010 and element 0x0020 give tag 0x00100020.
			uint tag = ((groupCode << 16) + elementCode);
			
			return tag;
		}

		/// <summary>
		/// Each entry is {tag, byte length}; the descriptor fixes the field order and sizes of
		/// every key record that follows.
		/// </summary>
		protected virtual uint[][] ReadDescriptor(uint nrOfEntries)
		{
			uint[][] data = new uint[nrOfEntries][];
			for (int i = 0; i < nrOfEntries; i++)
			{
				data[i] = new uint[2];
			}
			
			for (int i = 0; i < nrOfEntries; i++)
			{
				data[i][0] = ReadTag();
				data[i][1] = (uint)ReadShort();
			}
			return data;
		}

		protected virtual bool IsEndOfStream
		{
			get { return inputStream.EndOfStream; }
		}

		//============================================
		// DECODING

		// Done this way (rather than having some 'decodeXxxx' because for some of the data (e.g. Payload sequence)
		// I also need to access the result data (say result.getXxx())
		protected virtual void ReadDataObject(IDataObjectAttributeModify dataObject, uint[][] descriptor)
		{
			uint tag, length;
			int vr, dicomVr;
			const int bufEnlargeChunk = 100;
			int bufSize = bufEnlargeChunk;
			byte[] buffer = new byte[bufSize];
			string[] val = new string[1];
			IDataDictionary dict = ((IGetDataDictionary)dataObject).Dictionary;
			IDataObjectWriteAccess write = (IDataObjectWriteAccess)dataObject;
            IDataAttributeDefinition attDef;

			for (int i = 0; i < descriptor.Length; i++)
			{
				tag = descriptor[i][0];
				length = descriptor[i][1];
				// The buffer only grows, with 100 bytes of headroom, so smaller fields later reuse
				// it; the bytes past the length are stale data from earlier fields.
				if (length > bufSize)
				{
					bufSize = (int)length + bufEnlargeChunk;
					buffer = new byte[bufSize];
				}
				ReadBytes(length, buffer);
				vr = (int) AttributeCodecConstant.VR.SH;
				attDef = DAIDictionaryUtil.GetAttributeDefinition(tag, dict);

				if (attDef != null)
				{
					dicomVr = attDef.DICOMRepresentation;

					// For some of the STRINGS in the MOD we did not read the correct
					// length since the strings can be padded with spaces.
					// Try to trim it off by reading back the string value until
					// there are no spaces at the end of the string.

                    for(; (length > 0) && (buffer[length - 1u] == 32); length--)
					{
					}
                    val[0] = StringResourcesReducer.CreateNewString(buffer, 0, (int) length); 
					write.SetString(tag, vr, dicomVr, val);
				}
				else // no Definition --> Put it in byte format if ByteArray
				{
					dicomVr = 23; // UC.toInt ("OT");
					vr = (int) AttributeCodecConstant.VR.OT;
					if (length > 0)
					{
						// Only the first length bytes of the reused buffer are passed in,
						// and zero-length unknown fields are skipped.
						byte[] fieldBytes = new byte[length];
						Array.Copy(buffer, fieldBytes, (int)length);
						write.SetByte(tag, vr, dicomVr, fieldBytes);
					}
				}
			}	// loop on all Attributes

			// read the descendant reference table. In SPI OKey SR OOD ....
			int idx = ReadInt();
			int off = ReadInt();

			// Stored in the same "index:offset" form that ConvertAddress parses.
			string val1 = idx + ":" + off;
			((IACRNEMADataObject) write).Descendant = val1;
		}

        /// <summary>
        /// Read once per process from the bootstrap settings; changing it needs a restart.
        /// </summary>
        private static bool reversePKeyOKeyOrder = BootStrapping.Wall.RootGetBoolean("acrNemaReversePKeyOKeyOrder", false);

		internal virtual IList ReadKeys(string objectType, string directoryType, uint[][] keyDescr, IDataDictionary dataDictionary)
		{
            KeyDirHeader header = new KeyDirHeader();
			header.Init(inputStream, directoryType);
			int nrOfKeys = header.NrOfKeyEntries();
			OrderedCollection resultVar;
			resultVar = new OrderedCollection(nrOfKeys);
			IDataObjectAttributeModify[] result = new IDataObjectAttributeModify[nrOfKeys];

			string roidPrefix;
			roidPrefix = "<" + objectType + ">";
			for (int i = 0; i < nrOfKeys; i++)
			{
				IDataObjectAttributeModify pkey = (IDataObjectAttributeModify)DataItemsFactoryUtil.CreateIHierarchicalDataObject(contextBroker);
				//The following statement has a side effect.  The Attributes of the pkey DataObject get expanded (upwards)

				((IPersistentDataObjectInit) pkey).Init(null, dataDictionary, null);
				// This cast is ok if we have just created the IDataObject.
				
				ReadDataObject(pkey, keyDescr);
                ((IPkgDataObject)pkey).Type = objectType;
                string roid;

                if(reversePKeyOKeyOrder)
                {
				    // When reversed, roids still number from 0 but count down from the end, so the
				    // returned list keeps "<Type>0" first.
				    roid = roidPrefix + (nrOfKeys - i - 1);
                }
                else
                {
                    roid = roidPrefix + i;
                }

				((IPersistentDataObjectInit) pkey).ROID = roid;
				result[i] = pkey;
			}
            
            if(reversePKeyOKeyOrder)
            {
                for(int i = nrOfKeys - 1; i >= 0; i--)
                {
				resultVar.Add(result[i]);
                }
            }
            else
            {
                for (int i = 0; i < nrOfKeys; i++)
                {
				resultVar.Add(result[i]);
                }
            }

			return resultVar;
		}
		#region members
		//=======================
		// MEMBERS
		private IByteInputStream inputStream = null;
		private Broker contextBroker = null;
		#endregion members
	}
}
