// Stand-in for the exceptions of MSAL.NET 1.x (package Microsoft.Identity.Client).
using System;

namespace Microsoft.Identity.Client
{
    /// <summary>
    /// This is thrown when a sign-in or token call fails.
    /// </summary>
    public class MsalException : Exception
    {
        public MsalException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// This is thrown by a silent token call when only an interactive sign-in can give a token.
    /// </summary>
    public class MsalUiRequiredException : MsalException
    {
        public MsalUiRequiredException(string message) : base(message)
        {
        }
    }
}
