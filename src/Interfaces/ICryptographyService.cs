namespace Cymevex.Plugins.Optimizely.Interfaces
{
    public interface ICryptographyService
    {
        /// <summary>
        /// The same input gives the same output.
        /// </summary>
        string Encrypt(string value);
    }
}
