using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Trial state kept on this PC: the signed period from the server and the trusted time
    /// checkpoint. EffectiveMilliseconds only moves forward; the trial runs while it is before
    /// the signed expiry.
    /// </summary>
    internal sealed class TrialClientState
    {
        public int Version { get; set; } = 1;
        public string JobId { get; set; }
        public string ComputerId { get; set; }
        public string Token { get; set; }
        public long IssuedAtSeconds { get; set; }
        public long ExpiresAtSeconds { get; set; }
        public long EffectiveMilliseconds { get; set; }
        public long LastWallMilliseconds { get; set; }
        public string BootIdentity { get; set; }
        public long BootMilliseconds { get; set; }
        public bool ClockReview { get; set; }

        internal TrialClientState Copy() { return (TrialClientState)MemberwiseClone(); }
    }

    /// <summary>Canonical signed text of a trial token and its parsing.</summary>
    internal static class TrialTokenCodec
    {
        internal const string Prefix = "OUTPOST-TRIAL1";
        internal const long DurationSeconds = 7L * 24 * 3600;

        internal static string Canonical(string jobId, string computerId, long issuedAt, long expiresAt)
        {
            if (string.IsNullOrWhiteSpace(jobId) || string.IsNullOrWhiteSpace(computerId) || jobId.IndexOfAny(new[] { '\n', '\r', '=' }) >= 0 || computerId.IndexOfAny(new[] { '\n', '\r', '=' }) >= 0)
                throw new InvalidOperationException("Некоректні дані пробного доступу.");
            return Prefix + "\nkeyId=" + LicenseTokenCodec.WebKeyId + "\njob=" + jobId + "\ncomputer=" + computerId
                + "\nissuedAt=" + issuedAt.ToString(CultureInfo.InvariantCulture) + "\nexpiresAt=" + expiresAt.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Checks the signature with the trusted web key and returns the signed fields. The
        /// payload must be exactly the canonical text of its own fields.
        /// </summary>
        internal static void Verify(string token, Func<string, string> anchor, out string jobId, out string computerId, out long issuedAt, out long expiresAt)
        {
            var parts = (token ?? "").Split('.');
            if (token == null || token.Length > 16384 || parts.Length != 3 || parts[0] != Prefix) throw new InvalidDataException("Невідомий формат токена пробного доступу.");
            byte[] payload, signature;
            try { payload = LicenseTokenCodec.Base64UrlDecode(parts[1]); signature = LicenseTokenCodec.Base64UrlDecode(parts[2]); }
            catch (FormatException) { throw new InvalidDataException("Пошкоджений токен пробного доступу."); }
            var key = anchor == null ? null : anchor(LicenseTokenCodec.WebKeyId);
            if (string.IsNullOrWhiteSpace(key)) throw new InvalidOperationException("Видавець пробного доступу не довірений.");
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(key);
                if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new InvalidOperationException("Підпис пробного доступу недійсний.");
            }
            string text;
            try { text = new UTF8Encoding(false, true).GetString(payload); }
            catch (DecoderFallbackException) { throw new InvalidDataException("Пошкоджений токен пробного доступу."); }
            var lines = text.Split('\n');
            if (lines.Length != 6 || lines[0] != Prefix || lines[1] != "keyId=" + LicenseTokenCodec.WebKeyId) throw new InvalidDataException("Невідомий формат токена пробного доступу.");
            string Value(int index, string name) { if (!lines[index].StartsWith(name + "=", StringComparison.Ordinal)) throw new InvalidDataException("Невідомий формат токена пробного доступу."); return lines[index].Substring(name.Length + 1); }
            jobId = Value(2, "job"); computerId = Value(3, "computer");
            if (!long.TryParse(Value(4, "issuedAt"), NumberStyles.None, CultureInfo.InvariantCulture, out issuedAt) || !long.TryParse(Value(5, "expiresAt"), NumberStyles.None, CultureInfo.InvariantCulture, out expiresAt))
                throw new InvalidDataException("Невідомий формат токена пробного доступу.");
            if (Canonical(jobId, computerId, issuedAt, expiresAt) != text) throw new InvalidDataException("Невідомий формат токена пробного доступу.");
        }
    }

    /// <summary>
    /// Wall clock, this process's monotonic counter and, on Windows, the boot identity and the
    /// uptime that keeps counting through sleep and while the program is closed.
    /// </summary>
    internal sealed class TrialSystemClock : ITrialClock, ITrialBootClock
    {
        private static readonly Stopwatch Process = Stopwatch.StartNew();

        public DateTimeOffset WallUtc => DateTimeOffset.UtcNow;
        public long ElapsedMilliseconds => Process.ElapsedMilliseconds;

        /// <summary>Windows BootId (it changes with every start of Windows); null when it cannot be read.</summary>
        public string BootIdentity
        {
            get
            {
                try
                {
                    if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    {
                        using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\PrefetchParameters"))
                        {
                            var value = key?.GetValue("BootId");
                            return value == null ? null : "win-boot-" + Convert.ToString(value, CultureInfo.InvariantCulture);
                        }
                    }
                    const string linux = "/proc/sys/kernel/random/boot_id";
                    return File.Exists(linux) ? "linux-boot-" + File.ReadAllText(linux).Trim() : null;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException) { return null; }
            }
        }

        /// <summary>Milliseconds since Windows started, sleep and hibernation included.</summary>
        public long BootMilliseconds
        {
            get
            {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT) return (long)GetTickCount64();
                return (long)(Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency * 1000d);
            }
        }

        [DllImport("kernel32.dll")]
        private static extern ulong GetTickCount64();
    }

    /// <summary>
    /// The trial state file, encrypted for the current Windows user with this PC's computer code
    /// as entropy, so a copy from another PC or an edited file cannot be read. Writes go through
    /// a temporary file and an atomic replace.
    /// </summary>
    internal sealed class TrialProtectedStateStore : ITrialStampedStateStore
    {
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("OPTS1");
        private readonly string _path;
        private readonly byte[] _entropy;
        private readonly object _gate = new object();

        public TrialProtectedStateStore(string path, string computerId)
        {
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(computerId)) throw new ArgumentException("Потрібні шлях і Computer ID.");
            _path = Path.GetFullPath(path);
            _entropy = Encoding.UTF8.GetBytes("OutPOSt.Trial.v1\n" + computerId.Trim().ToUpperInvariant());
        }

        public string LastAccessStamp { get; private set; }

        /// <summary>SHA-256 of the file as it is now; "" when there is none.</summary>
        public string GetStamp()
        {
            lock (_gate) return Stamp(File.Exists(_path) ? File.ReadAllBytes(_path) : null);
        }

        /// <summary>
        /// Reads the state (null when there is none), runs the action and writes its new state
        /// unless it is null. An unreadable file refuses access, except for a verified online
        /// recovery, which keeps the unreadable file under a before-recovery name and starts from
        /// no state.
        /// </summary>
        public T Access<T>(Func<TrialClientState, Tuple<TrialClientState, T>> action, bool verifiedOnlineRecovery = false)
        {
            lock (_gate)
            {
                var raw = File.Exists(_path) ? File.ReadAllBytes(_path) : null;
                TrialClientState state = null;
                if (raw != null)
                {
                    try { state = Decode(raw); }
                    catch (Exception ex) when (ex is CryptographicException || ex is InvalidDataException || ex is ArgumentException || ex is InvalidOperationException || ex is FormatException)
                    {
                        if (!verifiedOnlineRecovery) throw new InvalidDataException("Стан пробного доступу пошкоджено або створено на іншому ПК.");
                        File.Move(_path, _path + ".before-recovery-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfffffff", CultureInfo.InvariantCulture));
                        raw = null;
                    }
                }
                LastAccessStamp = Stamp(raw);
                var result = action(state?.Copy());
                if (result == null) throw new InvalidOperationException("Дію зі станом пробного доступу не виконано.");
                if (result.Item1 != null)
                {
                    var bytes = Encode(result.Item1);
                    Directory.CreateDirectory(Path.GetDirectoryName(_path));
                    var temp = _path + ".tmp";
                    File.WriteAllBytes(temp, bytes);
                    if (File.Exists(_path)) File.Replace(temp, _path, null); else File.Move(temp, _path);
                    LastAccessStamp = Stamp(bytes);
                }
                return result.Item2;
            }
        }

        private byte[] Encode(TrialClientState state)
        {
            var plain = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(state));
            try
            {
                var sealedBytes = ProtectedData.Protect(plain, _entropy, DataProtectionScope.CurrentUser);
                var result = new byte[Magic.Length + sealedBytes.Length];
                Buffer.BlockCopy(Magic, 0, result, 0, Magic.Length);
                Buffer.BlockCopy(sealedBytes, 0, result, Magic.Length, sealedBytes.Length);
                return result;
            }
            finally { Array.Clear(plain, 0, plain.Length); }
        }

        private TrialClientState Decode(byte[] raw)
        {
            if (raw.Length <= Magic.Length || raw.Length > 256 * 1024) throw new InvalidDataException("Пошкоджений стан пробного доступу.");
            for (var i = 0; i < Magic.Length; i++) if (raw[i] != Magic[i]) throw new InvalidDataException("Пошкоджений стан пробного доступу.");
            var sealedBytes = new byte[raw.Length - Magic.Length];
            Buffer.BlockCopy(raw, Magic.Length, sealedBytes, 0, sealedBytes.Length);
            var plain = ProtectedData.Unprotect(sealedBytes, _entropy, DataProtectionScope.CurrentUser);
            try
            {
                var state = new JavaScriptSerializer().Deserialize<TrialClientState>(new UTF8Encoding(false, true).GetString(plain));
                if (state == null || state.Version != 1 || string.IsNullOrEmpty(state.JobId) || state.ExpiresAtSeconds <= state.IssuedAtSeconds)
                    throw new InvalidDataException("Пошкоджений стан пробного доступу.");
                return state;
            }
            finally { Array.Clear(plain, 0, plain.Length); }
        }

        private static string Stamp(byte[] raw)
        {
            if (raw == null) return "";
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(raw)).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>
    /// Decides the trial state from the signed period and a time that only moves forward. Within
    /// one run the time advances by the largest of the wall clock, the process counter and the
    /// boot uptime since the run's base (never their sum); between runs it advances by the wall
    /// clock or, on the same Windows boot, the uptime. A clock set back, a reboot with no wall
    /// progress or missing boot proof puts the trial into clock review, which only a server
    /// reply clears. The checkpoint is written every 500 ms of trial time and at once on expiry
    /// or review.
    /// </summary>
    internal sealed class TrialRuntimeEngine
    {
        private const long CheckpointMilliseconds = 500;
        private const long RollbackToleranceMilliseconds = 5 * 60 * 1000;
        private readonly string _computerId;
        private readonly Func<string, string> _anchor;
        private readonly ITrialStateStore _store;
        private readonly ITrialClock _clock;
        private readonly object _gate = new object();
        private Session _session;

        private sealed class Session
        {
            public string JobId;
            public long Effective, Wall, Elapsed, MaxWall;
            public string Boot;
            public long BootMilliseconds, MaxBootMilliseconds;
        }

        public TrialRuntimeEngine(string computerId, Func<string, string> anchor, ITrialStateStore store, ITrialClock clock)
        {
            if (string.IsNullOrWhiteSpace(computerId)) throw new ArgumentException("Потрібен Computer ID.");
            _computerId = computerId.Trim();
            _anchor = anchor;
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        }

        public TrialAccessDecision GetDecision(bool licensed)
        {
            if (licensed) return new TrialAccessDecision { State = TrialAccessState.Licensed };
            lock (_gate)
            {
                try { return _store.Access(state => Advance(state), false); }
                catch (InvalidDataException) { return new TrialAccessDecision { State = TrialAccessState.ActivationRequired }; }
            }
        }

        /// <summary>
        /// Accepts the activation server's reply: the token must be signed by the trusted key
        /// for this PC and agree with the reply; a stored period of another job is never
        /// replaced. The server time becomes the checkpoint unless the stored one is later, so
        /// asking again never restarts the week.
        /// </summary>
        public TrialAccessDecision AcceptServerResponse(TrialActivationReply reply)
        {
            if (reply == null) throw new ArgumentNullException(nameof(reply));
            TrialTokenCodec.Verify(reply.Token, _anchor, out var job, out var computer, out var issued, out var expires);
            if (!string.Equals(computer, _computerId, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Пробний доступ видано для іншого Computer ID.");
            if (reply.IssuedAt != issued || reply.ExpiresAt != expires || expires - issued != TrialTokenCodec.DurationSeconds || reply.ServerNow < issued)
                throw new InvalidDataException("Відповідь сервера пробного доступу суперечлива.");
            lock (_gate)
            {
                return _store.Access(state =>
                {
                    if (state != null && state.JobId != job) throw new InvalidOperationException("На цьому ПК вже зафіксовано інший пробний період.");
                    var now = Read();
                    var next = state ?? new TrialClientState();
                    next.JobId = job; next.ComputerId = _computerId; next.Token = reply.Token; next.IssuedAtSeconds = issued; next.ExpiresAtSeconds = expires;
                    next.EffectiveMilliseconds = Math.Max(state?.EffectiveMilliseconds ?? 0, checked(reply.ServerNow * 1000));
                    next.LastWallMilliseconds = now.Wall; next.BootIdentity = now.Boot; next.BootMilliseconds = now.BootMilliseconds;
                    next.ClockReview = false;
                    _session = new Session { JobId = job, Effective = next.EffectiveMilliseconds, Wall = now.Wall, MaxWall = now.Wall, Elapsed = now.Elapsed, Boot = now.Boot, BootMilliseconds = now.BootMilliseconds, MaxBootMilliseconds = now.BootMilliseconds };
                    return Tuple.Create(next, Decide(next, now));
                }, true);
            }
        }

        private Tuple<TrialClientState, TrialAccessDecision> Advance(TrialClientState state)
        {
            if (state == null || !string.Equals(state.ComputerId, _computerId, StringComparison.OrdinalIgnoreCase))
                return Tuple.Create<TrialClientState, TrialAccessDecision>(null, new TrialAccessDecision { State = TrialAccessState.ActivationRequired });
            var now = Read();
            var next = state.Copy();
            if (_session == null || _session.JobId != state.JobId)
            {
                // A new run starts from the stored checkpoint: the wall time since it counts, and
                // the uptime too while Windows has not restarted.
                _session = new Session { JobId = state.JobId, Effective = state.EffectiveMilliseconds, Wall = state.LastWallMilliseconds, MaxWall = state.LastWallMilliseconds, Elapsed = now.Elapsed, Boot = state.BootIdentity, BootMilliseconds = state.BootMilliseconds, MaxBootMilliseconds = state.BootMilliseconds };
            }
            var review = state.ClockReview;
            if (!review && now.Wall < Math.Max(_session.MaxWall, state.LastWallMilliseconds) - RollbackToleranceMilliseconds) review = true;
            long bootAdvance = 0;
            if (!review && _clock is ITrialBootClock)
            {
                if (now.Boot == null) review = true;
                else if (now.Boot == _session.Boot)
                {
                    if (now.BootMilliseconds < _session.MaxBootMilliseconds) review = true;
                    else bootAdvance = now.BootMilliseconds - _session.BootMilliseconds;
                }
                else if (now.Wall <= _session.MaxWall) review = true;
                else
                {
                    // Windows restarted and the wall clock moved on: continue from here.
                    _session.Effective = Math.Max(_session.Effective, state.EffectiveMilliseconds) + (now.Wall - _session.Wall);
                    _session.Wall = now.Wall; _session.Elapsed = now.Elapsed; _session.Boot = now.Boot; _session.BootMilliseconds = now.BootMilliseconds;
                }
            }
            if (review)
            {
                var changed = !state.ClockReview;
                next.ClockReview = true;
                return Tuple.Create(changed ? next : null, new TrialAccessDecision { State = TrialAccessState.ClockReview });
            }
            var advance = Math.Max(Math.Max(now.Wall - _session.Wall, now.Elapsed - _session.Elapsed), bootAdvance);
            next.EffectiveMilliseconds = Math.Max(state.EffectiveMilliseconds, _session.Effective + Math.Max(0, advance));
            _session.MaxWall = Math.Max(_session.MaxWall, now.Wall);
            if (now.Boot == _session.Boot) _session.MaxBootMilliseconds = Math.Max(_session.MaxBootMilliseconds, now.BootMilliseconds);
            var decision = Decide(next, now);
            var write = next.EffectiveMilliseconds - state.EffectiveMilliseconds >= CheckpointMilliseconds
                || (decision.State == TrialAccessState.TrialExpired && state.EffectiveMilliseconds < state.ExpiresAtSeconds * 1000)
                || now.Boot != state.BootIdentity;
            if (!write) return Tuple.Create<TrialClientState, TrialAccessDecision>(null, decision);
            next.LastWallMilliseconds = Math.Max(state.LastWallMilliseconds, now.Wall);
            next.BootIdentity = now.Boot; next.BootMilliseconds = now.BootMilliseconds;
            return Tuple.Create(next, decision);
        }

        private TrialAccessDecision Decide(TrialClientState state, Reading now)
        {
            if (state.ClockReview || (_clock is ITrialBootClock && now.Boot == null)) return new TrialAccessDecision { State = TrialAccessState.ClockReview };
            var left = state.ExpiresAtSeconds * 1000 - state.EffectiveMilliseconds;
            return left > 0
                ? new TrialAccessDecision { State = TrialAccessState.TrialActive, Remaining = TimeSpan.FromMilliseconds(left) }
                : new TrialAccessDecision { State = TrialAccessState.TrialExpired };
        }

        private struct Reading { public long Wall, Elapsed, BootMilliseconds; public string Boot; }

        private Reading Read()
        {
            var boot = _clock as ITrialBootClock;
            return new Reading { Wall = _clock.WallUtc.ToUnixTimeMilliseconds(), Elapsed = _clock.ElapsedMilliseconds, Boot = boot?.BootIdentity, BootMilliseconds = boot?.BootMilliseconds ?? 0 };
        }
    }
}
