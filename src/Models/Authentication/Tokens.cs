/*
 * Holds an access token together with its refresh token.
 */
namespace MelveFen.Models.Authentication;
    public class Tokens
    {
        public string Token { get; set; }
        public string RefreshToken { get; set; }
    }
