using System;
using System.Collections;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Connectivity.Utilities.CharacterConverter;
using Zentevik.EvvaVex.Private.Base.Utilities.BootStrapping;
using Zentevik.EvvaVex.Private.Base.Utilities.Caching;
using Zentevik.EvvaVex.Public.Exceptions;
using System.Text;

namespace Zentevik.EvvaVex.Private.Connectivity.Utilities
{
	/// <summary>
	/// DICOM has strict requirements about the encoding of values. Apart from typing, the only important encoding detail
	/// is the character set to use for strings. After all, it would be crazy to store non-latin strings in ascii with
	/// a complex code for each character.
	/// Character sets for DICOM are defined in "DICOM Part 5, annex E". They have reasonably basic names, like
	/// 'ISO_IR 100', instead of 'ISO 8859-1'.
	/// We refer to charset-name-like-constructs as ECMA-8 CharacterSetsIdentifications. Each 'charset' has 1, 2 or even
	/// more charsets in it.
	/// For example: we have combined charset-sets like 'ISO 2022 IR 100'. We refer to the individual 'charsets' in such
	/// combined charsets as Code Elements (CE).
	/// For example: in DICOM, ISO-IR 148 is a 'multibyte' charset, while the ECMA-8 standard/text prescribes that this
	/// charset is not multibyte. However, the suggested (default) sequence of charsets prescribed by ECMA-8 looks like
	/// ESC/ 0x2D/ 0x46 (which is the multibyte sequence).
	/// 
	/// The DORLELIO list object attended by most object operations is mostly unicode-like.
	/// When the viewstation inputs and outputs dicom objects, we therefore need 'character set creators' that convert
	/// dicom objects from or to a unicode-like DORLELIO-list object.
	/// 
	/// For CharacterSetCreators, DICOM has the love-hate operation '(0008,0005) Specific Character Set'.
	/// Input creators
	/// - read some charset from the dicom;
	/// - load the encoding to transform that charset to unicode
	/// Ouput creators
	/// - set the specific character set to some valid or reasonable first entry you like
	/// - create an encoding map for all strings and fill the map by adding all non-covered characters.
	/// - see which charsets you have added to the map, set the specific character set accordingly.
	/// - output strings in dicom syntax while replacing characters with their ecma-8 sequences.
	/// </summary>
	public class DICOMSpecificCharacterSetCreator
	{
		/// <summary>Default desired set of charsets in instance specific character set.</summary>
		private CharacterConverter.CharacterConverter[] preferenceOrder;

		/// <summary>The character sets needed to encode the examined strings.</summary>
		private CharacterConverterCollection neededConverters = new CharacterConverterCollection();


		/// <summary>How pure latin-1 charsets are encoded.</summary>
		private static bool suppressIso6InSpecificCharacterSetArray =
			Wall.RootGetBoolean("CharSets", "suppressIso6InSpecificCharacterSetArray", true);

		/// <summary>How pure latin-1 charsets are encoded.</summary>
		private static bool iso6AsFirstPreference = Wall.RootGetBoolean("CharSets", "iso6AsFirstPreference", true);


		/// <summary>Special rule, if first part of personnames.</summary>
		private static CharacterConverterCollection initialFirstEntryConverters =
			CharacterConverterBasics.ConvertersUsableWithoutCE;


		/// <summary>Special rule, if first part of personnames</summary>
		private CharacterConverterCollection allowedFirstEntryConverters = initialFirstEntryConverters.Copy();


		/// <summary>Whether a backslash separator or a tilde occurred in the examined strings.</summary>
		private bool needsSeparator, needsTilde;


		/// <summary>
		/// The array of inspected convertors, 256 uppergroups, each 256 lowergroups with a flag whether the
		/// character has been inspected. We do not inspect character 0xFFFF, so we need at least 65535 bits.
		/// </summary>
		private bool[][] handledCharacters;

		/// <summary>True as long as no string has been examined.</summary>
		private bool noAttribute = true;


