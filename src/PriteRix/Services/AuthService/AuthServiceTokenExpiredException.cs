/*
 * Signals an expired access token by passing the AccessTokenExpired code to the
 * AuthServiceException base.
 */
using Eft.Launcher;
using Eft.Launcher.Services.AuthService;

namespace PriteRix.Services.AuthService
{
    public class AuthServiceTokenExpiredException : AuthServiceException
    {
        public AuthServiceTokenExpiredException() : base(JalmetraExceptionCode.AccessTokenExpired)
        {
        }
    }
}
