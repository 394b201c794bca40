/*
 * Throttles failed logins for each login name, in process memory only. Each failure raises a
 * counter, and from the fifth failure on the name is locked for a growing time. CanAttempt answers
 * whether a name may try now, RecordFailure counts a rejected attempt and reports the count and
 * lockout through LoginFailureState, and Reset drops the record for a name.
 */
using System;
using System.Collections.Concurrent;

namespace NorvaFen.Security
{
    /// <summary>
    /// In-process guard for the interactive login screen. It intentionally keeps no secrets
    /// and does not persist a persistent user-enumeration oracle in settings.
    /// </summary>
    public static class LoginAttemptGuard
    {
        /// <summary>
        /// Keys are trimmed login names compared without regard to case, so " Admin" and "admin"
        /// share one counter. Entries are removed only by Reset.
        /// </summary>
        private static readonly ConcurrentDictionary<string, State> States = new ConcurrentDictionary<string, State>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A name with no record, or whose lock time has passed, may try. Otherwise remaining is
        /// set to the time left on the lock.
        /// </summary>
        public static bool CanAttempt(string login, out TimeSpan remaining)
        {
            remaining = TimeSpan.Zero;
            State state;
            if (!States.TryGetValue(Normalize(login), out state))
                return true;
            var now = DateTime.UtcNow;
            if (state.LockedUntilUtc <= now)
                return true;
            remaining = state.LockedUntilUtc - now;
            return false;
        }

        public static LoginFailureState RecordFailure(string login)
        {
            var key = Normalize(login);
            var state = States.GetOrAdd(key, _ => new State());
            // Locking the state object of each name keeps concurrent failures for that name from
            // losing increments.
            lock (state)
            {
                state.Failures++;
                TimeSpan? lockout = null;
                // The lockout doubles from 30 seconds at the fifth failure: 5 gives 30, 6 gives
                // 60, 7 gives 120 and 8 gives 240. From the ninth failure on, the 480 seconds are
                // capped at 300. The count is not cleared when a lock ends, so every later failure
                // locks the name again.
                if (state.Failures >= 5)
                {
                    var steps = Math.Min(state.Failures - 5, 4);
                    var seconds = Math.Min(300, 30 * (1 << steps));
                    lockout = TimeSpan.FromSeconds(seconds);
                    state.LockedUntilUtc = DateTime.UtcNow.Add(lockout.Value);
                }
                // The login is audited untrimmed, as passed in, and the lockout is null below five
                // failures.
                SecurityAudit.LoginFailure(login, state.Failures, lockout);
                return new LoginFailureState(state.Failures, lockout ?? TimeSpan.Zero);
            }
        }

        public static void Reset(string login) { State removed; States.TryRemove(Normalize(login), out removed); }
        private static string Normalize(string login) { return (login ?? string.Empty).Trim(); }

        private sealed class State
        {
            public int Failures;
            public DateTime LockedUntilUtc;
        }
    }

    public sealed class LoginFailureState
    {
        public LoginFailureState(int failures, TimeSpan lockout) { Failures = failures; Lockout = lockout; }
        public int Failures { get; }
        public TimeSpan Lockout { get; }
        /// <summary>
        /// Lockout is zero when no lock was set, so IsLocked is false below five failures.
        /// </summary>
        public bool IsLocked => Lockout > TimeSpan.Zero;
    }
}
