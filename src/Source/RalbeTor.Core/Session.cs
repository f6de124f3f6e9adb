/*
 * A session manager hands out the current session's id and user id.
 */
namespace RalbeTor.Core
{
    public interface ISession
    {
        int SessionId { get; }
        int UserId { get; }
    }

    public abstract class SessionManager
    {
        public abstract ISession GetSession();
    }
}
