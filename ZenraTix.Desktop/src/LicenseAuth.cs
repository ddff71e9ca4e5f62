/*
 * Declares two data types with no logic of their own: an exception tagged with a failure kind, and
 * a mutable session record. SessionStore keeps that record on disk between runs, protected for the
 * current Windows user.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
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

    /// <summary>
    /// The saved session lives in %LocalAppData%\ZenraTix beside Logs, as JSON encrypted with
    /// DPAPI, so only the same Windows user on the same machine can read it back.
    /// </summary>
    internal static class SessionStore
    {
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenraTix", Config.SessionFileName);

        public static bool TrySave(SessionData data)
        {
            try
            {
                byte[] json = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(data));
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllBytes(FilePath, ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// JavaScriptSerializer reads dates back with DateTimeKind.Utc, so CachedAt and ExpiresAt
        /// compare directly with DateTime.UtcNow.
        /// </summary>
        public static bool TryLoad(out SessionData data)
        {
            data = null;
            try
            {
                if (!File.Exists(FilePath)) return false;
                byte[] json = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser);
                var loaded = new JavaScriptSerializer().Deserialize<SessionData>(Encoding.UTF8.GetString(json));
                if (loaded == null || string.IsNullOrEmpty(loaded.SessionToken)) return false;
                data = loaded;
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static void Clear()
        {
            try { File.Delete(FilePath); } catch { }
        }
    }
}