		/// <summary>Constructs from string, object determines character set.</summary>
		/// <param name="preferenceSet">The preferred character sets to use by an object that uses this class.</param>
		/// <param name="addPreferenceSetToNeededConverters"></param>
		/// <exception cref="FailException"></exception>
		/// <exception cref="FailException"></exception>
		/// <exception cref="FailException"></exception>
		public DICOMSpecificCharacterSetCreator(string[] preferenceSet, bool addPreferenceSetToNeededConverters)
		{
			preferenceOrder = InitializePreferenceSet(preferenceSet, addPreferenceSetToNeededConverters);
			// One row of 256 flags per high byte, allocated only when a character with that high
			// byte is first seen.
			handledCharacters = new bool[256][]; // uint8 x uint8 -> bool
		}


		/// <summary>examines a list of attributes (probably a dataset)</summary>
		/// <param name="attributes">the dataset</param>
		/// <exception cref="FailException"></exception>
		public virtual void UpdateSets(ArrayList attributes)
		{
			int n = attributes.Count;

			for (int i = 0; i < n; i++)
			{
				IDataAttribute attribute = (IDataAttribute) attributes[i];

				UpdateSets(attribute);
			}
		}

		/// <summary>examines one attribute in a dataset</summary>
		/// <param name="attribute">the attribute</param>
		/// <exception cref="FailException"></exception>
		public virtual void UpdateSets(IDataAttribute attribute)
		{
			uint tagID = attribute.Tag;

			// attributes up to and including (0008,0005) Specific Character Set are not examined
			if (0 <= tagID && tagID <= 0x00080005)
			{
				return;
			}

			int dorlelioRepresentation = attribute.DORLELIORepresentation;
			// The object-model representation decides the shape of the value: 15 is one string, 16
			// a string array, 19 one nested object, 20 an array of nested objects. 17, 18 and any
			// other code are not examined.
			switch (dorlelioRepresentation)
			{
				case 17:
				case 18:
					break;
				case 16:
				{
					int dicomRepresentation = attribute.DICOMRepresentation;

					IStringArray value = (IStringArray) attribute.Value;

					for (int j = 0, n = attribute.NrOfElements; j < n; j++)
					{
						UpdateSets(dicomRepresentation, value[j]);
					}
					break;
				}
				case 15:
				{
					int dicomRepresentation = attribute.DICOMRepresentation;

					IString value = (IString) attribute.Value;
					// A missing value adds no character set.
					if (value == null) break;
					UpdateSets(dicomRepresentation, value.Value);
					break;
				}
				case 20:
				{
					int n = attribute.NrOfElements;

					IDataObjectArray value = (IDataObjectArray) attribute.Value;

					for (int j = 0; j < n; j++)
					{
						UpdateSets(value[j]);
					}
					break;
				}
				case 19:
				{
					IDataObject value = (IDataObject) attribute.Value;
					if (value == null) break;
					UpdateSets(value);
					break;
				}
			}
		}

		/// <summary>examines one element, that has representation as DICOMvr and value "value"</summary>
		/// <param name="dicomVR">The representation definition of a dicom element</param>
		/// <param name="stringValue">String to inspect</param>
		/// <exception cref="FailException"></exception>
		public virtual void UpdateSets(int dicomVR, string stringValue)
		{
			if (stringValue == null)
			{
				return;
			}

			// Only person names and the listed text VRs are examined. Every other VR code,
			// including SQ and UN, leaves the sets unchanged.
			switch (dicomVR)
			{
				case 14: //PN:PersonName
					UpdateSets(stringValue, true);
					break;
				case 10: //LO:String
				case 11: //LT:Text
				case 15: //SH:String
				case 19: //UT:Text
				case 25: //UC:String
					UpdateSets(stringValue, false);
					break;
				case 12: //SQ:Sequence
				case 13: //UN:String [SQ]
					break;
			}
		}

