// Stand-in for the platform interface of a repository or connection that can check whether it can be used now (for a network peer: a verification round trip).
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository
{
    public interface IVerifyUsability
    {
        bool VerifyUsability(out uint statusCode, out string statusText);
    }
}
