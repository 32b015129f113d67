// Stand-in for the platform's configuration access layer: hands out the local system's configuration data object.
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Config
{
    public class ConfigurationAccessLayer
    {
        private static readonly ConfigurationAccessLayer instance = new ConfigurationAccessLayer();

        private IDataObject localSystem = new DataObject("LocalSystem");

        /// <summary>The one layer of the process; Factory.ConfigurationAccessLayer gives the same object.</summary>
        public static ConfigurationAccessLayer Instance { get { return instance; } }

        /// <summary>Configuration of the local system; the start sets it from its config (empty until then).</summary>
        public IDataObject LocalSystem
        {
            get { return localSystem; }
            set { localSystem = value; }
        }
    }
}
