// Stand-in for the platform's answers of the user to a hanging job (the resume action value).
namespace Zentevik.EvvaVex.Public.Interfaces.Job
{
    public enum UserAction
    {
        /// <summary>No answer yet.</summary>
        Undefined = 0,
        /// <summary>The user handles it (e.g. switches to a larger medium).</summary>
        Manual = 1,
    }
}
