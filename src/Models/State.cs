/*
 * Keeps a process-wide registry of login states. Each state has a random Id and a random
 * CodeVerifier and is bound to the ApplicationDetails it was created with. Create registers a new
 * state under its Id, and Get finds it again, returning null for an unknown id. Both lock the
 * shared dictionary.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Web;

namespace Cymevex.Plugins.Optimizely.Models
{
    public class State
    {
        private static object _lock = new object();
        private static Dictionary<string, State> _states = new Dictionary<string, State>();
        public string Id
        {
            get;
        }

        public ApplicationDetails ApplicationDetails
        {
            get;
        }

        public string CodeVerifier
        {
            get;
        }

        private State(ApplicationDetails appDetails)
        {
            Id = _GenerateRandomString(32);
            ApplicationDetails = appDetails;
            CodeVerifier = _GenerateRandomString(32);
        }

        public static State Create(ApplicationDetails appDetails)
        {
            lock (_lock)
            {
                var state = new State(appDetails);
                _states[state.Id] = state;
                return state;
            }
        }

        public static State Get(string state)
        {
            lock (_lock)
            {
                try
                {
                    return _states[state];
                }
                catch (KeyNotFoundException)
                {
                    return null;
                }
            }
        }

        static string _EncodeBase64URL(byte[] bytes)
        {
            string str = HttpServerUtility.UrlTokenEncode(bytes);
            // UrlTokenEncode appends a digit giving the number of '=' padding characters it
            // removed, and dropping that digit leaves plain base64url. For 32 bytes, 44 characters
            // come back and 43 remain.
            return str.Substring(0, str.Length - 1);
        }

        static string _GenerateRandomString(int numBytes)
        {
            using (var rngCsp = RandomNumberGenerator.Create())
            {
                byte[] randomNumber = new byte[numBytes];
                rngCsp.GetBytes(randomNumber);
                return _EncodeBase64URL(randomNumber);
            }
        }
    }
}
