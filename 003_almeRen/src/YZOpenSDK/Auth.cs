namespace YZOpenSDK
{
    /// <summary>The credentials a call to the open API is authenticated with (Sign: the app id and secret a request is signed with).</summary>
    public interface Auth
    {
        string getAppId();

        string getAppSecret();
    }
}