		/// <summary>examines a dataset</summary>
		/// <param name="dataObject">The dataset</param>
		/// <exception cref="FailException"></exception>
		private void UpdateSets(IDataObject dataObject)
		{
			// a dataset that carries its own specific character set is not examined
			if (dataObject.HasAttribute(0x00080005))
			{
				return;
			}
			IList list = dataObject.Attributes;
			int n = list.Count;
			for (int i = 0; i < n; i++)
			{
				IDataAttribute attribute = (IDataAttribute)list[i];
				UpdateSets(attribute);
			}
		}

		/// <summary>Examines a string with unicode-like content and extends the supported character sets accordingly.</summary>
		/// <remarks>Internally converted to CharBuffer, and operation is performed on that CharBuffer.</remarks>
		/// <param name="aString">Evaluated string</param>
		/// <param name="personName">Whether this string is a DICOM person name</param>
		/// <exception cref="FailException"></exception>
		private void UpdateSets(string aString, bool personName)
		{
			// This is set even for an empty string, so after any examined string the getter
			// returns a character set instead of null.
			noAttribute = false;

			CharBuffer inCharBuffer = CharBuffer.Alloc(aString);

			UpdateSets(inCharBuffer, personName);
			inCharBuffer.Free();
		}

		/// <summary>Examines a string with unicode-like content and extends the supported character sets accordingly.</summary>
		/// <remarks>Internally converted to CharBuffer, and operation is performed on that CharBuffer.</remarks>
		/// <param name="inCharBuffer">Evaluated string</param>
		/// <param name="isPersonName">Whether this string is a DICOM person name</param>
		/// <exception cref="FailException"></exception>
		private void UpdateSets(CharBuffer inCharBuffer, bool isPersonName)
		{
			bool thisIsPersonName = isPersonName;

			while (inCharBuffer.NotAtEnd())
			{
				char c = inCharBuffer.Next();
				// Characters below 0x20, including ESC and line breaks, are never examined and
				// cannot add a character set.
				if (c >= 0x20)
				{
					switch (c)
					{
							// need control sequence when using tilde or (special) codeelement with separator on group 2 or 3
						case '\\':
							needsSeparator = true;
							UpdateSetsForCharacter(c, thisIsPersonName);
							break;

							// need control sequence when using tilde or (special) codeelement with separator on group 2 or 3
						case '~':
							needsTilde = true;
							UpdateSetsForCharacter(c, thisIsPersonName);
							break;
						default:
							UpdateSetsForCharacter(c, thisIsPersonName);
							break;
					}
				}

				// only the first component group of a person name gets the person name rules
				if (thisIsPersonName && c == ('=') && thisIsPersonName)
				{
					// The '=' itself is still examined under the person-name rule. Only characters
					// after it, e.g. the ideographic and phonetic groups of "A^B=C^D=E^F", are
					// handled as ordinary text.
					thisIsPersonName = false;
				}
			}
		}

