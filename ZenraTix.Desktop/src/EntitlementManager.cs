/*
 * Keeps the signed-in user's session in one shared static field and answers which plan and paid
 * features apply. A session comes from disk through TryRestoreSession or from sign-in through
 * SetSession, and ClearSession drops it. RefreshEntitlementsAsync revalidates the token with the
 * server and updates the plan, the features and the cache time. Every read and write of the
 * session goes through one lock, and every change raises EntitlementsChanged so listeners can
 * re-read the state.
 */
using System;
using System.Threading.Tasks;
using System.Linq;

namespace ZenraTix.Desktop
{
    internal static class EntitlementManager
    {
        /// <summary>
        /// Guards _session. Monitor locks are re-entrant, and the nested lock taken in
        /// IsWithinGracePeriod depends on that.
        /// </summary>
        private static readonly object _lock = new object();
        private static SessionData _session;

        /// <summary>
        /// Raised with a null sender on whichever thread made the change; in TryRestoreSession it
        /// is raised while the lock is still held.
        /// </summary>
        public static event EventHandler EntitlementsChanged;

        public static bool TryRestoreSession()
        {
            lock (_lock)
            {
                if (SessionStore.TryLoad(out SessionData data))
                {
                    _session = data;
                    OnEntitlementsChanged();
                    return true;
                }
                return false;
            }
        }

        public static void SetSession(SessionData data)
        {
            lock (_lock)
            {
                _session = data;
                // The save result is ignored, so a failed write still leaves the session active in
                // memory.
                SessionStore.TrySave(data);
            }
            // Raised after the lock is released, so handlers run without holding it.
            OnEntitlementsChanged();
        }

        public static void ClearSession()
        {
            lock (_lock)
            {
                _session = null;
                SessionStore.Clear();
            }
            OnEntitlementsChanged();
        }

        public static bool IsAuthenticated
        {
            get
            {
                lock (_lock)
                {
                    // A session without a token counts as signed out.
                    return _session != null && !string.IsNullOrEmpty(_session.SessionToken);
                }
            }
        }

        public static string GetCurrentPlan()
        {
            lock (_lock)
            {
                // No session and a null plan both read as free.
                return _session?.Plan ?? "free";
            }
        }

        public static bool CanUseFeature(string featureKey)
        {
            lock (_lock)
            {
                if (_session == null || _session.Features == null) return false;

                // Denial needs both conditions: more than the grace minutes since the last
                // refresh, and a known expiry that has passed. Example: refreshed 90 minutes ago
                // with 60 grace minutes and a token that expired 5 minutes ago gives false. A
                // session with no expiry keeps its cached features however old they are.
                if (!IsWithinGracePeriod())
                {
                    if (_session.ExpiresAt.HasValue && DateTime.UtcNow > _session.ExpiresAt.Value)
                    {
                        // Token expired and not refreshed recently.
                        // Keep it limited until next validation.
                        return false;
                    }
                }
                // Exact, case-sensitive match against the cached array.
                return _session.Features.Contains(featureKey);
            }
        }

        public static string GetPaymentStatus()
        {
            return GetCurrentPlan();
        }

        public static async Task<bool> RefreshEntitlementsAsync()
        {
            // The token is copied under the lock and the server call runs outside it, so other
            // readers are not blocked during validation.
            string token;
            lock (_lock)
            {
                if (_session == null) return false;
                token = _session.SessionToken;
            }

            try
            {
                var result = await AuthClient.ValidateSessionAsync(token);
                if (result.Valid)
                {
                    lock (_lock)
                    {
                        // The update applies only if the same session is still active. If the
                        // session was cleared or replaced during the call, the result is
                        // discarded, yet the method still returns true.
                        if (_session != null && _session.SessionToken == token)
                        {
                            _session.Plan = result.Plan;
                            _session.Features = result.Features;
                            // Resetting CachedAt starts a new grace window.
                            _session.CachedAt = DateTime.UtcNow;
                            SessionStore.TrySave(_session);
                        }
                    }
                    OnEntitlementsChanged();
                    return true;
                }
                else
                {
                    // Revoked or expired
                    ClearSession();
                    // Here true means the server answered; a rejected token clears the session,
                    // which raises the change event.
                    return true;
                }
            }
            catch (AuthException ex)
            {
                // Every failure path returns false and leaves the cached session untouched, so
                // false means no fresh answer was obtained.
                if (ex.Kind == AuthErrorKind.Offline)
                {
                    // Offline mode! Keep using cached session data.
                    return false; // inform caller we are operating offline
                }
                else
                {
                    // Server validation denied
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        private static bool IsWithinGracePeriod()
        {
            lock (_lock)
            {
                if (_session == null) return false;
                // With 60 grace minutes, a refresh 59.5 minutes ago is still inside the window and
                // one 60.5 minutes ago is not.
                var elapsed = DateTime.UtcNow - _session.CachedAt;
                return elapsed.TotalMinutes <= Config.OfflineGraceMinutes;
            }
        }

        public static EntitlementInfo GetEntitlementInfo()
        {
            lock (_lock)
            {
                if (_session == null) return null;
                // A snapshot for display, though Features refers to the session's own array and is
                // not a copy. IsOfflineCached becomes true once the grace window has passed.
                return new EntitlementInfo
                {
                    Plan = _session.Plan,
                    Features = _session.Features,
                    DisplayName = _session.DisplayName,
                    CodeMask = _session.CodeMask,
                    CachedAt = _session.CachedAt,
                    IsOfflineCached = !IsWithinGracePeriod()
                };
            }
        }

        public static bool IsFreePlan
        {
            // Case-insensitive, unlike feature matching; no session also counts as free through
            // GetCurrentPlan.
            get { return GetCurrentPlan().Equals("free", StringComparison.OrdinalIgnoreCase); }
        }

        private static void OnEntitlementsChanged()
        {
            // Copying the delegate to a local means a handler removed between the null check and
            // the call cannot cause a null invocation.
            var handler = EntitlementsChanged;
            if (handler != null)
            {
                handler(null, EventArgs.Empty);
            }
        }
    }

    internal sealed class EntitlementInfo
    {
        public string Plan { get; set; }
        public string[] Features { get; set; }
        public string DisplayName { get; set; }
        public string CodeMask { get; set; }
        public DateTime CachedAt { get; set; }
        public bool IsOfflineCached { get; set; }
    }
}
