/*
 * Supplies a public parameterless constructor that adds no setup beyond the base class's own
 * construction.
 */
namespace Zentevik.EvvaVex.Private.Connectivity.Utilities.CharacterConverter
{
    public sealed partial class CharacterSetLoaderJapaneseJISX0212 : CharacterSetLoaderDoubleByte
    {
       
        public CharacterSetLoaderJapaneseJISX0212()
        {
        }
    }
}
