/*
 * A game service failure as a JalmetraException with a code and string arguments.
 */
namespace Eft.Launcher.Services.GameService
{
    public class GameServiceException : JalmetraException
    {
        public GameServiceException(JalmetraExceptionCode code, params string[] args) : base(code, args)
        {
        }
    }
}
