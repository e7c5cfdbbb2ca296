// Stand-in for AuthenticationResult, IUser and UIBehavior of MSAL.NET 1.x (package
// Microsoft.Identity.Client).
using System;

namespace Microsoft.Identity.Client
{
    /// <summary>
    /// This is a signed-in user with the access token issued for it.
    /// </summary>
    public class AuthenticationResult
    {
        internal AuthenticationResult(TokenCacheItem item)
        {
            User = item;
            AccessToken = item.AccessToken;
            ExpiresOn = item.ExpiresOn;
        }

        public IUser User { get; }
        public string AccessToken { get; }
        public DateTimeOffset ExpiresOn { get; }
    }

    /// <summary>
    /// This is a signed-in account. Identifier is base64url of "object id-policy", '.', then
    /// base64url of the tenant.
    /// </summary>
    public interface IUser
    {
        string Identifier { get; }
        string Name { get; }
    }

    /// <summary>
    /// This says how an interactive sign-in treats the accounts it knows.
    /// </summary>
    public enum UIBehavior
    {
        SelectAccount,
        ForceLogin
    }
}
