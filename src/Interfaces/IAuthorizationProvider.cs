namespace Cymevex.Plugins.Optimizely.Interfaces
{
    public interface IAuthorizationProvider
    {
        /// <summary>
        /// A server access token and its lifetime in seconds.
        /// </summary>
        (string AccessToken, int ExpiresInSec) FetchAccessToken();
    }
}
