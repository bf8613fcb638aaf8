/*
 * Reads and writes a query string kept per user name, each reporting success.
 */
namespace Cymevex.Plugins.Optimizely.Interfaces
{
    public interface ICymevexUserDataService
    {
        bool TryGetProfileValue(string username, out string queryString);
        bool TrySetProfileValue(string username, string queryString);
    }
}
