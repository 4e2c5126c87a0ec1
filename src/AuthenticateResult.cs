/*
 * Pairs a login outcome with a JWT token string that may be null.
 */
namespace Frontend
{
    public class AuthenticateResult
    {
        public LoginResult Result { get; set; }
        public string? JWTToken { get; set; }
    }
}
