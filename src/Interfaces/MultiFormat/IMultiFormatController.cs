using System.Collections;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.Access;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.MultiFormat
{
	/// <summary>
	/// The controller behind a multi-format sink connection: turns the objects stored or pushed into
	/// it into files (names built from tag values) written through the access-level connection.
	/// </summary>
	public interface IMultiFormatController
	{
		/// <summary>
		/// Binds the controller to its sink, the sink connection, the access-level connection that writes
		/// the files, the broker context (which selects the format) and the configuration and performer in-parameters.
		/// </summary>
		void Init(IDataSink sink, IDataSinkConnection sinkConnection, IDICOMConnection accessLevel, string brokerContext, IDataObject config, IDataObject inParamsData);

		/// <summary>
		/// One "FileNameObject" data object per file written, holding the file name and the name tags it was built from.
		/// </summary>
		IList FileNameObjectCollection { get; }
	}
}
