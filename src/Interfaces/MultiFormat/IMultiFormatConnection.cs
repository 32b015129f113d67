using System.Collections;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.Viewing.IPDC;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.MultiFormat
{
	/// <summary>
	/// A connection to a multi-format sink: data objects stored or pushed into it are exported as
	/// files of one format (TIFF, PNG, JPEG, GIF, BMP, text, XML, AVI, embedded documents ...); its in-params
	/// (IInParamsConfiguration) are those of the performer using it (file name, compression factor ...).
	/// </summary>
	public interface IMultiFormatConnection : IDataRepositoryConnection, IDataSinkConnection, IDataStore, IDataObjectFactory,
		IDataAttributeFactory, IDataAttributeValueFactory, IGetDataDictionary, IConfiguration, IGetVolumeLabel, IInitialize,
		IInParamsConfiguration
	{
		/// <summary>
		/// Binds the connection to its sink, the dictionary factory, the access-level connection, the broker context and the configuration.
		/// </summary>
		void Init(IDataSink sink, IGetDataDictionary factory, IDICOMConnection accessLevel, string newBrokerContext, IDataObject config);

		/// <summary>
		/// The file-name objects of the files written so far; null before anything was written.
		/// </summary>
		IList FileNameObjectCollection { get; }
	}
}
