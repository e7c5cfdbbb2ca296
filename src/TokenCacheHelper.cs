using Microsoft.Identity.Client;
using System.IO;

namespace STPSendLibrary
{
    /// <summary>
    /// This keeps the sign-in token cache in a file, so that signed-in users persist across runs
    /// that use the same path.
    /// </summary>
    public static class TokenCacheHelper
    {
        /// <summary>
        /// This returns a token cache that is loaded from the file at path before each access and
        /// written back to that file after each change.
        /// </summary>
        public static TokenCache GetUserCache(string path)
        {
            TokenCache cache = new TokenCache();
            cache.SetBeforeAccess(args => args.TokenCache.Deserialize(File.Exists(path) ? File.ReadAllBytes(path) : null));
            cache.SetAfterAccess(args =>
            {
                if (args.TokenCache.HasStateChanged)
                {
                    File.WriteAllBytes(path, args.TokenCache.Serialize());
                    args.TokenCache.HasStateChanged = false;
                }
            });
            return cache;
        }
    }
}
