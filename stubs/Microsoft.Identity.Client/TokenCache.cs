// Stand-in for TokenCache of MSAL.NET 1.x (package Microsoft.Identity.Client): the signed-in users
// and their tokens, with callbacks around each access so that a caller can keep it in a file.
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text;

namespace Microsoft.Identity.Client
{
    public delegate void TokenCacheNotification(TokenCacheNotificationArgs args);

    /// <summary>
    /// This is handed to the before- and after-access callbacks.
    /// </summary>
    public class TokenCacheNotificationArgs
    {
        public TokenCache TokenCache { get; internal set; }
    }

    /// <summary>
    /// This holds the signed-in users and their tokens.
    /// </summary>
    public class TokenCache
    {
        internal List<TokenCacheItem> Items = new List<TokenCacheItem>();
        private TokenCacheNotification BeforeAccess;
        private TokenCacheNotification AfterAccess;

        /// <summary>
        /// True when the cache has changed since it was last saved.
        /// </summary>
        public bool HasStateChanged { get; set; }

        public void SetBeforeAccess(TokenCacheNotification beforeAccess)
        {
            BeforeAccess = beforeAccess;
        }

        public void SetAfterAccess(TokenCacheNotification afterAccess)
        {
            AfterAccess = afterAccess;
        }

        /// <summary>
        /// This returns the cache's contents as bytes to be saved.
        /// </summary>
        public byte[] Serialize()
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(Items));
        }

        /// <summary>
        /// This replaces the cache's contents with saved bytes, or empties it when there are none.
        /// </summary>
        public void Deserialize(byte[] state)
        {
            Items = state == null || state.Length == 0 ? new List<TokenCacheItem>() : JsonConvert.DeserializeObject<List<TokenCacheItem>>(Encoding.UTF8.GetString(state));
        }

        internal void OnBeforeAccess()
        {
            BeforeAccess?.Invoke(new TokenCacheNotificationArgs { TokenCache = this });
        }

        internal void OnAfterAccess()
        {
            AfterAccess?.Invoke(new TokenCacheNotificationArgs { TokenCache = this });
        }
    }

    /// <summary>
    /// This is one cached user with its access token.
    /// </summary>
    internal class TokenCacheItem : IUser
    {
        public string Identifier { get; set; }
        public string Name { get; set; }
        public string AccessToken { get; set; }
        public DateTimeOffset ExpiresOn { get; set; }
    }
}
