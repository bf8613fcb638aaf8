using System;
using System.Security.Cryptography;
using System.Text;
using EPiServer.ServiceLocation;
using Cymevex.Plugins.Optimizely.Interfaces;

namespace Cymevex.Plugins.Optimizely
{
    /// <summary>
    /// One-way: the SHA-256 hash of the value, so the same input always gives the same output and
    /// stored user names can be looked up but not read back.
    /// </summary>
    [ServiceConfiguration(typeof(ICryptographyService))]
    internal class CryptographyService : ICryptographyService
    {
        public string Encrypt(string value)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty)));
        }
    }
}
