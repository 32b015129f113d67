// Stand-in for the platform's check whether a repository (or connection) can be reached and used.
namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository
{
    public interface IVerifyUsability
    {
        /// <summary>True when usable; else a status code and text say why not.</summary>
        bool VerifyUsability(out uint statusCode, out string statusText);
    }
}
