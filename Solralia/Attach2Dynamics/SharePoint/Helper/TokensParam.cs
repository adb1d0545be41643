/*
 * A plain data holder for a token response, with the token type, lifetime, refresh token and
 * access token all kept as strings.
 */
namespace Solralia.Attach2Dynamics.SharePoint.Helper
{
    /// <summary>
    /// Class for token parameters
    /// </summary>
    public class TokensParam
    {
        public string token_type { get; set; }
        public string expires_in { get; set; }
        public string refresh_token { get; set; }
        public string access_token { get; set; }
    }
}