		/// <summary>Simply tries to add a converter.</summary>
		/// <param name="c">unicode character</param>
		/// <param name="personName">names imply special requirements/handling</param>
		/// <exception cref="FailException"></exception>
		private void UpdateSetsForCharacter(char c, bool personName)
		{
			// The high byte picks the row of handledCharacters and the low byte the flag. Example:
			// U+00E9 gives row 0, flag 0xE9; U+5C71 gives row 0x5C, flag 0x71.
			int inGroup = (c >> 8) & 0xFF;
			int inLine = c & 0xFF;

			CharacterConverterCollection allowedFirstEntryConvertersForName = null;
			CharacterConverterCollection converters = null;

			// need different handling for names
			// to maintain strict rule about using default-no backslash encoding as first group if allowed
			if (personName)
			{
				// In the first person-name group a character only narrows the converters allowed
				// as first entry and returns early. It is not marked as handled and adds nothing
				// to neededConverters.
				converters = FindPossibleConvertor(c);
				allowedFirstEntryConvertersForName =
					CharacterConverterCollection.Intersection(allowedFirstEntryConverters, converters);

				if (allowedFirstEntryConvertersForName.IsEmpty)
				{
					// If the current narrowing admits none, narrowing restarts from the full
					// initial set, dropping earlier restrictions.
					allowedFirstEntryConvertersForName =
						CharacterConverterCollection.Intersection(initialFirstEntryConverters, converters);

					if (allowedFirstEntryConvertersForName.IsEmpty)
					{
						// do not use person-names, because character is not compatible with encoding settings
						personName = false;
						var resultString = new StringBuilder(256);
						resultString.Append("Character 0x");
						resultString.Append(Convert.ToString(c, 16));
						resultString.Append(" encodable with ");
						var iter = converters.EnumBits();
						bool gotone = false;
						while (iter.MoveNext())
						{
							if (gotone)
							{
								resultString.Append(", ");
							}
							else
							{
								gotone = true;
							}
							var aconverter = ((CharacterConverter.CharacterConverter) iter.Current);
							if (aconverter.DefinedTerm != null)
							{
								resultString.Append(aconverter.DefinedTerm);
							}
							else
							{
								resultString.Append(aconverter.DefinedTermWithCE);
							}
						}
						resultString.Append("is not compatible with first component");
						resultString.Append("group of patient name encoding, ");
						resultString.Append("allowed for first component are currently");
						iter = initialFirstEntryConverters.EnumBits();
						gotone = false;
						while (iter.MoveNext())
						{
							if (gotone)
							{
								resultString.Append(", ");
							}
							else
							{
								gotone = true;
							}
							var aconverter = ((CharacterConverter.CharacterConverter) iter.Current);
							if (aconverter.DefinedTerm != null)
							{
								resultString.Append(aconverter.DefinedTerm);
							}
							else
							{
								resultString.Append(aconverter.DefinedTermWithCE);
							}
						}
						Log.LogWarning(LogEvent.charsetDetails, resultString.ToString());
					}
					else
					{
						allowedFirstEntryConverters = allowedFirstEntryConvertersForName;
						return;
					}
				}
				else
				{
					allowedFirstEntryConverters = allowedFirstEntryConvertersForName;
					return;
				}
			}
			bool[] line = handledCharacters[inGroup];
			if (line == null)
			{
				line = new bool[256];
				handledCharacters[inGroup] = line;
			}
			// Each character is examined at most once per instance; later occurrences skip the
			// converter search.
			if (!line[inLine])
			{
				line[inLine] = true; // there is no need to try for this character again
				// Converters already found on the person-name path are reused.
				if (converters == null || converters.IsEmpty)
				{
					converters = FindPossibleConvertor(c);
				}
				if (converters.IsEmpty)
				{
					throw new FailException("No known encoder for Unicode character 0x" + Convert.ToString(c, 16));
				}

				// A converter is added only when none of the needed ones covers the character, and
				// then it is the first in preference order that does. Example: once a converter
				// for 'é' is needed, another character it covers adds nothing.
				if (neededConverters.IntersectionIsEmpty(converters))
				{
					int n = preferenceOrder.Length;

					for (int i = 0; i < n; i++)
					{
						CharacterConverter.CharacterConverter converter = preferenceOrder[i];

						if (converters.Contains(converter))
						{
							neededConverters.Add(converter);
							break;
						}
					}
				}
			}
		}

