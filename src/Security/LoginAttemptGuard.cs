using System;
using System.Collections.Generic;

namespace OutPOSt.Security
{
    public sealed class LoginAttemptState
    {
        public int Failures { get; set; }
        public bool IsLocked { get; set; }
        public TimeSpan Lockout { get; set; }
    }

    /// <summary>
    /// Counts failed PIN attempts per login within this process. The fifth consecutive failure
    /// locks the login for 30 seconds; after the lock expires the count starts again.
    /// </summary>
    public static class LoginAttemptGuard
    {
        private const int MaxFailures = 5;
        private static readonly TimeSpan LockDuration = TimeSpan.FromSeconds(30);
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, Entry> Entries = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        private sealed class Entry { public int Failures; public DateTime LockedUntilUtc; }

        public static bool CanAttempt(string login, out TimeSpan waitFor)
        {
            lock (Gate)
            {
                waitFor = TimeSpan.Zero;
                Entry entry;
                if (!Entries.TryGetValue(Key(login), out entry)) return true;
                var now = DateTime.UtcNow;
                if (entry.LockedUntilUtc > now) { waitFor = entry.LockedUntilUtc - now; return false; }
                if (entry.LockedUntilUtc != DateTime.MinValue) { entry.Failures = 0; entry.LockedUntilUtc = DateTime.MinValue; }
                return true;
            }
        }

        public static LoginAttemptState RecordFailure(string login)
        {
            lock (Gate)
            {
                Entry entry;
                string key = Key(login);
                if (!Entries.TryGetValue(key, out entry)) Entries[key] = entry = new Entry { LockedUntilUtc = DateTime.MinValue };
                var now = DateTime.UtcNow;
                if (entry.LockedUntilUtc > now)
                    return new LoginAttemptState { Failures = entry.Failures, IsLocked = true, Lockout = entry.LockedUntilUtc - now };
                if (entry.LockedUntilUtc != DateTime.MinValue) { entry.Failures = 0; entry.LockedUntilUtc = DateTime.MinValue; }
                entry.Failures++;
                if (entry.Failures >= MaxFailures)
                {
                    entry.LockedUntilUtc = now + LockDuration;
                    return new LoginAttemptState { Failures = entry.Failures, IsLocked = true, Lockout = LockDuration };
                }
                return new LoginAttemptState { Failures = entry.Failures };
            }
        }

        public static void Reset(string login)
        {
            lock (Gate) Entries.Remove(Key(login));
        }

        private static string Key(string login) { return (login ?? string.Empty).Trim(); }
    }
}
