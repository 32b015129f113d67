/*
 * Abstract loader contract: subclasses implement Load to fill a converter's tables and BuildTables
 * to add the mappings.
 */
using System;

namespace Zentevik.EvvaVex.Private.Connectivity.Utilities.CharacterConverter { 
    public abstract class CharacterSetLoader : MarshalByRefObject {
        internal abstract void Load(CharacterConverter converter);
        protected internal abstract void BuildTables(CharacterConverter converter);
    }
}
