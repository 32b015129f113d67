// Stand-in for the platform's repository client: definitions of in-memory repositories (objects kept in the client's cache only).
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Base.Repository.Client
{
    public static class MemoryRepositoryUtil
    {
        private class MemoryRepositoryDefinition : IRepositoryDefinition
        {
            public IDataRepository DataRepository { get { return null; } }
        }

        /// <summary>A definition of a new in-memory repository.</summary>
        public static IRepositoryDefinition CreateRepositoryDefinition()
        {
            return new MemoryRepositoryDefinition();
        }
    }
}
