namespace Zentevik.EvvaVex.Private.Connectivity.Utilities.CharacterConverter
{
    #region Using Directives

    #endregion

    /// <summary>
    /// Base class of the initializers that create a character converter
    /// for a particular character repertoire
    /// </summary>
    public abstract class CharacterSetInitializer
    {
        /// <summary>
        /// Initializers are created only through subclasses, each describing one repertoire.
        /// </summary>
        protected CharacterSetInitializer()
        {
        }

        /// <summary>
        /// Builds a new converter bound to the given id. Callers own the instance, and its tables
        /// are loaded separately.
        /// </summary>
        internal abstract CharacterConverter Create(int mcsid);
    }
}
