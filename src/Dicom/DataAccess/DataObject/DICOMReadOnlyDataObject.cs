/*
 * Represents a DICOM data object as a table of attributes keyed by 32-bit tag, plus a type name
 * that is resolved against a data dictionary, plus a separate table of tagged context objects that
 * raise events when they change. Init or InitFrom must succeed exactly once before the readers,
 * AddAttribute and RemoveAttribute will work. The type and the dictionary together feed a lazily
 * cached type definition, which IsKindOfType, the verifier logging and CloseLazyBulkData use.
 * Typed setters build missing attributes through CreateAttribute and store them through
 * AddAttribute. The object also offers set operations against another object, comparison, copying,
 * and streaming to XML or binary.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using Zentevik.EvvaVex.Private.Base;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.DataAccess.Streamer;
using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Streamer;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.InformationModels;

namespace Zentevik.EvvaVex.Private.Connectivity.Dicom.DataAccess.DataObject
{
	public class DICOMReadOnlyDataObject : MarshalByRefObject, IDataAttributeValue, IDataObjectReadAccess, IDataObject, IGetDataDictionary, IDataObjectDictionaryAccess, IDataObjectLazyBulk, IXmlStreamable, IBinaryStreamable
	{
		public virtual IPersistentDataObject CreateIPersistentDataObject()
		{
			return new DICOMPersistentDataObject();
		}

		public virtual IHierarchicalDataObject CreateIHierarchicalDataObject()
		{
			return new DICOMHierarchicalDataObject();
		}

		public virtual IHierarchicalDataObjectModify CreateIHierarchicalDataObjectModify()
		{
			return null;
		}

		public virtual IDataObject CreateIDataObject()
		{
			return new DICOMDataObject();
		}

		/// <summary>
		/// Starts with room for one attribute; EnsureCapacity and CopyAttributes grow the table
		/// ahead of bulk inserts.
		/// </summary>
		public DICOMReadOnlyDataObject()
		{
			attributeTable = new UIntKeyArrayHashtable(1);
		}

		/// <summary>
		/// CreateAttribute and CopyAttributes get every new attribute from this virtual factory.
		/// CreateAttribute casts the result to IPkgDataAttribute and IDataAttributeWriteAccess, so
		/// an override must return a type that implements both.
		/// </summary>
		public virtual IDataAttribute CreateIDataAttribute()
		{
			return new DICOMDataAttribute();
		}

		/// <summary>
		/// Passes a null dictionary, and Init(string, IDataDictionary) keeps an already assigned
		/// dictionary in that case.
		/// </summary>
		public virtual void Init(string dataObjectType)
		{
			Init(dataObjectType, null);
		}

		/// <summary>
		/// A null source is only logged and leaves the object uninitialized, so Init or InitFrom
		/// can still be called later. If the source does not implement IGetDataDictionary, the
		/// dictionary set earlier stays in place.
		/// </summary>
		public virtual void InitFrom(IDataObject dataObject)
		{
			if (initialized)
			{
				throw new FailException("Object is already initialized");
			}
			if (dataObject == null)
			{
				if (LogEvent.dataObject.isOn)
				{
					Log.LogInfo(LogEvent.dataObject, "Trying to initialize from dataObject which is null.");
				}
				return;
			}
			// The flag is raised before copying because AddAttribute and the Type getter reject an
			// uninitialized object. On FailException it is lowered again, but attributes that were
			// already copied stay in the table.
			initialized = true;
			try
			{
				Type = dataObject.Type;
				if (dataObject is IGetDataDictionary)
				{
					dataDictionary = ((IGetDataDictionary)dataObject).Dictionary;
				}
				CopyAttributes(dataObject, false);
			}
			catch (FailException)
			{
				initialized = false;
				throw;
			}
		}

		/// <summary>
		/// Matches case-insensitively, first against this object's own type and then against each
		/// ancestor in the type definition chain. For example, if type C has Super B and B has
		/// Super A, then IsKindOfType("a") on a C object returns true.
		/// </summary>
		public virtual bool IsKindOfType(string type)
		{
			if (!initialized)
			{
				throw new FailException("Object is not yet initialized");
			}
			if (string.Compare(type, dataObjectType, true, CultureInfo.InvariantCulture) == 0)
			{
				return true;
			}
			// With a cached definition the walk starts at its Super, because the object's own type
			// was already compared above. Without a dictionary definition, the type is looked up
			// in the PIIM dictionary and the walk starts at that definition itself.
			IDataObjectTypeDefinition objectTypeDefinitionCache = null;
			if (ObjectTypeDefinition != null)
			{
				objectTypeDefinitionCache = ObjectTypeDefinition.Super;
			}
			else if (dataObjectType != null)
			{
				IDataDictionary pIIMDictionary = DAIDictionaryUtil.PIIMDictionary;
				objectTypeDefinitionCache = GetObjectTypeDefMaybeNested(pIIMDictionary, dataObjectType);
			}
			while (objectTypeDefinitionCache != null)
			{
				string name = objectTypeDefinitionCache.Name;
				if (string.Compare(type, name, true, CultureInfo.InvariantCulture) == 0)
				{
					return true;
				}
				objectTypeDefinitionCache = objectTypeDefinitionCache.Super;
			}
			return false;
		}

		public virtual int NumberOfAttributes
		{
			get
			{
				if (!initialized)
				{
					throw new FailException("Object is not yet initialized");
				}
				return attributeTable.Count;
			}
		}

		public virtual string Type
		{
			get
			{
				if (!initialized)
				{
					throw new FailException("Object is not yet initialized");
				}
				return dataObjectType;
			}
			set
			{
				// A null type is stored as "FOREIGN"; ObjectTypeDefinition never resolves that
				// name. Every assignment drops the cached definition, so the next lookup uses the
				// new name.
				if (value == null)
				{
					dataObjectType = "FOREIGN";
				}
				else
				{
					dataObjectType = value;
				}
				objectTypeDefinitionCache = null;
			}
		}

		/// <summary>
		/// Builds a new OrderedCollection on each call, so callers may change it without affecting
		/// the table. Element order follows the table's enumeration.
		/// </summary>
		public virtual IList Attributes
		{
			get
			{
				if (!initialized)
				{
					throw new FailException("Object is not yet initialized");
				}
				int count = attributeTable.Count;
				OrderedCollection orderedCollection = new OrderedCollection(count);
				if (count > 0)
				{
					orderedCollection.AddAll(attributeTable);
				}
				return orderedCollection;
			}
		}

		public virtual bool HasAttribute(uint tag)
		{
			if (!initialized)
			{
				throw new FailException("Object is not yet initialized");
			}
			return attributeTable.ContainsKey(tag);
		}

		public virtual uint[] AttributeTags
		{
			get
			{
				if (!initialized)
				{
					throw new FailException("Object is not yet initialized");
				}
				// A fresh array is filled from the table's keys, so callers can keep or change it
				// freely.
				uint[] array = new uint[attributeTable.Count];
				attributeTable.GetKeys(array);
				return array;
			}
		}

		public virtual IDataAttribute GetAttribute(uint tag)
		{
			if (!initialized)
			{
				throw new FailException("Object is not yet initialized");
			}
			return (IDataAttribute)attributeTable[tag];
		}

		public virtual IDataAttributeValue GetAttributeValue(uint tag)
		{
			if (!initialized)
			{
				throw new FailException("Object is not yet initialized");
			}
			// A null lookup result is treated as an absent tag and yields null rather than an
			// exception.
			IDataAttribute dataAttribute = (IDataAttribute)attributeTable[tag];
			if (dataAttribute == null)
			{
				return null;
			}
			return dataAttribute.Value;
		}

		/// <summary>
		/// Each typed getter returns null for an absent tag and otherwise hands back whatever the
		/// attribute's matching property yields. GetAttribute throws FailException on an
		/// uninitialized object.
		/// </summary>
		public virtual byte[] GetByte(uint tag)
		{
			IDataAttributeReadAccess dataAttributeReadAccess = (IDataAttributeReadAccess)GetAttribute(tag);
			byte[] array = null;
			if (dataAttributeReadAccess != null)
			{
				array = dataAttributeReadAccess.Byte;
			}
			return array;
		}

		public virtual short[] GetInt16(uint tag)
		{
			IDataAttributeReadAccess dataAttributeReadAccess = (IDataAttributeReadAccess)GetAttribute(tag);
			short[] array = null;
			if (dataAttributeReadAccess != null)
			{
				array = dataAttributeReadAccess.Int16;
			}
			return array;
		}

		public virtual ushort[] GetUInt16(uint tag)
		{
			IDataAttributeReadAccess dataAttributeReadAccess = (IDataAttributeReadAccess)GetAttribute(tag);
			ushort[] array = null;
			if (dataAttributeReadAccess != null)
			{
				array = dataAttributeReadAccess.UInt16;
			}
			return array;
		}

		public virtual int[] GetInt32(uint tag)
		{
			IDataAttributeReadAccess dataAttributeReadAccess = (IDataAttributeReadAccess)GetAttribute(tag);
			int[] array = null;
			if (dataAttributeReadAccess != null)
			{
				array = dataAttributeReadAccess.Int32;
			}
			return array;
		}

		public virtual uint[] GetUInt32(uint tag)
		{
			IDataAttributeReadAccess dataAttributeReadAccess = (IDataAttributeReadAccess)GetAttribute(tag);
			uint[] array = null;
			if (dataAttributeReadAccess != null)
			{
				array = dataAttributeReadAccess.UInt32;
			}
			return array;
		}

		public virtual long[] GetInt64(uint tag)
		{
			IDataAttributeReadAccess dataAttributeReadAccess = (IDataAttributeReadAccess)GetAttribute(tag);
			long[] array = null;
			if (dataAttributeReadAccess != null)
			{
				array = dataAttributeReadAccess.Int64;
			}
			return array;
		}

		public virtual float[] GetSingle(uint tag)
		{
			IDataAttributeReadAccess dataAttributeReadAccess = (IDataAttributeReadAccess)GetAttribute(tag);
			float[] array = null;
			if (dataAttributeReadAccess != null)
			{
				array = dataAttributeReadAccess.Single;
			}
			return array;
		}

		public virtual double[] GetDouble(uint tag)
		{
			IDataAttributeReadAccess dataAttributeReadAccess = (IDataAttributeReadAccess)GetAttribute(tag);
			double[] array = null;
			if (dataAttributeReadAccess != null)
			{
				array = dataAttributeReadAccess.Double;
			}
			return array;
		}

		public virtual string[] GetString(uint tag)
		{
			IDataAttributeReadAccess dataAttributeReadAccess = (IDataAttributeReadAccess)GetAttribute(tag);
			string[] array = null;
			if (dataAttributeReadAccess != null)
			{
				array = dataAttributeReadAccess.String;
			}
			return array;
		}

		public virtual string[] GetDataROID(uint tag)
		{
			IDataAttributeReadAccess dataAttributeReadAccess = (IDataAttributeReadAccess)GetAttribute(tag);
			string[] array = null;
			if (dataAttributeReadAccess != null)
			{
				array = dataAttributeReadAccess.DataROID;
			}
			return array;
		}

		public virtual IDataObject[] GetDataObject(uint tag)
		{
			IDataAttributeReadAccess dataAttributeReadAccess = (IDataAttributeReadAccess)GetAttribute(tag);
			IDataObject[] array = null;
			if (dataAttributeReadAccess != null)
			{
				array = dataAttributeReadAccess.DataObject;
			}
			return array;
		}

		public virtual IBulkData[] GetBulkData(uint tag)
		{
			IDataAttributeReadAccess dataAttributeReadAccess = (IDataAttributeReadAccess)GetAttribute(tag);
			IBulkData[] array = null;
			if (dataAttributeReadAccess != null)
			{
				array = dataAttributeReadAccess.BulkData;
			}
			return array;
		}

		/// <summary>
		/// Each typed setter updates an existing attribute in place and ignores both representation
		/// arguments for it. Only a new tag uses them, through CreateAttribute, where -1 leaves
		/// that representation unset. The lookup skips the initialization check, but a new tag
		/// still reaches AddAttribute, which throws if the object is not initialized.
		/// </summary>
		public virtual void SetByte(uint tag, int dorlelioRepresentation, int dicomRepresentation, byte[] values)
		{
			IDataAttributeWriteAccess dataAttributeWriteAccess = (IDataAttributeWriteAccess)attributeTable[tag];
			if (dataAttributeWriteAccess != null)
			{
				dataAttributeWriteAccess.Byte = values;
				return;
			}
			dataAttributeWriteAccess = CreateAttribute(tag, dorlelioRepresentation, dicomRepresentation);
			dataAttributeWriteAccess.Byte = values;
			AddAttribute((IDataAttribute)dataAttributeWriteAccess);
		}

		public virtual void SetInt16(uint tag, int dorlelioRepresentation, int dicomRepresentation, short[] values)
		{
			IDataAttributeWriteAccess dataAttributeWriteAccess = (IDataAttributeWriteAccess)attributeTable[tag];
			if (dataAttributeWriteAccess != null)
			{
				dataAttributeWriteAccess.Int16 = values;
				return;
			}
			dataAttributeWriteAccess = CreateAttribute(tag, dorlelioRepresentation, dicomRepresentation);
			dataAttributeWriteAccess.Int16 = values;
			AddAttribute((IDataAttribute)dataAttributeWriteAccess);
		}

		public virtual void SetUInt16(uint tag, int dorlelioRepresentation, int dicomRepresentation, ushort[] values)
		{
			IDataAttributeWriteAccess dataAttributeWriteAccess = (IDataAttributeWriteAccess)attributeTable[tag];
			if (dataAttributeWriteAccess != null)
			{
				dataAttributeWriteAccess.UInt16 = values;
				return;
			}
			dataAttributeWriteAccess = CreateAttribute(tag, dorlelioRepresentation, dicomRepresentation);
			dataAttributeWriteAccess.UInt16 = values;
			AddAttribute((IDataAttribute)dataAttributeWriteAccess);
		}

		public virtual void SetInt32(uint tag, int dorlelioRepresentation, int dicomRepresentation, int[] values)
		{
			IDataAttributeWriteAccess dataAttributeWriteAccess = (IDataAttributeWriteAccess)attributeTable[tag];
			if (dataAttributeWriteAccess != null)
			{
				dataAttributeWriteAccess.Int32 = values;
				return;
			}
			dataAttributeWriteAccess = CreateAttribute(tag, dorlelioRepresentation, dicomRepresentation);
			dataAttributeWriteAccess.Int32 = values;
			AddAttribute((IDataAttribute)dataAttributeWriteAccess);
		}

		public virtual void SetUInt32(uint tag, int dorlelioRepresentation, int dicomRepresentation, uint[] values)
		{
			IDataAttributeWriteAccess dataAttributeWriteAccess = (IDataAttributeWriteAccess)attributeTable[tag];
			if (dataAttributeWriteAccess != null)
			{
				dataAttributeWriteAccess.UInt32 = values;
				return;
			}
			dataAttributeWriteAccess = CreateAttribute(tag, dorlelioRepresentation, dicomRepresentation);
			dataAttributeWriteAccess.UInt32 = values;
			AddAttribute((IDataAttribute)dataAttributeWriteAccess);
		}

		public virtual void SetInt64(uint tag, int dorlelioRepresentation, int dicomRepresentation, long[] values)
		{
			IDataAttributeWriteAccess dataAttributeWriteAccess = (IDataAttributeWriteAccess)attributeTable[tag];
			if (dataAttributeWriteAccess != null)
			{
				dataAttributeWriteAccess.Int64 = values;
				return;
			}
			dataAttributeWriteAccess = CreateAttribute(tag, dorlelioRepresentation, dicomRepresentation);
			dataAttributeWriteAccess.Int64 = values;
			AddAttribute((IDataAttribute)dataAttributeWriteAccess);
		}

		public virtual void SetSingle(uint tag, int dorlelioRepresentation, int dicomRepresentation, float[] values)
		{
			IDataAttributeWriteAccess dataAttributeWriteAccess = (IDataAttributeWriteAccess)attributeTable[tag];
			if (dataAttributeWriteAccess != null)
			{
				dataAttributeWriteAccess.Single = values;
				return;
			}
			dataAttributeWriteAccess = CreateAttribute(tag, dorlelioRepresentation, dicomRepresentation);
			dataAttributeWriteAccess.Single = values;
			AddAttribute((IDataAttribute)dataAttributeWriteAccess);
		}

		public virtual void SetDouble(uint tag, int dorlelioRepresentation, int dicomRepresentation, double[] values)
		{
			IDataAttributeWriteAccess dataAttributeWriteAccess = (IDataAttributeWriteAccess)attributeTable[tag];
			if (dataAttributeWriteAccess != null)
			{
				dataAttributeWriteAccess.Double = values;
				return;
			}
			dataAttributeWriteAccess = CreateAttribute(tag, dorlelioRepresentation, dicomRepresentation);
			dataAttributeWriteAccess.Double = values;
			AddAttribute((IDataAttribute)dataAttributeWriteAccess);
		}

		public virtual void SetString(uint tag, int dorlelioRepresentation, int dicomRepresentation, string[] values)
		{
			IDataAttributeWriteAccess dataAttributeWriteAccess = (IDataAttributeWriteAccess)attributeTable[tag];
			if (dataAttributeWriteAccess != null)
			{
				dataAttributeWriteAccess.String = values;
				return;
			}
			dataAttributeWriteAccess = CreateAttribute(tag, dorlelioRepresentation, dicomRepresentation);
			dataAttributeWriteAccess.String = values;
			AddAttribute((IDataAttribute)dataAttributeWriteAccess);
		}

		public virtual void SetDataROID(uint tag, int dorlelioRepresentation, int dicomRepresentation, string[] values)
		{
			IDataAttributeWriteAccess dataAttributeWriteAccess = (IDataAttributeWriteAccess)attributeTable[tag];
			if (dataAttributeWriteAccess != null)
			{
				dataAttributeWriteAccess.DataROID = values;
				return;
			}
			dataAttributeWriteAccess = CreateAttribute(tag, dorlelioRepresentation, dicomRepresentation);
			dataAttributeWriteAccess.DataROID = values;
			AddAttribute((IDataAttribute)dataAttributeWriteAccess);
		}

		public virtual void SetDataObject(uint tag, int dorlelioRepresentation, int dicomRepresentation, IDataObject[] values)
		{
			IDataAttributeWriteAccess dataAttributeWriteAccess = (IDataAttributeWriteAccess)attributeTable[tag];
			if (dataAttributeWriteAccess != null)
			{
				dataAttributeWriteAccess.DataObject = values;
				return;
			}
			dataAttributeWriteAccess = CreateAttribute(tag, dorlelioRepresentation, dicomRepresentation);
			dataAttributeWriteAccess.DataObject = values;
			AddAttribute((IDataAttribute)dataAttributeWriteAccess);
		}

		public virtual void SetBulkData(uint tag, int dorlelioRepresentation, int dicomRepresentation, IBulkData[] values)
		{
			IDataAttributeWriteAccess dataAttributeWriteAccess = (IDataAttributeWriteAccess)attributeTable[tag];
			if (dataAttributeWriteAccess != null)
			{
				dataAttributeWriteAccess.BulkData = values;
				return;
			}
			dataAttributeWriteAccess = CreateAttribute(tag, dorlelioRepresentation, dicomRepresentation);
			dataAttributeWriteAccess.BulkData = values;
			AddAttribute((IDataAttribute)dataAttributeWriteAccess);
		}

		/// <summary>
		/// An absent tag is a no-op. For a present tag, removal goes through the
		/// IDataObjectModify.RemoveAttribute view of this object rather than straight to the table.
		/// </summary>
		public virtual void RemoveTag(uint tag)
		{
			IDataAttribute attribute = GetAttribute(tag);
			if (attribute != null)
			{
				IDataObjectModify dataObjectModify = (IDataObjectModify)this;
				dataObjectModify.RemoveAttribute(attribute);
			}
		}

		/// <summary>
		/// An existing attribute keeps its identity unless the requested representations differ and
		/// the tag either has no dictionary definition or fails CheckVR with its current
		/// representations. Only in that case is a fresh attribute with the requested
		/// representations created, which replaces the old one.
		/// </summary>
		public virtual void SetAttributeValue(uint tag, int dorlelioRepresentation, int dicomRepresentation, IDataAttributeValue newAttributeValue)
		{
			IDataAttributeWriteAccess dataAttributeWriteAccess = (IDataAttributeWriteAccess)attributeTable[tag];
			if (dataAttributeWriteAccess != null)
			{
				// Example: the stored attribute has representations (a, b) and the call asks for
				// (c, b). If the dictionary defines the tag and CheckVR accepts (a, b), the new
				// value goes into the old attribute and its representations stay (a, b).
				if (dorlelioRepresentation != ((IDataAttribute)dataAttributeWriteAccess).DORLELIORepresentation || dicomRepresentation != ((IDataAttribute)dataAttributeWriteAccess).DICOMRepresentation)
				{
					IDataAttributeDefinition dataAttributeDefinition = DAIDictionaryUtil.SearchAttributeDefinition(tag, dataDictionary);
					if (dataAttributeDefinition == null || !VRStringUtil.CheckVR(tag, ((IDataAttribute)dataAttributeWriteAccess).DORLELIORepresentation, ((IDataAttribute)dataAttributeWriteAccess).DICOMRepresentation, dataDictionary))
					{
						dataAttributeWriteAccess = CreateAttribute(tag, dorlelioRepresentation, dicomRepresentation);
						((IDataAttributeModifyValue)dataAttributeWriteAccess).Value = newAttributeValue;
						AddAttribute((IDataAttribute)dataAttributeWriteAccess);
						return;
					}
				}
				((IDataAttributeModifyValue)dataAttributeWriteAccess).Value = newAttributeValue;
				return;
			}
			dataAttributeWriteAccess = CreateAttribute(tag, dorlelioRepresentation, dicomRepresentation);
			((IDataAttributeModifyValue)dataAttributeWriteAccess).Value = newAttributeValue;
			AddAttribute((IDataAttribute)dataAttributeWriteAccess);
		}

		/// <summary>
		/// Clears or creates the attribute with no value. When verifier logging is on, it first
		/// logs clearing an attribute whose mandatoriness is 0 in the object's type definition. A
		/// NotPresentException during that check is ignored so that the clearing still happens.
		/// </summary>
		public virtual void SetAttributeNoValue(uint tag, int dorlelioRepresentation, int dicomRepresentation)
		{
			if (LogEvent.verifier.isOn)
			{
				try
				{
					// Tags without a definition in the type, or with no type definition at all,
					// keep the default 4 and are never reported.
					int num = 4;
					if (ObjectTypeDefinition != null && ObjectTypeDefinition.HasAttributeDefinition(tag))
					{
						num = ObjectTypeDefinition.GetMandatoriness(tag);
					}
					if (num == 0)
					{
						string message = mandatoryResetMessageTemplate + GetTagName(tag);
						Log.LogInfo(LogEvent.verifier, message);
					}
				}
				catch (NotPresentException)
				{
				}
			}
			IDataAttributeWriteAccess dataAttributeWriteAccess = (IDataAttributeWriteAccess)attributeTable[tag];
			if (dataAttributeWriteAccess != null)
			{
				if (LogEvent.verifier.isOn)
				{
					VRStringUtil.CheckVR(tag, dorlelioRepresentation, dicomRepresentation, dataDictionary);
				}
				((IDataAttributeModifyValue)dataAttributeWriteAccess).SetNoValue();
				return;
			}
			dataAttributeWriteAccess = CreateAttribute(tag, dorlelioRepresentation, dicomRepresentation);
			((IDataAttributeModifyValue)dataAttributeWriteAccess).SetNoValue();
			AddAttribute((IDataAttribute)dataAttributeWriteAccess);
		}

		/// <summary>
		/// Does the same no-value store as SetAttributeNoValue but skips all verifier checks and
		/// logging.
		/// </summary>
		protected virtual void SetMandatoryAttributeInitValue(uint tag, int dorlelioRepresentation, int dicomRepresentation)
		{
			IDataAttributeWriteAccess dataAttributeWriteAccess = (IDataAttributeWriteAccess)attributeTable[tag];
			if (dataAttributeWriteAccess != null)
			{
				((IDataAttributeModifyValue)dataAttributeWriteAccess).SetNoValue();
				return;
			}
			dataAttributeWriteAccess = CreateAttribute(tag, dorlelioRepresentation, dicomRepresentation);
			((IDataAttributeModifyValue)dataAttributeWriteAccess).SetNoValue();
			AddAttribute((IDataAttribute)dataAttributeWriteAccess);
		}

		/// <summary>
		/// Verifier logging reports a value whose runtime type does not match the attribute's
		/// DORLELIO representation, but the attribute is stored regardless.
		/// </summary>
		public virtual void AddAttribute(IDataAttribute attribute)
		{
			if (!initialized)
			{
				throw new FailException("Object is not yet initialized");
			}
			if (LogEvent.verifier.isOn && !CheckDorlelioVr(attribute))
			{
				int dorleLioRepresentation = attribute.DORLELIORepresentation;
				string expectedVr = VRStringUtil.DorlelioVrString(dorleLioRepresentation);
				StringBuilder stringBuilder = new StringBuilder("The value of data attribute does not conform to its value representation. Tag: ");
				stringBuilder.Append(attribute.Tag).Append(" Expected: ").Append(expectedVr);
				Log.LogInfo(LogEvent.verifier, stringBuilder.ToString());
			}
			// Storing by tag replaces any attribute already held under the same tag, so at most
			// one attribute exists per tag.
			attributeTable[attribute.Tag] = attribute;
		}

		/// <summary>
		/// Before removal, verifier logging reports tags whose mandatoriness in the type definition
		/// is 0 or 2. The removal itself is never blocked, and a NotPresentException raised during
		/// the check is ignored.
		/// </summary>
		public virtual void RemoveAttribute(IDataAttribute attribute)
		{
			if (!initialized)
			{
				throw new FailException("Object is not yet initialized");
			}
			uint tag = attribute.Tag;
			if (LogEvent.verifier.isOn)
			{
				try
				{
					int num = 4;
					if (ObjectTypeDefinition != null && ObjectTypeDefinition.HasAttributeDefinition(tag))
					{
						num = ObjectTypeDefinition.GetMandatoriness(tag);
					}
					if (num == 0 || num == 2)
					{
						StringBuilder stringBuilder = new StringBuilder("Trying to delete a data attribute that is mandatory for this data object. Tag: ");
						stringBuilder.Append(tag).Append(" DataObject: ").Append(this);
						Log.LogInfo(LogEvent.verifier, stringBuilder.ToString());
					}
				}
				catch (NotPresentException)
				{
				}
			}
			attributeTable.Remove(tag);
		}

		/// <summary>
		/// An InvalidCastException, such as when compareValue is not an IDataObject, is rethrown as
		/// FailException with the cast error attached.
		/// </summary>
		public virtual CompareResult Compare(IDataAttributeValue compareValue)
		{
			try
			{
				return CompareUtil.Compare(this, (IDataObject)compareValue);
			}
			catch (InvalidCastException innerException)
			{
				throw new FailException("Unequal compare types", innerException);
			}
		}

		/// <summary>
		/// Accepts only IDataObject values; anything else throws FailException before any state
		/// changes.
		/// </summary>
		public virtual void InitFrom(IDataAttributeValue dataAttributeValue)
		{
			if (!(dataAttributeValue is IDataObject))
			{
				throw new FailException("The type is not equal to this data attribute value");
			}
			InitFrom((IDataObject)dataAttributeValue);
		}

		/// <summary>
		/// The dictionary is replaced when none is set yet or when a non-null one is given. So
		/// Init("X", null) keeps an existing dictionary, while Init("X", d) always installs d.
		/// </summary>
		public virtual void Init(string newDataObjectType, IDataDictionary newDataDictionary)
		{
			if (initialized)
			{
				throw new FailException("Object is already initialized");
			}
			initialized = true;
			try
			{
				Type = newDataObjectType;
				if (dataDictionary == null || newDataDictionary != null)
				{
					dataDictionary = newDataDictionary;
				}
			}
			catch (Exception ex)
			{
				Log.LogDebug(LogEvent.dataObject, "Error occurred in initializing data object.", ex);
				initialized = false;
			}
		}

		/// <summary>
		/// Merges copies of the source's attributes into this object, replacing those with equal
		/// tags. AddAttribute still requires this object to be initialized.
		/// </summary>
		public virtual void CopyFrom(IDataObject dataObject)
		{
			CopyAttributes(dataObject, true);
		}

		public virtual void EnsureCapacity(int minNumberOfAttributes)
		{
			attributeTable.EnsureCapacity(minNumberOfAttributes);
		}

		/// <summary>
		/// Tags are cloned and sorted ascending, so attributes are added in tag order; for example,
		/// source tags {30, 10, 20} are inserted as 10, 20, 30. A NotPresentException stops the
		/// loop as a FailException, and the attributes added before it remain.
		/// </summary>
		private void CopyAttributes(IDataObject dataObject, bool viaCopyFrom)
		{
			int numberOfAttributes = dataObject.NumberOfAttributes;
			if (numberOfAttributes > 0)
			{
				uint[] array = (uint[])dataObject.AttributeTags.Clone();
				int num = array.Length;
				Array.Sort(array);
				attributeTable.EnsureCapacity(attributeTable.Count + num);
				for (int i = 0; i < num; i++)
				{
					uint tag = array[i];
					try
					{
						IDataAttribute attribute = dataObject.GetAttribute(tag);
						IDataAttribute dataAttribute = CreateIDataAttribute();
						// In the CopyFrom path each new attribute is bound to this object's
						// dictionary before taking the source's contents. In the InitFrom path the
						// attribute initializes itself entirely from the source attribute.
						if (viaCopyFrom)
						{
							((IPkgDataAttribute)dataAttribute).Init(tag, dataDictionary);
							((IPkgDataAttribute)dataAttribute).CopyFrom(attribute);
						}
						else
						{
							dataAttribute.InitFrom(attribute);
						}
						AddAttribute(dataAttribute);
					}
					catch (NotPresentException ex)
					{
						throw new FailException(ex.Message, ex);
					}
				}
			}
		}

		/// <summary>
		/// A SOP class UID is read from the tag only when the dictionary implements
		/// ISopTypeMapping, and the value is cast to IString. If no mapping yields a name,
		/// fallbackType is used, and a null result finally becomes "FOREIGN" through the Type
		/// setter. Requires an initialized object, because GetAttributeValue checks the flag.
		/// </summary>
		public virtual void DeduceType(string fallbackType)
		{
			string text = null;
			if (dataDictionary != null && dataDictionary is ISopTypeMapping)
			{
				string sopClassUID = null;
				IDataAttributeValue attributeValue = GetAttributeValue(524310u);
				if (attributeValue != null)
				{
					sopClassUID = ((IString)attributeValue).Value;
				}
				if (sopClassUID != null)
				{
					text = ((ISopTypeMapping)dataDictionary).SopClassUIDToDataObjectType(sopClassUID);
				}
			}
			if (text == null)
			{
				text = fallbackType;
			}
			Type = text;
		}

		/// <summary>
		/// Chooses the type of an object nested under the given tag, using candidate definitions
		/// from the dictionary entry for that tag. Candidates exist only when the tag's
		/// representation is 19 or 20, which CheckDorlelioVr pairs with IDataObject and
		/// IDataObjectArray. Reads the Type getter, so the object must be initialized.
		/// </summary>
		public virtual void DeduceTypeFromTag(uint tag, string fallbackType)
		{
			string text = null;
			if (dataDictionary != null)
			{
				IList list = null;
				IDataAttributeDefinition attributeDefinition = DAIDictionaryUtil.GetAttributeDefinition(tag, dataDictionary);
				if (attributeDefinition != null)
				{
					int representation = attributeDefinition.Representation;
					if (representation == 19 || representation == 20)
					{
						list = attributeDefinition.NestedObjectTypeDefinitions;
					}
				}
				else if (LogEvent.dataObject.isOn)
				{
					Log.LogDebug(LogEvent.dataObject, "Not able to determine nested object type for  undefined attribute " + GetTagName(tag) + ".");
				}
				if (list != null)
				{
					int count = list.Count;
					// An empty candidate list yields no name here, so resolution drops through to
					// fallbackType below.
					if (count == 0)
					{
						if (LogEvent.dataObject.isOn)
						{
							Log.LogInfo(LogEvent.dataObject, "Not able to determine nested object type for attribute " + attributeDefinition.Name + " from empty nested object type collection.");
						}
					}
					else if (count == 1)
					{
						IDataObjectTypeDefinition dataObjectTypeDefinition = (IDataObjectTypeDefinition)list[0];
						text = dataObjectTypeDefinition.Name;
					}
					else if (text == null)
					{
						// Among several candidates, the current type and then fallbackType are
						// accepted only if they match a candidate name case-insensitively.
						// "FOREIGN" is never matched.
						if (Type != null && !Type.Equals("FOREIGN"))
						{
							text = IsTypePresentInDictionary(list, Type);
						}
						if (text == null && fallbackType != null && !fallbackType.Equals("FOREIGN"))
						{
							text = IsTypePresentInDictionary(list, fallbackType);
						}
						if (text == null)
						{
							// The string value stored under this tag is accepted as is, without
							// checking it against the candidates. Only if it is absent does
							// PIIMMappingRules choose among them.
							text = DAIUtil.GetStringValue(this, 536940737u);
							if (text == null)
							{
								text = PIIMMappingRules.SelectNestedObjectType(list, this);
							}
							if (text == null)
							{
								if (LogEvent.dataObject.isOn)
								{
									Log.LogInfo(LogEvent.dataObject, "Not able to determine nested object type from multiple possibilities for attribute " + attributeDefinition.Name);
								}
								// Last resort: the root ancestor of the first candidate. For
								// example, if candidate C has Super B and B has Super A, the type
								// becomes A.
								IDataObjectTypeDefinition dataObjectTypeDefinition = (IDataObjectTypeDefinition)list[0];
								text = dataObjectTypeDefinition.Name;
								for (IDataObjectTypeDefinition super = dataObjectTypeDefinition.Super; super != null; super = super.Super)
								{
									text = super.Name;
								}
							}
						}
					}
				}
			}
			if (text == null)
			{
				text = fallbackType;
			}
			// Only when neither the dictionary nor fallbackType gives a name is the stored string
			// value used. When it is, the tag is removed so that it does not remain as an ordinary
			// attribute.
			if (text == null)
			{
				text = DAIUtil.GetStringValue(this, 536940737u);
				if (text != null)
				{
					RemoveTag(536940737u);
				}
			}
			Type = text;
		}

		public virtual IDataDictionary Dictionary
		{
			get
			{
				return dataDictionary;
			}
			// Replacing the dictionary drops the cached type definition, because that definition
			// came from the old dictionary.
			set
			{
				dataDictionary = value;
				objectTypeDefinitionCache = null;
			}
		}

		/// <summary>
		/// This and the two following identity properties return null when no dictionary is set.
		/// </summary>
		public virtual string DataDictionaryIdVersion
		{
			get
			{
				string result = null;
				if (dataDictionary != null)
				{
					result = dataDictionary.DataDictionaryIdVersion;
				}
				return result;
			}
		}

		public virtual string DataDictionaryIdIssuer
		{
			get
			{
				string result = null;
				if (dataDictionary != null)
				{
					result = dataDictionary.DataDictionaryIdIssuer;
				}
				return result;
			}
		}

		public virtual string DataDictionaryIdModality
		{
			get
			{
				string result = null;
				if (dataDictionary != null)
				{
					result = dataDictionary.DataDictionaryIdModality;
				}
				return result;
			}
		}

		/// <summary>
		/// Chooses the bulk-data tag by type. The VolumeDefinition check runs last, so it wins over
		/// Frame if both apply. Only values that implement both IBulkData and IIOControl are
		/// closed. Close errors are logged at debug level and not rethrown, and IsKindOfType throws
		/// FailException on an uninitialized object.
		/// </summary>
		public virtual void CloseLazyBulkData()
		{
			uint num = 2145386512u;
			if (IsKindOfType("Frame"))
			{
				num = 536940669u;
			}
			if (IsKindOfType("VolumeDefinition"))
			{
				num = 536940799u;
			}
			if (!HasAttribute(num))
			{
				return;
			}
			try
			{
				IDataAttributeValue attributeValue = GetAttributeValue(num);
				if (attributeValue is IBulkData && attributeValue is IIOControl)
				{
					try
					{
						((IIOControl)attributeValue).Close();
					}
					catch (Exception ex)
					{
						Log.LogDebug(LogEvent.dataObject, "Error occurred in closing lazy bulk.", ex);
					}
				}
			}
			catch (NotPresentException)
			{
			}
		}

		/// <summary>
		/// As an attribute value, a data object always counts as a single element.
		/// </summary>
		public virtual int NrOfElements
		{
			get
			{
				return 1;
			}
		}

		/// <summary>
		/// Sums the Size of every non-null attribute in the Attributes snapshot; an empty object
		/// yields 0.
		/// </summary>
		public virtual int Size
		{
			get
			{
				if (!initialized)
				{
					throw new FailException("Object is not yet initialized");
				}
				int num = 0;
				foreach (IDataAttribute dataAttribute in Attributes)
				{
					if (dataAttribute != null)
					{
						num += dataAttribute.Size;
					}
				}
				return num;
			}
		}

		/// <summary>
		/// Instantiates the runtime type through its parameterless constructor and returns null if
		/// that fails. If InitFrom fails, the stack trace is logged and the new instance is
		/// returned anyway, left uninitialized.
		/// </summary>
		public virtual IDataAttributeValue Copy()
		{
			IDataAttributeValue dataAttributeValue;
			try
			{
				dataAttributeValue = (IDataAttributeValue)Activator.CreateInstance(GetType());
			}
			catch (Exception ex)
			{
				Log.LogDebug(LogEvent.dataObject, "Error occurred in initialising data object.", ex);
				return null;
			}
			try
			{
				dataAttributeValue.InitFrom(this);
			}
			catch (FailException ex2)
			{
				Log.LogStackTrace(LogEvent.dataObject, ex2);
			}
			return dataAttributeValue;
		}

		/// <summary>
		/// Adds each attribute object from the argument's Attributes list as is. Attributes with
		/// equal tags replace this object's own.
		/// </summary>
		public virtual void Union(object argument)
		{
			if (!(argument is IDataObject))
			{
				throw new ArgumentException("Argument is not of interface IDataObject");
			}
			IDataObject dataObject = (IDataObject)argument;
			IList attributes = dataObject.Attributes;
			if (attributes != null)
			{
				for (int i = 0; i < attributes.Count; i++)
				{
					AddAttribute((IDataAttribute)attributes[i]);
				}
			}
		}

		/// <summary>
		/// Keeps only the tags that the argument also has. Iterating over a copied tag array lets
		/// RemoveAttribute change the table during the loop.
		/// </summary>
		public virtual void Intersection(object argument)
		{
			if (!(argument is IDataObject))
			{
				throw new ArgumentException("Argument is not of interface IDataObject");
			}
			IDataObject dataObject = (IDataObject)argument;
			uint[] array = (uint[])AttributeTags.Clone();
			foreach (uint num in array)
			{
				if (!dataObject.HasAttribute(num))
				{
					try
					{
						RemoveAttribute(GetAttribute(num));
					}
					catch (NotPresentException ex)
					{
						Log.LogStackTrace(LogEvent.dataObject, ex);
					}
				}
			}
		}

		/// <summary>
		/// Removes every tag that the argument also has, leaving only the tags unique to this
		/// object; iteration uses the same copied array.
		/// </summary>
		public virtual void Difference(object argument)
		{
			if (!(argument is IDataObject))
			{
				throw new ArgumentException("Argument is not of interface IDataObject");
			}
			IDataObject dataObject = (IDataObject)argument;
			uint[] array = (uint[])AttributeTags.Clone();
			foreach (uint num in array)
			{
				if (dataObject.HasAttribute(num))
				{
					try
					{
						RemoveAttribute(GetAttribute(num));
					}
					catch (NotPresentException ex)
					{
						Log.LogStackTrace(LogEvent.dataObject, ex);
					}
				}
			}
		}

		/// <summary>
		/// Returns the live table itself, so changes made through it bypass the initialization
		/// check, the verifier logging and the cache handling of the regular methods.
		/// </summary>
		public virtual UIntKeyArrayHashtable GetAttributeTable()
		{
			return attributeTable;
		}

		/// <summary>
		/// Builds a new attribute without adding it to the table; callers store it through
		/// AddAttribute. The verifier check runs on the requested representations, including -1
		/// values.
		/// </summary>
		public virtual IDataAttributeWriteAccess CreateAttribute(uint tag, int dorlelioRepresentation, int dicomRepresentation)
		{
			IPkgDataAttribute pkgDataAttribute = (IPkgDataAttribute)CreateIDataAttribute();
			if (LogEvent.verifier.isOn)
			{
				VRStringUtil.CheckVR(tag, dorlelioRepresentation, dicomRepresentation, dataDictionary);
			}
			// A representation of -1 means "not given", and the attribute keeps its own default
			// for it.
			if (dorlelioRepresentation != -1)
			{
				pkgDataAttribute.DORLELIORepresentation = dorlelioRepresentation;
			}
			if (dicomRepresentation != -1)
			{
				pkgDataAttribute.DICOMRepresentation = dicomRepresentation;
			}
			pkgDataAttribute.Init(tag, dataDictionary);
			return (IDataAttributeWriteAccess)pkgDataAttribute;
		}

		/// <summary>
		/// An IDICOMDataAttribute that has not decoded its value is accepted without reading Value,
		/// and a null value is accepted as well. Otherwise each representation number selects the
		/// interface the value must implement; 0 and 22 both require IByteArray.
		/// </summary>
		private bool CheckDorlelioVr(IDataAttribute attribute)
		{
			if (attribute is IDICOMDataAttribute && !((IDICOMDataAttribute)attribute).HasDecodedValue())
			{
				return true;
			}
			int dorleLioRepresentation = attribute.DORLELIORepresentation;
			IDataAttributeValue value = attribute.Value;
			if (value == null)
			{
				return true;
			}
			Type type = null;
			switch (dorleLioRepresentation)
			{
			case 0:
			case 22:
				type = typeof(IByteArray);
				break;
			case 1:
				type = typeof(IInt16);
				break;
			case 2:
				type = typeof(IInt16Array);
				break;
			case 3:
				type = typeof(IUInt16);
				break;
			case 4:
				type = typeof(IUInt16Array);
				break;
			case 5:
				type = typeof(IInt32);
				break;
			case 6:
				type = typeof(IInt32Array);
				break;
			case 7:
				type = typeof(IUInt32);
				break;
			case 8:
				type = typeof(IUInt32Array);
				break;
			case 9:
				type = typeof(IInt64);
				break;
			case 10:
				type = typeof(IInt64Array);
				break;
			case 11:
				type = typeof(ISingle);
				break;
			case 12:
				type = typeof(ISingleArray);
				break;
			case 13:
				type = typeof(IDouble);
				break;
			case 14:
				type = typeof(IDoubleArray);
				break;
			case 15:
				type = typeof(IString);
				break;
			case 16:
				type = typeof(IStringArray);
				break;
			case 19:
				type = typeof(IDataObject);
				break;
			case 20:
				type = typeof(IDataObjectArray);
				break;
			case 17:
				type = typeof(IDataROID);
				break;
			case 18:
				type = typeof(IDataROIDArray);
				break;
			case 21:
				type = typeof(IBulkData);
				break;
			}
			return type.IsInstanceOfType(value);
		}

		private string GetTagName(uint tag)
		{
			return DAIDictionaryUtil.GetTagName(tag, Dictionary);
		}

		/// <summary>
		/// Returns the candidate's own spelling of a case-insensitive match, so "ct image" matched
		/// against "CT Image" yields "CT Image"; returns null when nothing matches.
		/// </summary>
		private string IsTypePresentInDictionary(IList nestedDefColl, string type)
		{
			int i = 0;
			while (i < nestedDefColl.Count)
			{
				IDataObjectTypeDefinition dataObjectTypeDefinition = (IDataObjectTypeDefinition)nestedDefColl[i];
				if (string.Compare(dataObjectTypeDefinition.Name, type, true, CultureInfo.InvariantCulture) != 0)
				{
					i++;
					continue;
				}
				return dataObjectTypeDefinition.Name;
			}
			return null;
		}

		/// <summary>
		/// The text form comes from the DAIStreamUtil streaming of this object, so printing it
		/// walks every attribute.
		/// </summary>
		public override string ToString()
		{
			return DAIStreamUtil.StreamDataObject(this, false, true);
		}

		/// <summary>
		/// Looked up lazily and cached until Type or Dictionary changes. It is never looked up for
		/// "FOREIGN" (case-insensitive) or without a dictionary. A null result is not cached in
		/// effect, so the lookup repeats on the next read.
		/// </summary>
		public virtual IDataObjectTypeDefinition ObjectTypeDefinition
		{
			get
			{
				if (objectTypeDefinitionCache == null && dataDictionary != null && string.Compare(dataObjectType, "FOREIGN", true, CultureInfo.InvariantCulture) != 0)
				{
					objectTypeDefinitionCache = GetObjectTypeDefMaybeNested(dataDictionary, dataObjectType);
				}
				return objectTypeDefinitionCache;
			}
		}

		/// <summary>
		/// Tries a top-level type definition first. Only if that is missing, and the dictionary
		/// implements IGetNestedObjectTypeDefinition and reports the name, is the nested definition
		/// returned.
		/// </summary>
		private IDataObjectTypeDefinition GetObjectTypeDefMaybeNested(IDataDictionary dataDictionary, string thisDataObjectType)
		{
			IDataObjectTypeDefinition dataObjectTypeDefinition = dataDictionary.GetObjectTypeDefinition(thisDataObjectType);
			if (dataObjectTypeDefinition == null)
			{
				IGetNestedObjectTypeDefinition getNestedObjectTypeDefinition = dataDictionary as IGetNestedObjectTypeDefinition;
				if (getNestedObjectTypeDefinition != null && getNestedObjectTypeDefinition.HasNestedObjectTypeDefinition(thisDataObjectType))
				{
					dataObjectTypeDefinition = ((IGetNestedObjectTypeDefinition)dataDictionary).GetNestedObjectTypeDefinition(thisDataObjectType);
				}
			}
			return dataObjectTypeDefinition;
		}

		/// <summary>
		/// Returns null for an absent tag. Otherwise it prefers the definition held by an
		/// IPkgDataAttribute and falls back to the PIIM DICOM dictionary indexed by tag. Any
		/// exception is logged and turned into null.
		/// </summary>
		public virtual IDataAttributeDefinition GetAttributeDefinition(uint tag)
		{
			IDataAttribute attribute = GetAttribute(tag);
			if (attribute == null)
			{
				return null;
			}
			try
			{
				if (attribute is IPkgDataAttribute)
				{
					return ((IPkgDataAttribute)attribute).AttributeDefinition;
				}
				return DAIDictionaryUtil.PIIMDICOMDictionary.AttributeDefinition[tag];
			}
			catch (Exception ex)
			{
				Log.LogInfo(LogEvent.dataAttribute, string.Format(" Tag {0} has thrown exception {1}, forcing to null", Tag.ToString(tag, true, true, true), ex.Message));
			}
			return null;
		}

		public virtual string GetName(uint tag)
		{
			IDataAttributeDefinition attributeDefinition = ((IDataObjectDictionaryAccess)this).GetAttributeDefinition(tag);
			if (attributeDefinition == null)
			{
				return null;
			}
			return attributeDefinition.Name;
		}

		/// <summary>
		/// Uses -1 for an absent tag, the same value CreateAttribute treats as "not given".
		/// </summary>
		public virtual int GetDORLELIORepresentation(uint tag)
		{
			IDataAttribute attribute = GetAttribute(tag);
			if (attribute == null)
			{
				return -1;
			}
			return attribute.DORLELIORepresentation;
		}

		public virtual int GetDICOMRepresentation(uint tag)
		{
			IDataAttribute attribute = GetAttribute(tag);
			if (attribute == null)
			{
				return -1;
			}
			return attribute.DICOMRepresentation;
		}

		public event ContextObjectEventHandler ContextObjectAdded;

		public event ContextObjectEventHandler ContextObjectRemoved;

		public event ContextObjectEventHandler ContextObjectChanged;

		/// <summary>
		/// Context objects live in their own table, created with capacity 8 on first write, and are
		/// unrelated to the attributes. Reading from an object that has none yields null.
		/// </summary>
		public virtual object this[uint tag]
		{
			get
			{
				if (contextObjects == null)
				{
					return null;
				}
				return contextObjects[tag];
			}
			set
			{
				if (contextObjects == null)
				{
					contextObjects = new UIntKeyArrayHashtable(8);
				}
				bool flag = contextObjects.Contains(tag);
				contextObjects[tag] = value;
				// ContextObjectChanged is raised only for a tag that already existed and only when
				// it has subscribers. If it has none, execution falls through and
				// ContextObjectAdded is raised for the replacement as well.
				if (flag && this.ContextObjectChanged != null)
				{
					this.ContextObjectChanged(this, new uint[]
					{
						tag
					}, new object[]
					{
						value
					});
					return;
				}
				if (this.ContextObjectAdded != null)
				{
					this.ContextObjectAdded(this, new uint[]
					{
						tag
					}, new object[]
					{
						value
					});
				}
			}
		}

		/// <summary>
		/// ContextObjectRemoved is raised only when the removed entry held a non-null object, so a
		/// stored null or an absent tag is removed silently.
		/// </summary>
		public virtual void Remove(uint tag)
		{
			if (contextObjects != null)
			{
				object obj = contextObjects[tag];
				contextObjects.Remove(tag);
				if (obj != null && this.ContextObjectRemoved != null)
				{
					this.ContextObjectRemoved(this, new uint[]
					{
						tag
					}, new object[]
					{
						obj
					});
				}
			}
		}

		/// <summary>
		/// Empties the table without raising ContextObjectRemoved for the entries.
		/// </summary>
		public virtual void Clear()
		{
			if (contextObjects != null)
			{
				contextObjects.Clear();
			}
		}

		public virtual int Count
		{
			get
			{
				if (contextObjects == null)
				{
					return 0;
				}
				return contextObjects.Count;
			}
		}

		/// <summary>
		/// Returns null rather than an empty array when there are no context objects; the same
		/// holds for Objects.
		/// </summary>
		public virtual uint[] Tags
		{
			get
			{
				if (contextObjects == null || contextObjects.Count == 0)
				{
					return null;
				}
				int count = contextObjects.Count;
				uint[] array = new uint[count];
				object[] keys = new object[count];
				contextObjects.Keys.CopyTo(keys, 0);
				for (int i = 0; i < count; i++)
				{
					array[i] = (uint)keys[i];
				}
				return array;
			}
		}

		public virtual object[] Objects
		{
			get
			{
				if (contextObjects == null || contextObjects.Count == 0)
				{
					return null;
				}
				int count = contextObjects.Count;
				object[] array = new object[count];
				ICollection values = contextObjects.Values;
				values.CopyTo(array, 0);
				return array;
			}
		}

		public virtual bool ContainsTag(uint tag)
		{
			return contextObjects != null && contextObjects.ContainsKey(tag);
		}

		public virtual bool ContainsObject(object theObject)
		{
			return contextObjects != null && contextObjects.ContainsValue(theObject);
		}

		/// <summary>
		/// Writes into a new MemoryStream, bulk data included, and rewinds it to position 0 so the
		/// caller can read from the start.
		/// </summary>
		public Stream ToXmlStream()
		{
			Stream stream = new MemoryStream();
			DataObjectToXMLStreamer dataObjectToXMLStreamer = new DataObjectToXMLStreamer();
			dataObjectToXMLStreamer.IsStreamingIBulkData = true;
			dataObjectToXMLStreamer.WriteDataObject(stream, this);
			stream.Position = 0L;
			return stream;
		}

		/// <summary>
		/// Writes, bulk data included, into the caller's stream at its current position and leaves
		/// that position unchanged afterwards.
		/// </summary>
		public void ToBinaryStream(Stream inStream)
		{
			DataObjectToBinaryStreamer dataObjectToBinaryStreamer = new DataObjectToBinaryStreamer();
			dataObjectToBinaryStreamer.IsStreamingIBulkData = true;
			dataObjectToBinaryStreamer.WriteDataObject(inStream, this);
		}

		private const string mandatoryResetMessageTemplate = "Illegal to set mandatory attribute's value to null: ";

		private IDataDictionary dataDictionary;

		/// <summary>
		/// Resolved from dataDictionary and dataObjectType and reset whenever either changes.
		/// </summary>
		private IDataObjectTypeDefinition objectTypeDefinitionCache;

		/// <summary>
		/// Until Init or the Type setter runs, the object's type is "FOREIGN".
		/// </summary>
		private string dataObjectType = "FOREIGN";

		/// <summary>
		/// Maps each tag to its single attribute; all attribute reads and writes go through this
		/// table.
		/// </summary>
		private UIntKeyArrayHashtable attributeTable;

		/// <summary>
		/// Guards most public members; set only by Init and InitFrom, and lowered again when they
		/// fail.
		/// </summary>
		protected bool initialized = false;

		/// <summary>
		/// Stays null until the first indexer write; readers treat null as empty.
		/// </summary>
		private UIntKeyArrayHashtable contextObjects;
	}
}
