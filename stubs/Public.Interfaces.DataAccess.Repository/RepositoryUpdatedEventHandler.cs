// Stand-in for the platform's repository-updated callback: the sender is the repository whose content changed.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository
{
    public delegate void RepositoryUpdatedEventHandler(object sender);
}
