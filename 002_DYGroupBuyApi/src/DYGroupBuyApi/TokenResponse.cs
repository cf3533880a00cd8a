/*
 * Token payload taken from the relay's data member; GetAppToken reads error_code, access_token,
 * expires_in in seconds, and description.
 */
namespace DYGroupBuyApi
{
    public class TokenResponse
    {
        public string access_token { get; set; }
        public string captcha { get; set; }
        public string desc_url { get; set; }
        public string description { get; set; }
        public long error_code { get; set; }
        public int expires_in { get; set; }
        public string log_id { get; set; }

    }

}
