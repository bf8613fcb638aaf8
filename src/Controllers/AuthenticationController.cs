using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Mvc;

namespace Cymevex.Plugins.Optimizely.Controllers
{
    public class AuthenticationController : Controller
    {
        /// <summary>
        /// One cookie name per user and site, made of letters, digits, '-' and '_' only.
        /// </summary>
        public static string CreateCookieName(string user, Guid siteId)
        {
            return "cymevex_" + HttpServerUtility.UrlTokenEncode(SHA256.HashData(Encoding.UTF8.GetBytes(user + siteId.ToString("N"))));
        }
    }
}
