// Stand-in for the platform's access speeds of repositories.
namespace Zentevik.EvvaVex.Private.Base.Utilities.Repository
{
    public enum RepositorySpeed
    {
        UNKNOWN,
        FAST,
        MEDIUM,
        SLOW
    }
}
