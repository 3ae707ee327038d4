/*
 * Runs a self-test of the trial licensing runtime and throws InvalidOperationException at the
 * first failed check. It creates a throwaway RSA key, signs trial tokens with it, and passes them
 * to TrialRuntimeEngine instances. Those engines sit on TrialProtectedStateStore files in a fresh
 * temp folder and on FakeClock or FakeBootClock instances, whose wall time, elapsed milliseconds
 * and boot uptime are set by hand. Each scenario moves the clocks or tampers with files, then
 * checks the engine's decision, remaining time or persisted fields. The final part drives
 * TrialActivationClient through FakeHttp to check the request it sends and the responses it
 * rejects.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace OutPOSt.Infrastructure
{
    internal static class TrialRuntimeSelfTest
    {
        /// <summary>
        /// Device id used for every token, engine and store in this test except the wrong-device
        /// case.
        /// </summary>
        private const string Computer = "OPC1-AAAA-AAAA-AAAA-AAAA-AAAA-AAAA";
        /// <summary>
        /// Counts every Require call in the latest Run, including those made through Reject; Run
        /// resets it to zero.
        /// </summary>
        internal static int AssertionCount { get; private set; }
        /// <summary>
        /// Wall time of the 200-call decision batch, exposed to callers; Run records it but checks
        /// no limit against it.
        /// </summary>
        internal static double CheckpointBatchMilliseconds { get; private set; }

        /// <summary>
        /// Increments the counter before testing, so the failing check is counted too.
        /// </summary>
        private static void Require(bool pass, string reason)
        {
            AssertionCount++;
            if (!pass) throw new InvalidOperationException("Trial runtime QA: " + reason);
        }

        /// <summary>
        /// Passes only if the action throws; the bare catch means any exception type counts as a
        /// rejection, and a normal return fails.
        /// </summary>
        private static void Reject(Action action, string reason)
        {
            bool rejected = false;
            try { action(); }
            catch { rejected = true; }
            Require(rejected, reason);
        }

        internal static void Run()
        {
            AssertionCount = 0;
            // A GUID-named folder keeps each run's state files apart from earlier runs.
            string root = Path.Combine(Path.GetTempPath(), "OutPOSt-trial-runtime-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048))
            {
                // Keeps the generated key from being stored in a key container after the provider
                // is disposed.
                rsa.PersistKeyInCsp = false;
                string publicKey = rsa.ToXmlString(false);
                // Returns the public key only for this one key id, and null for any other; the
                // untrusted engine later returns null for every id.
                Func<string, string> anchor = id => id == "outpost-web-rsa-2026-08" ? publicKey : null;
                DateTimeOffset startUtc = new DateTimeOffset(2026, 10, 9, 12, 0, 0, TimeSpan.Zero);
                string job = Guid.NewGuid().ToString("N");
                // Signs the canonical payload with SHA-256 RSA, with expiry at issued + 604800
                // seconds (7 days). The token is a prefix, the base64url payload and the base64url
                // signature, joined by dots.
                Func<string, long, string> signToken = (id, issued) =>
                {
                    byte[] payload = Encoding.UTF8.GetBytes(TrialTokenCodec.Canonical(id, Computer, issued, issued + 604800));
                    return "OUTPOST-TRIAL1." + LicenseTokenCodec.Base64UrlEncode(payload) + "." + LicenseTokenCodec.Base64UrlEncode(rsa.SignData(payload, CryptoConfig.MapNameToOID("SHA256")));
                };
                string token = signToken(job, startUtc.ToUnixTimeSeconds());
                // Only ServerNow varies with the argument; token, IssuedAt and ExpiresAt stay
                // fixed at startUtc and startUtc + 7 days. So reply(startUtc.AddDays(2)) tells the
                // engine that two days have already passed.
                Func<DateTimeOffset, TrialActivationReply> reply = now => new TrialActivationReply
                {
                    Token = token,
                    ServerNow = now.ToUnixTimeSeconds(),
                    IssuedAt = startUtc.ToUnixTimeSeconds(),
                    ExpiresAt = startUtc.AddDays(7).ToUnixTimeSeconds()
                };

                FakeClock clock = new FakeClock { WallUtc = startUtc };
                string stateFile = Path.Combine(root, "trial.dat");
                TrialProtectedStateStore store = new TrialProtectedStateStore(stateFile, Computer);
                TrialRuntimeEngine engine = new TrialRuntimeEngine(Computer, anchor, store, clock);
                // Without any server reply, the engine must ask for activation and must not create
                // the state file.
                Require(engine.GetDecision(false).State == TrialAccessState.ActivationRequired && !File.Exists(stateFile), "offline first run invented trial");
                Require(engine.AcceptServerResponse(reply(startUtc)).Remaining == TimeSpan.FromDays(7), "activation duration");
                byte[] raw = File.ReadAllBytes(stateFile);
                // Decodes the file as UTF-8 and checks that the token text does not appear in it,
                // and that something was written.
                Require(!Encoding.UTF8.GetString(raw).Contains(token) && raw.Length > 0, "plaintext token on disk");
                Require(Path.GetDirectoryName(stateFile) == root, "state placed outside disposable QA root");
                Stopwatch sw = Stopwatch.StartNew();
                bool fresh = true;
                // Each of the 200 calls must allow writing, and &= keeps a single false.
                for (int i = 0; i < 200; i++) fresh &= engine.GetDecision(false).CanWrite;
                sw.Stop();
                CheckpointBatchMilliseconds = sw.Elapsed.TotalMilliseconds;
                Require(fresh, "fresh decision batch with bounded protected checkpoints");

                // Fast path cannot bypass standalone monotonic checkpoints,
                // exact expiry, protected file removal/replacement, or
                // incremental clock-rollback detection.
                FakeClock fastClock = new FakeClock { WallUtc = startUtc };
                string fastFile = Path.Combine(root, "fast-checkpoints.dat");
                TrialProtectedStateStore fastStore = new TrialProtectedStateStore(fastFile, Computer);
                TrialRuntimeEngine fastEngine = new TrialRuntimeEngine(Computer, anchor, fastStore, fastClock);
                fastEngine.AcceptServerResponse(reply(startUtc));
                string baseStamp = fastStore.GetStamp();
                // At 499 ms the remaining time must drop by exactly 499 ms while the store stamp
                // stays the same, so no write happens below 500 ms.
                fastClock.ElapsedMilliseconds = 499;
                TimeSpan remainingAt499 = fastEngine.GetDecision(false).Remaining;
                Require(remainingAt499 == TimeSpan.FromDays(7).Subtract(TimeSpan.FromMilliseconds(499)), "fast gate cached permission or remaining time");
                Require(fastStore.GetStamp() == baseStamp, "fast gate unnecessarily flushed protected state");
                // At 500 ms a checkpoint must be written, with EffectiveMilliseconds equal to the
                // start in Unix ms plus 500.
                fastClock.ElapsedMilliseconds = 500;
                fastEngine.GetDecision(false);
                // Reads one persisted field through Access; the tuple's state slot is left at
                // default and only the second item is used.
                long checkpoint500 = fastStore.Access(s => Tuple.Create(default(TrialClientState), s.EffectiveMilliseconds), false);
                Require(checkpoint500 == startUtc.ToUnixTimeMilliseconds() + 500, "500 ms durable checkpoint missing");
                // Wall set to exactly the expiry instant must deny access, and the persisted
                // effective time must already reach the expiry.
                fastClock.WallUtc = startUtc.AddDays(7);
                Require(!fastEngine.GetDecision(false).CanWrite, "fast gate granted access at exact expiry");
                long transitionMs = fastStore.Access(s => Tuple.Create(default(TrialClientState), s.EffectiveMilliseconds), false);
                Require(transitionMs >= startUtc.AddDays(7).ToUnixTimeMilliseconds(), "expiry transition not persisted immediately");
                // The same reply is reapplied between tamper steps; only the denial after each
                // change is checked.
                fastEngine.AcceptServerResponse(reply(startUtc));
                // Overwrites the protected file with 5 arbitrary bytes while the engine is
                // running.
                File.WriteAllBytes(fastFile, new byte[] { 5, 4, 3, 2, 1 });
                Require(!fastEngine.GetDecision(false).CanWrite, "fast gate ignored changed protected file");
                fastEngine.AcceptServerResponse(reply(startUtc));
                File.Delete(fastFile);
                Require(!fastEngine.GetDecision(false).CanWrite, "fast gate ignored removed protected file");
                // Reset the wall to start and reactivate, then move the wall back one hour: this
                // must give ClockReview, and the ClockReview flag must be saved at once.
                fastClock.WallUtc = startUtc;
                fastEngine.AcceptServerResponse(reply(startUtc));
                fastClock.WallUtc = startUtc.AddHours(-1);
                Require(fastEngine.GetDecision(false).State == TrialAccessState.ClockReview, "fast gate ignored clock rollback");
                bool reviewPersisted = fastStore.Access(s => Tuple.Create(default(TrialClientState), s.ClockReview), false);
                Require(reviewPersisted, "clock review not persisted immediately");

                // One minute before the 7-day mark, writing is still allowed; at exactly 7 days
                // the state becomes TrialExpired.
                clock.WallUtc = startUtc.AddDays(6).AddHours(23).AddMinutes(59);
                Require(engine.GetDecision(false).CanWrite, "6d23h59m");
                clock.WallUtc = startUtc.AddDays(7);
                Require(engine.GetDecision(false).State == TrialAccessState.TrialExpired, "exact expiry");
                // A new engine at +8 days over the same store must stay denied. A server reply at
                // +8 days must not restart the week, because the token's issue time stays at
                // startUtc.
                TrialRuntimeEngine restarted = new TrialRuntimeEngine(Computer, anchor, store, new FakeClock { WallUtc = startUtc.AddDays(8) });
                Require(!restarted.GetDecision(false).CanWrite, "restart extended expiry");
                Require(!restarted.AcceptServerResponse(reply(startUtc.AddDays(8))).CanWrite, "online reinstall recovery restarted week");
                // Deleting the state file must neither grant access nor let the same reply start a
                // new week.
                File.Delete(stateFile);
                Require(!restarted.GetDecision(false).CanWrite, "local deletion grants access");
                Require(!restarted.AcceptServerResponse(reply(startUtc.AddDays(8))).CanWrite, "missing-state recovery restarted week");
                // An engine and store keyed to another device id must not grant access from that
                // file, and must reject a token bound to Computer. The paid path,
                // GetDecision(true), must still report Licensed.
                TrialRuntimeEngine wrongDevice = new TrialRuntimeEngine("OPC1-BBBB-BBBB-BBBB-BBBB-BBBB-BBBB", anchor, new TrialProtectedStateStore(stateFile, "OPC1-BBBB-BBBB-BBBB-BBBB-BBBB-BBBB"), clock);
                Require(!wrongDevice.GetDecision(false).CanWrite, "copied encrypted state used on other device");
                Reject(() => wrongDevice.AcceptServerResponse(reply(startUtc)), "other-device server token accepted");
                Require(wrongDevice.GetDecision(true).State == TrialAccessState.Licensed, "paid license depends on bad trial state");

                string wrongClockFile = Path.Combine(root, "wrong-clock.dat");
                TrialProtectedStateStore wrongClockStore = new TrialProtectedStateStore(wrongClockFile, Computer);
                // Wall two years behind the server; activation must still succeed, because
                // ServerNow in the reply is startUtc.
                FakeClock wrongClock = new FakeClock { WallUtc = startUtc.AddYears(-2) };
                engine = new TrialRuntimeEngine(Computer, anchor, wrongClockStore, wrongClock);
                Require(engine.AcceptServerResponse(reply(startUtc)).CanWrite, "incorrect initial clock cannot activate");
                // 3,600,000 ms is one hour of monotonic time with a frozen wall, so 7d − 1h
                // remains.
                wrongClock.ElapsedMilliseconds = 3600000;
                TimeSpan remaining = engine.GetDecision(false).Remaining;
                Require(remaining == TimeSpan.FromDays(7).Subtract(TimeSpan.FromHours(1)), "frozen wall stops trial");
                // Wall +2h with monotonic still at 1h must give 7d − 2h, not 7d − 3h, so the two
                // deltas are not added.
                wrongClock.WallUtc = wrongClock.WallUtc.AddHours(2);
                TimeSpan doubled = engine.GetDecision(false).Remaining;
                Require(doubled == TimeSpan.FromDays(7).Subtract(TimeSpan.FromHours(2)), "wall/monotonic clock counted twice");
                wrongClock.WallUtc = wrongClock.WallUtc.AddHours(1);
                // Wall +1h more, then a new engine over the same store: 7d − 3h remains, so the
                // saved checkpoint is reloaded.
                engine = new TrialRuntimeEngine(Computer, anchor, wrongClockStore, wrongClock);
                Require(engine.GetDecision(false).Remaining == doubled.Subtract(TimeSpan.FromHours(1)), "restart checkpoint lost");
                // Wall −2h enters ClockReview, and a later jump to +40 days must not leave it.
                wrongClock.WallUtc = wrongClock.WallUtc.AddHours(-2);
                Require(engine.GetDecision(false).State == TrialAccessState.ClockReview, "wall rollback grants time");
                wrongClock.WallUtc = startUtc.AddDays(40);
                Require(engine.GetDecision(false).State == TrialAccessState.ClockReview, "clock-review bypass by forward adjustment");
                // A reply with ServerNow at startUtc + 2 days clears review and leaves 7d − 2d = 5
                // days.
                Require(engine.AcceptServerResponse(reply(startUtc.AddDays(2))).Remaining == TimeSpan.FromDays(5), "online clock correction");
                // Adding 604,800,000 ms (7 days) of monotonic time must deny even though the wall
                // has not moved.
                wrongClock.ElapsedMilliseconds += 604800000L;
                Require(!engine.GetDecision(false).CanWrite, "stalled wall extended beyond monotonic seven days");

                // Start with a +3h offset, then move to +4h UTC shown at a −5h offset. The UTC
                // instants differ by exactly 4 hours, so 7d − 4h must remain.
                clock = new FakeClock { WallUtc = startUtc.ToOffset(TimeSpan.FromHours(3)) };
                store = new TrialProtectedStateStore(Path.Combine(root, "timezone.dat"), Computer);
                engine = new TrialRuntimeEngine(Computer, anchor, store, clock);
                engine.AcceptServerResponse(reply(startUtc));
                clock.WallUtc = startUtc.AddHours(4).ToOffset(TimeSpan.FromHours(-5));
                TimeSpan sameUtcInstant = engine.GetDecision(false).Remaining;
                Require(sameUtcInstant == TimeSpan.FromDays(7).Subtract(TimeSpan.FromHours(4)), "timezone reset");

                string intruderJob = Guid.NewGuid().ToString("N");
                // A second validly signed token with a new job id and a later issue time must not
                // replace the current period.
                TrialActivationReply future = new TrialActivationReply { Token = signToken(intruderJob, startUtc.AddDays(2).ToUnixTimeSeconds()), ServerNow = startUtc.AddDays(2).ToUnixTimeSeconds(), IssuedAt = startUtc.AddDays(2).ToUnixTimeSeconds(), ExpiresAt = startUtc.AddDays(9).ToUnixTimeSeconds() };
                Reject(() => engine.AcceptServerResponse(future), "second signed period replaces existing one");
                TrialActivationReply bad = reply(startUtc);
                // ExpiresAt one second past the token's signed expiry must be rejected.
                bad.ExpiresAt += 1;
                Reject(() => engine.AcceptServerResponse(bad), "inconsistent response expiry");
                bad = reply(startUtc);
                // A ServerNow one hour before the token's issue time must be rejected.
                bad.ServerNow = startUtc.AddHours(-1).ToUnixTimeSeconds();
                Reject(() => engine.AcceptServerResponse(bad), "server before token start");
                // An anchor that knows no key id must make any token fail.
                TrialRuntimeEngine untrusted = new TrialRuntimeEngine(Computer, _ => null, store, clock);
                Reject(() => untrusted.AcceptServerResponse(reply(startUtc)), "untrusted issuer accepted");

                string corruptFile = Path.Combine(root, "corrupt.dat");
                // Four arbitrary bytes make the state file unreadable.
                File.WriteAllBytes(corruptFile, new byte[] { 1, 2, 3, 4 });
                TrialProtectedStateStore corruptStore = new TrialProtectedStateStore(corruptFile, Computer);
                engine = new TrialRuntimeEngine(Computer, anchor, corruptStore, clock);
                Require(!engine.GetDecision(false).CanWrite, "corrupt state grants access");
                Require(engine.GetDecision(true).CanWrite, "corrupt state affects paid license");
                // Recovery with ServerNow at +8 days must report TrialExpired rather than a new
                // week.
                Require(engine.AcceptServerResponse(reply(startUtc.AddDays(8))).State == TrialAccessState.TrialExpired, "corruption recovery invents week");
                // Exactly one copy of the corrupt file must be kept under the before-recovery-*
                // name pattern.
                Require(Directory.GetFiles(root, "corrupt.dat.before-recovery-*").Length == 1, "corrupt file not preserved");

                // Same-process sleep/hibernate/application-off is measured by
                // the monotonic Windows boot uptime while wall-clock freezes.
                // A system reboot changes that uptime base; normal uptime
                // resumption counts, while progressing uptime with no wall
                // movement or a rollback is not trusted without online proof.
                FakeBootClock bootClock = new FakeBootClock { WallUtc = startUtc, BootIdentity = "boot-a", BootMilliseconds = 5000 };
                string bootFile = Path.Combine(root, "boot-clock.dat");
                TrialProtectedStateStore bootStore = new TrialProtectedStateStore(bootFile, Computer);
                TrialRuntimeEngine bootEngine = new TrialRuntimeEngine(Computer, anchor, bootStore, bootClock);
                bootEngine.AcceptServerResponse(reply(startUtc));
                byte[] snapshot = File.ReadAllBytes(bootFile);
                // Boot uptime +1h with the wall frozen and only 500 ms of process time must give
                // 7d − 1h, so boot uptime is what counts.
                bootClock.BootMilliseconds += 3600000L;
                bootClock.ElapsedMilliseconds = 500;
                TimeSpan bootRemaining = bootEngine.GetDecision(false).Remaining;
                Require(bootRemaining == TimeSpan.FromDays(7).Subtract(TimeSpan.FromHours(1)), "boot uptime not counted with frozen wall");
                bootClock.BootMilliseconds += 3600000L;
                // One more hour of uptime while no engine runs, then a new engine: 7d − 2h
                // remains.
                bootEngine = new TrialRuntimeEngine(Computer, anchor, bootStore, bootClock);
                TimeSpan bootRestored = bootEngine.GetDecision(false).Remaining;
                Require(bootRestored == TimeSpan.FromDays(7).Subtract(TimeSpan.FromHours(2)), "application-off time on same Windows boot lost");
                // Writing back the file bytes saved right after activation must not restore time
                // while boot uptime is ahead.
                File.WriteAllBytes(bootFile, snapshot);
                bootEngine = new TrialRuntimeEngine(Computer, anchor, bootStore, bootClock);
                TimeSpan restoredSnapshot = bootEngine.GetDecision(false).Remaining;
                Require(restoredSnapshot == TimeSpan.FromDays(7).Subtract(TimeSpan.FromHours(2)), "same-boot protected snapshot restore restarted clock");
                // 604,805,000 is the 5,000 ms starting uptime plus 7 days in ms, so the trial must
                // be over.
                bootClock.BootMilliseconds = 604805000L;
                Require(!bootEngine.GetDecision(false).CanWrite, "sleep/hibernate frozen wall extended trial");

                FakeBootClock rebooted = new FakeBootClock { WallUtc = startUtc, BootIdentity = "boot-a", BootMilliseconds = 5000 };
                TrialProtectedStateStore rebootStore = new TrialProtectedStateStore(Path.Combine(root, "boot-recovery.dat"), Computer);
                TrialRuntimeEngine rebootEngine = new TrialRuntimeEngine(Computer, anchor, rebootStore, rebooted);
                rebootEngine.AcceptServerResponse(reply(startUtc));
                // A new boot id with uptime at 500 ms and no wall movement must give ClockReview.
                // A reply one hour later then gives 7d − 1h.
                rebooted.BootIdentity = "boot-b";
                rebooted.BootMilliseconds = 500;
                Require(rebootEngine.GetDecision(false).State == TrialAccessState.ClockReview, "reboot without wall progression trusted");
                TimeSpan rebootCorrected = rebootEngine.AcceptServerResponse(reply(startUtc.AddHours(1))).Remaining;
                Require(rebootCorrected == TimeSpan.FromDays(7).Subtract(TimeSpan.FromHours(1)), "online reboot time correction failed");
                // Another boot with the wall two days ahead is a normal reboot and must allow
                // writing.
                rebooted.BootIdentity = "boot-c";
                rebooted.BootMilliseconds = 400;
                rebooted.WallUtc = startUtc.AddDays(2);
                Require(rebootEngine.GetDecision(false).CanWrite, "normal offline reboot blocked");
                // Uptime falling from 400 to 300 under the same boot id must give ClockReview.
                rebooted.BootMilliseconds = 300;
                Require(rebootEngine.GetDecision(false).State == TrialAccessState.ClockReview, "same-boot uptime rollback trusted");

                // With a null boot id, activation must end in ClockReview, while the paid path
                // still allows writing.
                FakeBootClock missing = new FakeBootClock { WallUtc = startUtc, BootIdentity = null, BootMilliseconds = 500 };
                TrialRuntimeEngine noBoot = new TrialRuntimeEngine(Computer, anchor, new TrialProtectedStateStore(Path.Combine(root, "boot-missing.dat"), Computer), missing);
                Require(noBoot.AcceptServerResponse(reply(startUtc)).State == TrialAccessState.ClockReview, "missing boot proof granted trial");
                Require(noBoot.GetDecision(true).CanWrite, "missing boot proof blocked paid license");
                // These checks read the host's real boot clock: the boot id must be non-blank,
                // uptime non-negative, and two instances must agree on the id.
                TrialSystemClock realClock = new TrialSystemClock();
                string realBoot = realClock.BootIdentity;
                Require(!string.IsNullOrWhiteSpace(realBoot) && realClock.BootMilliseconds >= 0, "real Windows boot clock unavailable");
                Require(new TrialSystemClock().BootIdentity == realBoot, "Windows boot identity changed between processes' clocks");
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                // A well-formed activation JSON body; FakeHttp returns it unchanged.
                string json = serializer.Serialize(new { ok = true, token = token, serverNow = startUtc.ToUnixTimeSeconds(), issuedAt = startUtc.ToUnixTimeSeconds(), expiresAt = startUtc.AddDays(7).ToUnixTimeSeconds(), licenseStatus = "TrialActive" });
                FakeHttp fake = new FakeHttp(HttpStatusCode.OK, json);
                using (TrialActivationClient client = new TrialActivationClient(fake))
                {
                    TrialActivationReply http = client.ActivateAsync(Computer, CancellationToken.None).GetAwaiter().GetResult();
                    Require(http.Token == token && http.ExpiresAt - http.IssuedAt == 604800, "HTTP response decoding");
                    // The request must go by POST to Endpoint and contain the device id. It must
                    // not contain the token or the text "PRIVATE KEY".
                    Require(fake.Uri == TrialActivationClient.Endpoint && fake.Method == HttpMethod.Post && fake.Body.Contains(Computer) && !fake.Body.Contains("PRIVATE KEY") && !fake.Body.Contains(token), "activation request leaks/protocol");
                }
                // Status codes 302, 503 and 429 must each be rejected, even with a valid body.
                foreach (HttpStatusCode status in new[] { HttpStatusCode.Found, HttpStatusCode.ServiceUnavailable, (HttpStatusCode)429 })
                    using (TrialActivationClient client = new TrialActivationClient(new FakeHttp(status, json)))
                        Reject(() => client.ActivateAsync(Computer, CancellationToken.None).GetAwaiter().GetResult(), "HTTP error/redirect accepted");
                // An empty object, an object missing fields, 32,769 characters of 'x', and
                // non-JSON text must each be rejected.
                foreach (string bodyBad in new[] { "{}", "{\"ok\":true,\"token\":\"x\"}", new string('x', 32769), "not JSON" })
                    using (TrialActivationClient client = new TrialActivationClient(new FakeHttp(HttpStatusCode.OK, bodyBad)))
                        Reject(() => client.ActivateAsync(Computer, CancellationToken.None).GetAwaiter().GetResult(), "invalid HTTP content accepted");
                // A valid JSON body sent as text/html must be rejected.
                using (TrialActivationClient client = new TrialActivationClient(new FakeHttp(HttpStatusCode.OK, json, "text/html")))
                    Reject(() => client.ActivateAsync(Computer, CancellationToken.None).GetAwaiter().GetResult(), "HTML accepted");
                using (TrialActivationClient client = new TrialActivationClient(new FakeHttp(HttpStatusCode.OK, json)))
                using (CancellationTokenSource cancellation = new CancellationTokenSource())
                {
                    // The token is cancelled before the call. FakeHttp also throws on
                    // cancellation, so this check passes as long as the request reaches the
                    // handler.
                    cancellation.Cancel();
                    Reject(() => client.ActivateAsync(Computer, cancellation.Token).GetAwaiter().GetResult(), "cancellation ignored");
                }
            }
        }

        /// <summary>
        /// Clock whose wall time and elapsed milliseconds the test sets directly; nothing advances
        /// them on its own.
        /// </summary>
        private sealed class FakeClock : ITrialClock
        {
            public DateTimeOffset WallUtc { get; set; }
            public long ElapsedMilliseconds { get; set; }
        }

        /// <summary>
        /// Adds a settable boot id and boot uptime, for the scenarios where the engine reads an
        /// ITrialBootClock.
        /// </summary>
        private sealed class FakeBootClock : ITrialClock, ITrialBootClock
        {
            public DateTimeOffset WallUtc { get; set; }
            public long ElapsedMilliseconds { get; set; }
            public string BootIdentity { get; set; }
            public long BootMilliseconds { get; set; }
        }

        /// <summary>
        /// Records the URI, method and body of the last request, and answers with a fixed status,
        /// body and content type.
        /// </summary>
        private sealed class FakeHttp : HttpMessageHandler
        {
            private readonly HttpStatusCode _status;
            private readonly string _body;
            private readonly string _type;
            internal Uri Uri;
            internal HttpMethod Method;
            internal string Body;

            internal FakeHttp(HttpStatusCode status, string body, string type = "application/json")
            {
                _status = status; _body = body; _type = type;
            }

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
            {
                cancellation.ThrowIfCancellationRequested();
                Uri = request.RequestUri;
                Method = request.Method;
                // Reads the body so the test can search it for the device id and for text that
                // must be absent.
                string body = await request.Content.ReadAsStringAsync().ConfigureAwait(false);
                Body = body;
                return new HttpResponseMessage(_status) { Content = new StringContent(_body, Encoding.UTF8, _type) };
            }
        }
    }
}
