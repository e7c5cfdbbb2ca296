// Stand-in for PublicClientApplication of MSAL.NET 1.x (package Microsoft.Identity.Client) and for
// the Azure AD B2C sign-in service behind it. No sign-in page can be shown here, so an interactive
// sign-in completes at once and issues a random access token that expires an hour later.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Microsoft.Identity.Client
{
    /// <summary>
    /// This signs users in against a B2C authority and keeps their tokens in a token cache.
    /// </summary>
    public class PublicClientApplication
    {
        private readonly string Authority;
        private readonly TokenCache UserTokenCache;

        public PublicClientApplication(string clientId, string authority) : this(clientId, authority, new TokenCache())
        {
        }

        public PublicClientApplication(string clientId, string authority, TokenCache userTokenCache)
        {
            Authority = authority;
            UserTokenCache = userTokenCache;
        }

        public bool ValidateAuthority { get; set; } = true;

        /// <summary>
        /// The users held in the token cache.
        /// </summary>
        public IEnumerable<IUser> Users
        {
            get { return Access(cache => cache.Items.Cast<IUser>().ToList()); }
        }

        /// <summary>
        /// This removes a user and its token from the cache.
        /// </summary>
        public void Remove(IUser user)
        {
            Access(cache => cache.HasStateChanged |= cache.Items.RemoveAll(x => x.Identifier == user.Identifier) > 0);
        }

        /// <summary>
        /// This returns the cached token of a cached user, or a new one when forceRefresh is set or
        /// the cached one has expired. It throws MsalUiRequiredException when the user is null or
        /// not in the cache.
        /// </summary>
        public Task<AuthenticationResult> AcquireTokenSilentAsync(IEnumerable<string> scopes, IUser user, string authority, bool forceRefresh)
        {
            return Task.FromResult(Access(cache =>
            {
                TokenCacheItem item = user == null ? null : cache.Items.Find(x => x.Identifier == user.Identifier);
                if (item == null)
                {
                    throw new MsalUiRequiredException("No cached user; an interactive sign-in is needed.");
                }
                if (forceRefresh || item.ExpiresOn <= DateTimeOffset.Now)
                {
                    IssueToken(cache, item);
                }
                return new AuthenticationResult(item);
            }));
        }

        /// <summary>
        /// This signs in interactively with the application's authority.
        /// </summary>
        public Task<AuthenticationResult> AcquireTokenAsync(IEnumerable<string> scopes, IUser user)
        {
            return AcquireTokenAsync(scopes, user, UIBehavior.SelectAccount, string.Empty, null, Authority);
        }

        /// <summary>
        /// This stands in for the sign-in page: it signs in the hinted user, or a new account when
        /// the hint is null, and keeps the user with a new token in the cache.
        /// </summary>
        public Task<AuthenticationResult> AcquireTokenAsync(IEnumerable<string> scopes, IUser user, UIBehavior behavior, string extraQueryParameters, IEnumerable<string> extraScopesToConsent, string authority)
        {
            return Task.FromResult(Access(cache =>
            {
                string identifier = user != null ? user.Identifier : NewIdentifier(authority);
                TokenCacheItem item = cache.Items.Find(x => x.Identifier == identifier);
                if (item == null)
                {
                    item = new TokenCacheItem { Identifier = identifier, Name = user != null ? user.Name : Environment.UserName };
                    cache.Items.Add(item);
                }
                IssueToken(cache, item);
                return new AuthenticationResult(item);
            }));
        }

        /// <summary>
        /// This runs the cache's before-access callback, then the action, then the after-access
        /// callback.
        /// </summary>
        private T Access<T>(Func<TokenCache, T> action)
        {
            UserTokenCache.OnBeforeAccess();
            try
            {
                return action(UserTokenCache);
            }
            finally
            {
                UserTokenCache.OnAfterAccess();
            }
        }

        private static void IssueToken(TokenCache cache, TokenCacheItem item)
        {
            byte[] bytes = new byte[32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }
            item.AccessToken = Base64UrlEncode(bytes);
            item.ExpiresOn = DateTimeOffset.Now.AddHours(1);
            cache.HasStateChanged = true;
        }

        /// <summary>
        /// This builds a new account's identifier: base64url of "object id-policy", '.', then
        /// base64url of the tenant, with tenant and policy taken from the authority's path
        /// (…/tfp/tenant/policy/…).
        /// </summary>
        private static string NewIdentifier(string authority)
        {
            string[] parts = authority.Split('/');
            int tfp = Array.IndexOf(parts, "tfp");
            string objectId = Guid.NewGuid().ToString();
            return Base64UrlEncode(Encoding.UTF8.GetBytes(objectId + "-" + parts[tfp + 2].ToLowerInvariant())) + "." + Base64UrlEncode(Encoding.UTF8.GetBytes(parts[tfp + 1]));
        }

        private static string Base64UrlEncode(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
