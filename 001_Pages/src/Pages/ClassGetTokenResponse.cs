/*
 * Plain data holder for an access-token response, with public fields and no logic.
 */
namespace D6500.Pages
{
    public class ClassGetTokenResponse
    {
        public string access_token;
        public string token_type;
        /// <summary>
        /// Lifetime is numeric, while issued and expires are kept as unparsed strings.
        /// </summary>
        public int expires_in;
        public string userName;
        public string issued;
        public string expires;
    }
}
