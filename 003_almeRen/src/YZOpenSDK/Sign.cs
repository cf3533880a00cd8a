/*
 * Holds an app id and secret fixed at construction and exposes them through two getters, so it can
 * be passed wherever an Auth is expected.
 */
namespace YZOpenSDK
{  
     public class Sign:Auth
    {
    
        public Sign(string appId, string appSecret)
        {
            this.appId = appId;
            this.appSecret = appSecret;
        }
     
        public string getAppId()
        {
            return this.appId;
        }

        public string getAppSecret()
        {
            return this.appSecret;
        }
        private string appId;
        private string appSecret;
    }
}
