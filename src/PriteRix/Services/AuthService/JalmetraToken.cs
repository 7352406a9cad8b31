/*
 * Holds an access token, its ExpiresIn value and a refresh token, with no JSON attributes.
 */
namespace PriteRix.Services.AuthService
{
    public class JalmetraToken
    {
        public string AccessToken { get; set; }
        public int ExpiresIn { get; set; }
        public string RefreshToken { get; set; }
    }
}
