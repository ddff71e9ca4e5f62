/*
 * Declares two data types with no logic of their own: an exception tagged with a failure kind, and
 * a mutable session record.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web.Script.Serialization;

namespace ZenraTix.Desktop
{
    internal sealed class AuthException : Exception
    {
        public AuthErrorKind Kind { get; private set; }
        /// <summary>
        /// Kind is assigned only here, and its private setter keeps it fixed afterward.
        /// </summary>
        public AuthException(string message, AuthErrorKind kind) : base(message) { Kind = kind; }
    }

    internal sealed class SessionData
    {
        public string SessionToken { get; set; }
        public string UserId { get; set; }
        public string DisplayName { get; set; }
        public string CodeMask { get; set; }
        public string Plan { get; set; }
        public string[] Features { get; set; }
        public DateTime CachedAt { get; set; }
        /// <summary>
        /// Nullable, so a session may carry no expiry, unlike CachedAt.
        /// </summary>
        public DateTime? ExpiresAt { get; set; }
    }
}