		/// <summary>Encodings of the character that are in the preferred list of encodings.</summary>
		/// <param name="c">The character</param>
		/// <returns>encodings of the character that are in the preferred list of encodings.</returns>
		/// <exception cref="FailException"></exception>
		private CharacterConverterCollection FindPossibleConvertor(char c)
		{
			int group = CharacterConverter.CharacterConverter.Index1(c);
			int line = CharacterConverter.CharacterConverter.Index2(c);

			// Basic converters covering the character are returned as found. Otherwise only the
			// first preference-order converter able to encode it is returned, loaded on demand. An
			// empty result means nothing can encode it.
			CharacterConverterCollection result = CharacterConverterBasics.GetCharacterConverters(group, line);

			// search the preference order only if no basic converter covers the character
			if (result.IsEmpty) 
			{
				result = new CharacterConverterCollection();

				// note that we break this outer loop when first found is fitting adequately.
				int n = preferenceOrder.Length;
				for (int i = 0; i < n; i++)
				{
					CharacterConverter.CharacterConverter converter = preferenceOrder[i];

					if (!converter.IsLoaded)
					{
						converter.Load();
					}

					if (converter.CanEncode(c) != CharacterConverter.CharacterConverter.Inconvertible)
					{
						result.Add(converter);
						break;
					}
				}
			}
			return result;
		}

		/// <summary>Initializes preferences from actual array, but minimal from global preference setting.</summary>
		/// <param name="preferenceSet">Object optional set</param>
		/// <param name="addPreferenceSetToNeededConverters">Whether the given character sets already imply presence of all these character sets.</param>
		/// <returns>The final character sets preference set, ordered by preference</returns>
		/// <exception cref="FailException"></exception>
		/// <exception cref="FailException"></exception>
		/// <exception cref="FailException"></exception>
		private CharacterConverter.CharacterConverter[] InitializePreferenceSet(string[] preferenceSet, bool addPreferenceSetToNeededConverters)
		{
			if (LogEvent.charsetDetails.isOn)
			{
				var resultString = new StringBuilder(256);
				resultString.Append("preference order, ");
				if (addPreferenceSetToNeededConverters)
				{
					resultString.Append("from object");
				}
				else
				{
					resultString.Append("from config");
				}
				resultString.Append(": '");
				if (preferenceSet != null)
				{
					if (preferenceSet.Length > 0)
					{
						resultString.Append(preferenceSet[0]);
						for (var x = 1; x < preferenceSet.Length; x++)
						{
							resultString.Append("\\");
							resultString.Append(preferenceSet[x]);
						}
					}
					else
					{
						resultString.Append("<empty>");
					}
				}
				else
				{
					resultString.Append("<null>");
				}
				resultString.Append("'");
				Log.LogInfo(LogEvent.charsetDetails, resultString.ToString());
			}

			CharacterConverterCollection preferenceMaskBySet = new CharacterConverterCollection();

			ArrayList list = new ArrayList(CharacterConverterBasics.nrOfCharsets);

			int n = 0;
			if (preferenceSet != null)
			{
				n = preferenceSet.Length;
			}

			// When the set comes from configuration and iso6AsFirstPreference is on, the default
			// converter leads the order regardless of the list.
			if (!addPreferenceSetToNeededConverters)
			{
				if (iso6AsFirstPreference)
				{
					CharacterConverter.CharacterConverter converter = CharacterConverterBasics.DefaultConverter;

					if (!converter.IsLoaded)
					{
						converter.Load();
					}
					preferenceMaskBySet.Add(converter);
					list.Add(converter);
				}
			}

			for (int i = 0; i < n; i++)
			{
				string preferredCharset = preferenceSet[i];
				CharacterConverter.CharacterConverter converter = null;

				// An empty first entry stands for the default character set, as in DICOM. An empty
				// later entry is logged and skipped.
				if (preferredCharset == null || preferredCharset.Length == 0)
				{
					if (i == 0)
					{
						converter = CharacterConverterBasics.DefaultConverter;
					}
					else
					{
						String message = "CharacterSetArray entry is empty on position " + i;
						Log.LogWarning(LogEvent.charsetDetails, message);
					}
				}
				else
				{
					converter = CharacterConverterBasics.GetByDefinedTerm(preferredCharset, false);
				}

				// Entries without a converter and duplicates are skipped, so each converter
				// appears once.
				if (converter != null && (converter != null) && !preferenceMaskBySet.Contains(converter))
				{
					if (!converter.IsLoaded)
					{
						converter.Load();
					}
					preferenceMaskBySet.Add(converter);
					list.Add(converter);
					// With a set taken from an object, every listed character set counts as
					// needed, so the output keeps all of them.
					if (addPreferenceSetToNeededConverters)
					{
						// only if we want to include dual-converter leading to output requiring ESC sequences.
						neededConverters.Add(converter);
					}
				}
			}

			// All converters not named are appended afterwards, so preferenceOrder holds every
			// known converter and the search loops see each candidate.
			CharacterConverterCollection otherConverters = preferenceMaskBySet.Inversion();
			System.Collections.IEnumerator it = otherConverters.EnumBits();
			while (it.MoveNext())
			{
				CharacterConverter.CharacterConverter converter = (CharacterConverter.CharacterConverter) it.Current;
				list.Add(converter);
			}

			n = list.Count;
			CharacterConverter.CharacterConverter[] result = new CharacterConverter.CharacterConverter[n];
			for (var i = 0; i < n; i++)
			{
				CharacterConverter.CharacterConverter converter = (CharacterConverter.CharacterConverter) list[i];
				result[i] = converter;
			}

			return result;
		}


