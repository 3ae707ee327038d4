/*
 * Keeps an optional numeric PIN for the Lite edition in a JSON file under the data directory, and
 * checks it with a short lockout after repeated failures. Every public member reads the file
 * inside one static lock, so calls within the process read and write the state one at a time.
 * Writes go to a temporary file that then replaces the original. A missing file means setup has
 * not happened yet; a file that is present but unreadable or not marked configured raises an
 * error.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace OutPOSt.Infrastructure
{
    public sealed class LiteAccessService
    {
        private static readonly object Gate = new object();
        /// <summary>
        /// A null Hash means no PIN is required; Failures counts consecutive wrong attempts;
        /// LockedUntilUtcTicks is zero when not locked.
        /// </summary>
        public sealed class State { public bool Configured { get; set; } public string Hash { get; set; } public int Failures { get; set; } public long LockedUntilUtcTicks { get; set; } }
        private string PathName { get { return Path.Combine(AppPaths.DataDirectory, "lite-access.json"); } }
        private State Read()
        {
            if (!File.Exists(PathName)) return new State();
            var value = new JavaScriptSerializer().Deserialize<State>(File.ReadAllText(PathName, Encoding.UTF8));
            if (value == null || !value.Configured) throw new InvalidOperationException(LocalizationService.T("Не вдалося прочитати налаштування PIN-коду."));
            return value;
        }
        private void Write(State state)
        {
            var path = PathName; var temp = path + ".tmp";
            File.WriteAllText(temp, new JavaScriptSerializer().Serialize(state), new UTF8Encoding(false));
            // File.Replace swaps the temporary file in over the existing one; the very first write
            // simply renames the temporary file.
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        }
        public bool NeedsSetup { get { lock (Gate) return !Read().Configured; } }
        public bool Enabled { get { lock (Gate) return !string.IsNullOrEmpty(Read().Hash); } }
        /// <summary>
        /// Allowed only before any setup. It records a configured state with no PIN, after which
        /// Verify succeeds for any input.
        /// </summary>
        public void SkipSetup() { lock (Gate) { if (Read().Configured) throw new InvalidOperationException(); Write(new State { Configured = true }); } }
        public void Configure(string currentPin, string newPin)
        {
            lock (Gate)
            {
                // The nested Verify call takes the same lock again, which the reentrant lock
                // allows. A wrong current PIN therefore also counts toward the lockout.
                if (!string.IsNullOrEmpty(Read().Hash) && !Verify(currentPin)) throw new InvalidOperationException(LocalizationService.T("Невірний PIN-код. Повторіть спробу пізніше, якщо вхід тимчасово заблокований."));
                // An empty new PIN removes protection; otherwise the PIN must be 4 to 12 ASCII
                // digits.
                if (!string.IsNullOrEmpty(newPin) && (newPin.Length < 4 || newPin.Length > 12 || newPin.Any(c => c < '0' || c > '9'))) throw new InvalidOperationException(LocalizationService.T("PIN має містити від 4 до 12 цифр."));
                Write(new State { Configured = true, Hash = string.IsNullOrEmpty(newPin) ? null : Security.PasswordHasher.Hash(newPin) });
            }
        }
        public bool Verify(string pin)
        {
            lock (Gate)
            {
                // Not yet configured returns false; configured without a PIN returns true without
                // counting the attempt.
                var state = Read(); if (!state.Configured) return false; if (string.IsNullOrEmpty(state.Hash)) return true;
                if (state.LockedUntilUtcTicks > DateTime.UtcNow.Ticks) return false;
                // An expired lock resets the counter, so the user gets five fresh attempts.
                if (state.LockedUntilUtcTicks != 0) { state.Failures = 0; state.LockedUntilUtcTicks = 0; }
                bool ok = pin != null && pin.Length >= 4 && pin.Length <= 12 && Security.PasswordHasher.Verify(pin, state.Hash);
                // The fifth consecutive wrong PIN sets Failures to 5 and locks for 30 seconds.
                // During that time even a correct PIN returns false, and nothing is written.
                state.Failures = ok ? 0 : state.Failures + 1; if (state.Failures >= 5) state.LockedUntilUtcTicks = DateTime.UtcNow.AddSeconds(30).Ticks;
                Write(state); return ok;
            }
        }
    }
}
