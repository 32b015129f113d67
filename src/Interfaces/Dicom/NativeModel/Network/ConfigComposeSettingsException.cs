using System;

namespace Zentevik.EvvaVex.Private.Connectivity.Interfaces.Dicom.NativeModel.Network
{
	/// <summary>
	/// Thrown when the configuration of a network node cannot be composed from the local and remote settings.
	/// </summary>
	[Serializable]
	public class ConfigComposeSettingsException : Exception
	{
		public ConfigComposeSettingsException() { }
		public ConfigComposeSettingsException(string message) : base(message) { }
		public ConfigComposeSettingsException(string message, Exception inner) : base(message, inner) { }
	}
}
