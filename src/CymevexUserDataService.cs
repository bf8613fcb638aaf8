/*
 * Keeps one serialized string per CMS user in a dynamic data store. The username is never stored
 * in clear: it is encrypted on write and encrypted again on each lookup, then compared with the
 * stored UserId. Lookups therefore find a record only when Encrypt returns the same text for the
 * same username each time.
 */
using EPiServer.Data;
using EPiServer.Data.Dynamic;
using EPiServer.ServiceLocation;
using Cymevex.Plugins.Optimizely.Interfaces;
using System.Linq;

namespace Cymevex.Plugins.Optimizely
{
    /// <summary>
    /// Service to store serialized Cymevex user data per user
    /// </summary>
    [ServiceConfiguration(typeof(ICymevexUserDataService))]
    internal class CymevexUserDataService :
        ICymevexUserDataService
    {
        private readonly ICryptographyService _cryptographyService;
        private readonly DynamicDataStoreFactory _dynamicDataStoreFactory;

        /// <summary>
        /// Data store to hold user data
        /// </summary>
        [EPiServerDataStore(AutomaticallyCreateStore = true, AutomaticallyRemapStore = true)]
        public class UserData : IDynamicData
        {
            public string UserId { get; set; } // encrypted episerver username
            public string Data { get; set; } // Serialized data
            public Identity Id { get; set; }
        }

        public CymevexUserDataService(
            ICryptographyService cryptographyService,
            DynamicDataStoreFactory dynamicDataStoreFactory)
        {
            _cryptographyService = cryptographyService;
            _dynamicDataStoreFactory = dynamicDataStoreFactory;
        }

        /// <summary>
        /// The store named "CymevexUserData" is resolved through the factory on each access.
        /// </summary>
        public DynamicDataStore Store =>
            _dynamicDataStoreFactory.CreateStore("CymevexUserData", typeof(UserData));

        /// <summary>
        /// Returns false with an empty string when the user has no record. A stored record returns
        /// true with its Data, which may itself be null.
        /// </summary>
        public bool TryGetProfileValue(string username, out string queryString)
        {
            var item = GetItem(username);
            if (item == null)
            {
                queryString = string.Empty;
                return false;
            }
            queryString = item.Data;
            return true;
        }

        /// <summary>
        /// Updates the existing record in place or creates one with the encrypted username. The
        /// result is true when Save returns a non-null identity.
        /// </summary>
        public bool TrySetProfileValue(string username, string queryString)
        {
            var item = GetItem(username);
            if (item == null)
            {
                item = new UserData { UserId = _cryptographyService.Encrypt(username), Data = queryString };
            }
            else
            {
                item.Data = queryString;
            }

            if (Store.Save(item) != null)
            {
                return true;
            }

            return false;
        }

        private UserData GetItem(string userid)
        {
            userid = _cryptographyService.Encrypt(userid);
            // Every record is scanned for the matching encrypted id. If duplicates exist, only the
            // first is read or updated.
            return Store.Items<UserData>().FirstOrDefault(d => d.UserId == userid);
        }
    }
}
