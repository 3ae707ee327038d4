/*
 * Runs a scripted release check of the MINI T400 payment exchange against an in-memory serial line
 * that counts and replays frames. For each scripted mode, a fresh Wire is handed to a
 * MiniT400ProtocolClient through its transport factory, Pay is called, and the Wire's counters and
 * captured frames are checked afterwards. Lost or damaged replies must be recovered, or the call
 * must fail, without a second payment frame being sent. Mixed tenders, a rejected first request
 * and a slow baud rate are then checked. Finally the client's log file is read for recovery
 * entries, so the client must have written to that file during the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    // Deterministic release proof with a synthetic bit-level serial. A fiscal
    // payment may lose its response; it must never become two fiscal receipts.
    internal static class MiniT400PaymentWireSelfTest
    {
        internal static int Checks { get; private set; }

        internal static void Run()
        {
            // Reset on each run, so afterwards Checks holds the number of conditions evaluated by
            // this run only.
            Checks = 0;
            // Each of these modes ends with a readable reply, so Pay must return the zero balance
            // that the Wire reports.
            foreach (string mode in new[] { "Normal", "Lost", "TwiceLost", "BusyLost", "Corrupt", "RejectedRep" })
            {
                var wire = new Wire(mode);
                using (var client = Client(wire))
                    Check(client.Pay(2, 200M) == 0M,
                        "Valid O2 response not recovered: " + mode);
                // Up to three REP frames are allowed for recovery, but only one payment frame may
                // reach the Wire.
                Check(wire.Payments == 1 && wire.Requests == 1 && wire.Repeats <= 3,
                    "O2 was executed or requested twice: " + mode);
                // Skips the three header bytes of the single payment frame and compares the next
                // eight bytes with the expected command and amount bytes.
                Check(wire.Frames.Single(p => p[0] == 0x1B).Skip(3).Take(8)
                    .SequenceEqual(new byte[] { 0x4F, 0x32, 0x02, 0x20, 0x4E, 0, 0, 0 }),
                    "Payment fields changed: " + mode);
                // Normal is exempt because its reply arrives at once and no recovery path runs;
                // every other mode must leave the timeout at the 3000 set in Client.
                Check(wire.LastReadTimeout == 3000 || mode == "Normal",
                    "Original COM read timeout not restored: " + mode);
            }
            // In each of these modes no valid reply for this payment ever arrives, so Pay has to
            // fail with one of the exceptions that Reject accepts.
            foreach (string mode in new[] { "Silent", "PartialHeader", "PartialBody", "Stale", "WrongBusy",
                    "Empty", "Multipart", "Rejected", "AlwaysCorrupt", "CorruptShape" })
            {
                var wire = new Wire(mode);
                using (var client = Client(wire))
                    Reject(() => client.Pay(2, 200M), "Unconfirmed O2 accepted: " + mode);
                Check(wire.Requests == 1 && wire.Payments == 1 && wire.Repeats <= 2,
                    "Ambiguous O2 replayed: " + mode);
                // A frame cut off in the header or body has an unknown end, so REP must not be
                // sent into it.
                if (mode == "PartialHeader" || mode == "PartialBody")
                    Check(wire.Repeats == 0, "REP injected into an unfinished frame: " + mode);
                if (mode == "CorruptShape")
                    Check(wire.Repeats == 0, "REP injected after a damaged frame with an untrusted boundary");
                // Silent never answers, so exactly two REPs must be sent before the client gives
                // up.
                if (mode == "Silent")
                    Check(wire.Repeats == 2, "Silent O2 did not use bounded REP recovery");
                Check(wire.Frames.All(p => p[0] == 0x1B || p[0] == 0x05),
                    "Unexpected NEXT/CAN/fiscal command after O2 failure: " + mode);
            }
            // The queued balances are returned by the first and second executed payments; -16000
            // must come back from Pay as -160M.
            var mixed = new Wire("Lost") { Balances = new Queue<long>(new[] { -16000L, 0L }) };
            using (var client = Client(mixed))
            {
                Check(client.Pay(0, 40M) == -160M, "Lost cash-part response did not resume mixed payment");
                Check(client.Pay(2, 160M) == 0M, "Lost card-part response did not finish mixed payment");
            }
            // Each lost response costs one REP, so two tenders give two requests, two payments and
            // two REPs.
            Check(mixed.Requests == 2 && mixed.Payments == 2 && mixed.Repeats == 2,
                "Mixed payment replayed after lost response");
            // Byte 5 of each payment frame carries the tender passed as Pay's first argument, here
            // 0 and then 2.
            Check(mixed.Frames.Where(p => p[0] == 0x1B).Select(p => p[5]).SequenceEqual(new byte[] { 0, 2 }),
                "Mixed tender order changed");
            // Only the first request is answered with a rejection and is not counted as a payment.
            // The second request is executed, its reply is lost, and one REP recovers it.
            var rejected = new Wire("RejectedRequest");
            using (var client = Client(rejected))
                Check(client.Pay(2, 200M) == 0M, "Explicit NAC0 request recovery failed");
            Check(rejected.Requests == 2 && rejected.Payments == 1 && rejected.Repeats == 1,
                "NAC0 caused duplicate execution");

            // At 600 baud the client must raise its read timeout to 45834 before sending REP, and
            // the setter records every value it is given.
            var slow = new Wire("Lost");
            using (var client = new MiniT400ProtocolClient(new MiniT400Settings
            {
                PortName = "COM4", BaudRate = 600, ReadTimeoutMs = 3000
            }, () => slow))
                Check(client.Pay(2, 200M) == 0M && slow.ReadTimeouts.Contains(45834),
                    "REP was sent before the device's protocol T0 interval at 600 baud");

            string log = File.ReadAllText(AppPaths.MiniT400LogPath);
            Check(log.Contains("[payment-response-repeat]") && log.Contains("[payment-response-restored]"),
                "Lost-response recovery not logged");
        }

        private static MiniT400ProtocolClient Client(Wire wire)
        {
            return new MiniT400ProtocolClient(new MiniT400Settings { PortName = "COM4", ReadTimeoutMs = 3000 }, () => wire);
        }

        /// <summary>
        /// Every call counts towards Checks, and a false condition stops the whole run with the
        /// given message.
        /// </summary>
        private static void Check(bool condition, string message)
        {
            Checks++;
            if (!condition) throw new InvalidOperationException(message);
        }

        /// <summary>
        /// Only timeout, I/O and invalid-data exceptions count as a clean refusal. Any other
        /// exception escapes Run, and a normal return fails the check.
        /// </summary>
        private static void Reject(Action action, string message)
        {
            bool ambiguous = false;
            try { action(); }
            catch (TimeoutException) { ambiguous = true; }
            catch (IOException) { ambiguous = true; }
            catch (InvalidDataException) { ambiguous = true; }
            Check(ambiguous, message);
        }

        /// <summary>
        /// Emulates the device: it checks each written frame, counts requests, executed payments
        /// and REPs, and queues the bytes of the scripted reply for later reads.
        /// </summary>
        private sealed class Wire : IMiniT400SerialTransport
        {
            private readonly string _mode;
            /// <summary>
            /// Bytes waiting to be read, which DiscardInBuffer clears.
            /// </summary>
            private readonly Queue<byte> _input = new Queue<byte>();
            /// <summary>
            /// The reply to the last executed payment, which a REP resends in most modes.
            /// </summary>
            private byte[] _lastReply;
            private int _readTimeout = 3000;
            internal readonly List<byte[]> Frames = new List<byte[]>();
            internal readonly List<int> ReadTimeouts = new List<int>();
            /// <summary>
            /// One balance is dequeued for each executed payment; when the queue is empty the
            /// balance is 0.
            /// </summary>
            internal Queue<long> Balances = new Queue<long>();
            internal int Requests;
            internal int Payments;
            internal int Repeats;
            internal int LastReadTimeout { get { return _readTimeout; } }
            public bool IsOpen { get; private set; }
            public int ReadTimeout
            {
                get { return _readTimeout; }
                // Every assignment is also recorded, so tests can see intermediate timeouts as
                // well as the final one.
                set { _readTimeout = value; ReadTimeouts.Add(value); }
            }
            internal Wire(string mode) { _mode = mode; }
            public void Open() { IsOpen = true; }
            public void Close() { IsOpen = false; }
            public void Dispose() { IsOpen = false; }
            public void DiscardInBuffer() { _input.Clear(); }
            public void DiscardOutBuffer() { }
            public void Write(byte[] buffer, int offset, int count)
            {
                var p = buffer.Skip(offset).Take(count).ToArray();
                Frames.Add(p);
                // The payload lies between the three header bytes and the two trailing bytes.
                // Rebuilding the frame from its id and payload must give the same bytes, otherwise
                // the client built a bad frame.
                var data = p.Skip(3).Take(p.Length - 5).ToArray();
                if (!p.SequenceEqual(MiniT400ProtocolClient.BuildPacket(p[0], data)))
                    throw new InvalidOperationException("Invalid outgoing frame CRC");
                if (p[0] == 0x1B)
                {
                    Requests++;
                    if (_mode == "RejectedRequest" && Requests == 1)
                    {
                        Reply(0x15, "ER", new byte[] { 0x06 });
                        return;
                    }
                    Payments++;
                    _lastReply = Packet(0x06, "O2", BitConverter.GetBytes(
                        Balances.Count > 0 ? Balances.Dequeue() : 0L));
                    if (_mode == "Normal") Enqueue(_lastReply);
                    else if (_mode == "Corrupt" || _mode == "AlwaysCorrupt") Corrupt();
                    else if (_mode == "PartialHeader") Enqueue(new byte[] { 0x06, 0x0A });
                    else if (_mode == "PartialBody") Enqueue(_lastReply.Take(7).ToArray());
                    else if (_mode == "CorruptShape")
                    {
                        // CorruptShape sends a damaged short frame followed by the real reply
                        // without its first six bytes, so the client cannot trust where the frame
                        // ends.
                        byte[] garbage = Packet(0x06, "", new byte[] { 0x4F });
                        garbage[garbage.Length - 1] ^= 0x01;
                        Enqueue(garbage.Concat(_lastReply.Skip(6)).ToArray());
                    }
                    else if (_mode == "BusyLost") Reply(0x16, "O2", new byte[0]);
                    else if (_mode == "WrongBusy") Reply(0x16, "O1", new byte[0]);
                    else if (_mode == "Empty") Reply(0x06, "", new byte[0]);
                    else if (_mode == "Multipart") Reply(0x1D, "O2", BitConverter.GetBytes(0L));
                    else if (_mode == "Rejected") Reply(0x04, "O2", new byte[] { 0x0E, 0x00 });
                    return;
                }
                if (p[0] == 0x05)
                {
                    Repeats++;
                    if (data.Length != 0) throw new InvalidOperationException("REP has a payload");
                    // TwiceLost drops only the first REP, and Silent drops all of them.
                    if (_mode == "Silent" || (_mode == "TwiceLost" && Repeats == 1)) return;
                    if (_mode == "RejectedRep" && Repeats == 1)
                    {
                        Reply(0x15, "ER", new byte[] { 0x06 });
                        return;
                    }
                    if (_mode == "Stale") Reply(0x06, "O1", BitConverter.GetBytes(0L));
                    else if (_mode == "AlwaysCorrupt") Corrupt();
                    else Enqueue(_lastReply);
                    return;
                }
                // Any frame other than a payment or REP fails the test at once.
                throw new InvalidOperationException("Unexpected outgoing packet " + p[0].ToString());
            }
            private void Corrupt()
            {
                byte[] broken = (byte[])_lastReply.Clone();
                broken[broken.Length - 1] ^= 0x01;
                Enqueue(broken);
            }
            private static byte[] Packet(byte id, string command, byte[] data)
            {
                return MiniT400ProtocolClient.BuildPacket(
                    id, System.Text.Encoding.ASCII.GetBytes(command).Concat(data).ToArray());
            }
            private void Reply(byte id, string command, byte[] data)
            {
                Enqueue(Packet(id, command, data));
            }
            private void Enqueue(byte[] bytes)
            {
                foreach (byte b in bytes)
                    _input.Enqueue(b);
            }
            public int ReadByte()
            {
                // An empty queue behaves like a read timeout on an idle port.
                if (_input.Count == 0) throw new TimeoutException("Synthetic idle serial channel");
                return _input.Dequeue();
            }
            // The protocol must not depend on one read() returning a complete
            // reply; short CDC/COM reads are normal for CRC-framed packets.
            public int Read(byte[] buffer, int offset, int count)
            {
                if (_input.Count == 0) throw new TimeoutException("Synthetic truncated serial frame");
                // At most two bytes are returned per call, even when more are queued, so the
                // client has to reassemble each frame across several reads.
                int n = Math.Min(Math.Min(count, 2), _input.Count);
                for (int i = 0; i < n; i++) buffer[offset + i] = _input.Dequeue();
                return n;
            }
        }
    }
}
