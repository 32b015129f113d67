// Stand-in for the platform's configuration tags: tags of the attributes of a repository connection's configuration data object (private group 3002; limitedViewOnly is the value the PIIM connection also spells as a number).
namespace Zentevik.EvvaVex.Public.Interfaces.Base.Config
{
    public enum ConfigTag : uint
    {
        limitedViewOnly = 0x3002002E,
        /// <summary>Home folder of the storage device the connection reads through.</summary>
        deviceAccesHomeDir = 0x30021001,
        /// <summary>"true": mixed multi-frame series are shown split.</summary>
        splitMixedMFSeries = 0x30021002,
        /// <summary>Item: attribute overruling configuration.</summary>
        attributeOverrulingConfigData = 0x30021003,
        /// <summary>Sequence of overruling definitions, one per repository type.</summary>
        attributeOverrulingDefinitions = 0x30021004,
        /// <summary>The repository type a definition applies to.</summary>
        RepositoryType = 0x30021005,
        /// <summary>The tags (as int) of the attributes a definition overrules.</summary>
        indexedAttributes = 0x30021006
    }
}
