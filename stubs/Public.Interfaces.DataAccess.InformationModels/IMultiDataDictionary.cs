// Stand-in for the platform's dictionary that consults further (secondary) dictionaries.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels
{
    public interface IMultiDataDictionary
    {
        /// <summary>Sets the primary dictionary, consulted first.</summary>
        void Init(IDataDictionary primary);
        IDataDictionary[] SecondaryDataDictionaries { get; }
        /// <summary>Whether look-ups use the primary dictionary.</summary>
        bool UsePrimary { get; set; }
        /// <summary>Whether look-ups also use the secondary dictionaries.</summary>
        bool UseSecondary { get; set; }
        /// <summary>Adds a dictionary consulted after the primary one.</summary>
        void AddSecondaryDataDictionary(IDataDictionary dictionary);
        /// <summary>The configuration of the repository the primary dictionary serves.</summary>
        IDataObject PrimaryConfigurationData { get; set; }
        /// <summary>The configuration of the repository the secondary dictionaries serve (an export target).</summary>
        IDataObject SecondaryConfigurationData { get; set; }
    }
}