		/// <summary>Serializes request for creation of the specific character set.</summary>
		/// <returns>Serialized object parts that characterizes what "specificCharacterSet" object has to contain.</returns>
		/// <exception cref="FailException"></exception>
		public virtual string[] SpecificCharacterSetArray
		{
			get
			{
				lock (this)
				{
					string[] result;
					// With no examined string the result is null, the same value returned when
					// only a suppressed default is left.
					if (noAttribute)
					{
						if (LogEvent.charsetDetails.isOn)
						{
							var resultString = new StringBuilder(256);
							resultString.Append("created specific character set");
							resultString.Append(": '");
							resultString.Append("<null>");
							resultString.Append("'");
							Log.LogInfo(LogEvent.charsetDetails, resultString.ToString());
						}

						result = null;
						return result;
					}
					else
					{
						int n = preferenceOrder.Length;

						ArrayList list = new ArrayList(CharacterConverterBasics.nrOfCharsets);

						// Determine important properties of collection of necessary character sets
						CharacterConverterCollection theNeededAndAllowedGroupCs =
							CharacterConverterCollection.Intersection(neededConverters, allowedFirstEntryConverters);
						// If no needed converter is allowed as first entry, every allowed
						// first-entry converter becomes a candidate for the first slot.
						if (theNeededAndAllowedGroupCs.IsEmpty)
						{
							theNeededAndAllowedGroupCs.Add(allowedFirstEntryConverters);
						}

						// check the first necessary dual charset in order of preference
						bool firstIsDualWithG2 = false; // a)    !4 and !5, !g1
						bool firstIsPartialDualWithG1 = false; // b)    !4 or !5
						bool hasG2andG1Use = false; // c) & d)      !4 and !5 and any g1

						CharacterConverter.CharacterConverter firstMinimalDualConverter = null;

						// test whether the minimally required set of character sets requires ESC usage or not
						for (var i = 0; i < n; i++)
						{
							CharacterConverter.CharacterConverter converter = preferenceOrder[i];

							if (theNeededAndAllowedGroupCs.Contains(converter))
							{
								firstMinimalDualConverter = converter;

								list.Add(converter);

								if (converter.G0Id == 6)
								{
									firstIsDualWithG2 |= (converter.G1Id == 0);
									firstIsPartialDualWithG1 |= (converter.G1Id != 0);
									break;
								}
									// character just needs to be one of the three charsets...
								else if (converter.G0Id == 14)
								{
									hasG2andG1Use = true;
									break;
								}
								else
								{
									break;
								}
							}
						}

						// add all other elements, regardless whether they are part of the preference set
						for (var i = 0; i < n; i++)
						{
							CharacterConverter.CharacterConverter converter = preferenceOrder[i];

							// The remaining needed converters follow in preference order. The
							// first entry is skipped so it is not listed twice.
							if (neededConverters.Contains(converter) && converter != firstMinimalDualConverter)
							{
								list.Add(converter);

								if (converter.G0Id == 6)
								{
									firstIsDualWithG2 |= (converter.G1Id == 0);
									firstIsPartialDualWithG1 |= (converter.G1Id != 0);
								}
								else if (converter.G0Id == 14)
								{
									hasG2andG1Use = true;
								}
							}
						}

						// remove first entry if not needed to disambiguate ESC-usage
						if (firstIsDualWithG2)
						{
							// && binds tighter than ||, so this reads firstIsPartialDualWithG1 ||
							// (hasG2andG1Use && !needsSeparator && !needsTilde).
							if (firstIsPartialDualWithG1 || hasG2andG1Use && !needsSeparator && !needsTilde)
							{
								n = list.Count;
								for (var i = 0; i < n; i++)
								{
									CharacterConverter.CharacterConverter converter = (CharacterConverter.CharacterConverter) list[i];
									if (converter.IsDefault)
									{
										// check whether a latin-1, default set, needs to be ommitted or not
										// if it is the (only required) first character set, then it has to be special cased
										var needsDepthReset = (list[1] != null &&
										                       (((CharacterConverter.CharacterConverter) list[1]).G0Id == 6 ||
										                        ((CharacterConverter.CharacterConverter) list[1]).G0Id == 14));
										// A default converter in first position stays unless the
										// second entry has G0Id 6 or 14; in that case, or anywhere
										// else, it is removed. Only the first default found is
										// considered.
										if (i == 0 && !needsDepthReset)
										{
											break;
										}
										else
										{
											list.RemoveAt(i);
											//redundant latin1 encoding
											break;
										}
									}
								}
							}
						}

						// append more then one charset encoding in the output format
						// some of the defined terms in 'SpecificCharacterSet' can be of the
						// 'DefinedTermWithCE' since even if it is the same charset that has already been defined
						// the array is supposed to be understood as a list of code elements.
						n = list.Count;
						result = new string[n];
						// With several entries the first uses DefinedTerm, or an empty string when
						// it is the default and suppression is on. Later entries use
						// DefinedTermWithCE, since the array lists code elements.
						if (n > 1)
						{
							for (var i = 0; i < n; i++)
							{
								CharacterConverter.CharacterConverter converter = (CharacterConverter.CharacterConverter) list[i];
								if (i == 0)
								{
									if (converter.IsDefault && suppressIso6InSpecificCharacterSetArray)
									{
										result[i] = "";
									}
									else
									{
										result[i] = converter.DefinedTerm;
									}
								}
								else
								{
									result[i] = converter.DefinedTermWithCE;
								}
							}
						}
						else
						{
							// A single default entry with suppression on yields null, the same as
							// when nothing was examined. Otherwise its DefinedTerm is used.
							CharacterConverter.CharacterConverter converter = (CharacterConverter.CharacterConverter) list[0];
							if (converter.IsDefault && suppressIso6InSpecificCharacterSetArray)
							{
								result = null;
							}
							else
							{
								result[0] = converter.DefinedTerm;
							}
						}

						if (LogEvent.charsetDetails.isOn)
						{
							var resultString = new StringBuilder(256);
							resultString.Append("created specific character set");
							resultString.Append(": '");
							if (result != null)
							{
								if (result.Length > 0)
								{
									resultString.Append(result[0]);
									for (var x = 1; x < result.Length; x++)
									{
										resultString.Append("\\");
										resultString.Append(result[x]);
									}
								}
								else
								{
									resultString.Append("<empty>");
								}
							}
							else
							{
								resultString.Append("<null>");
							}
							resultString.Append("'");
							Log.LogInfo(LogEvent.charsetDetails, resultString.ToString());
						}

						return result;
					}
				}
			}
		}
	}
}
