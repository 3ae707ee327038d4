/*
 * Talks to the MINI-T400ME register over one serial transport by wrapping each command in a
 * CRC-checked frame and waiting for a reply that echoes the command. Public device methods pack
 * their arguments little-endian and call Command, which calls Transact. Transact sends with Send,
 * reads with ReadFrame and ReadExact, and handles repeats, BUSY, NAC0, NAC1 and ACK or ACK2.
 * Product reads page through ACK2 replies with NEXT frames. Card writes that time out are checked
 * by reading the card back. The static helpers build and parse payloads and compute CRCs and
 * timeouts without a port. The port is opened on the first transaction and shared by every call,
 * and no lock is taken, so transactions must run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// No complete reply arrived in time. Command is the two-letter command that was waiting and
    /// ReceivedBytes tells how much of a reply frame had arrived (0 means the line stayed silent).
    /// </summary>
    public sealed class MiniT400ResponseTimeoutException : TimeoutException
    {
        public MiniT400ResponseTimeoutException(string message, string command, int receivedBytes)
            : this(message, command, receivedBytes, null)
        {
        }

        public MiniT400ResponseTimeoutException(string message, string command, int receivedBytes, Exception innerException)
            : base(message, innerException)
        {
            // A null command is stored as an empty string, so Command is never null for handlers.
            Command = command ?? string.Empty;
            ReceivedBytes = receivedBytes;
        }

        public string Command { get; }
        public int ReceivedBytes { get; }
    }

    /// <summary>
    /// Serial protocol of the MINI-T400ME register. Every frame is
    /// ID, SIZE (2 bytes, little-endian), SIZE data bytes and a CRC-16 of all previous bytes
    /// (reflected polynomial 0x1021, start 0), sent low byte first. A command is a request frame
    /// whose data starts with the two-letter command; the register answers ACK (or ACK2 when more
    /// pages follow) echoing the command, BUSY while it works, NAC1 with an error code when it
    /// refuses the command and NAC0 when it could not read the request. A lost reply is asked for
    /// again with REP, which never executes the command a second time.
    /// </summary>
    public sealed class MiniT400ProtocolClient : IMiniT400FiscalClient, IMiniT400ProductClient, IMiniT400PaymentErrorReader, IDisposable
    {
        /// <summary>
        /// REQUEST and REP are the frame IDs this client sends to start a command and to ask for
        /// the last reply again.
        /// </summary>
        internal const byte RequestFrame = 0x1B;
        internal const byte RepeatFrame = 0x05;
        /// <summary>
        /// These five IDs are the only ones ReadFrame accepts as the start of a reply; any other
        /// first byte makes the frame untrusted.
        /// </summary>
        internal const byte AckFrame = 0x06;
        internal const byte Ack2Frame = 0x1D;
        internal const byte Nac1Frame = 0x04;
        internal const byte Nac0Frame = 0x15;
        internal const byte BusyFrame = 0x16;
        /// <summary>
        /// NEXT asks for the next page of a multipart answer, and CAN ends paging early.
        /// </summary>
        internal const byte NextFrame = 0x1C;
        internal const byte CancelFrame = 0x18;
        /// <summary>
        /// Bounds the data of every frame in both directions: BuildPacket refuses more, and
        /// ReadFrame treats a larger SIZE as a damaged frame, so a frame is at most 255 bytes.
        /// </summary>
        internal const int MaxPayload = 250;
        /// <summary>
        /// Card layout: code 0–3, flags 4, department 5, price 6–9, barcode 10–17, name 18–65,
        /// quantity 66–69.
        /// </summary>
        internal const int ProductRecordLength = 70;
        private const int NameLength = 48;
        /// <summary>
        /// Caps the REP frames sent for one transaction, so one reply is awaited at most three
        /// times (the first wait plus two repeats).
        /// </summary>
        private const int MaxRepeats = 2;

        private static readonly Encoding DeviceText = CreateDeviceEncoding();
        private readonly MiniT400Settings _settings;
        private readonly IMiniT400SerialTransport _port;
        private bool _disposed;

        /// <summary>
        /// Creates a real COM-port transport; the internal constructor takes any factory that
        /// yields an IMiniT400SerialTransport.
        /// </summary>
        public MiniT400ProtocolClient(MiniT400Settings settings)
            : this(settings, () => new SerialPortTransport(settings))
        {
        }

        internal MiniT400ProtocolClient(MiniT400Settings settings, Func<IMiniT400SerialTransport> transportFactory)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            if (transportFactory == null) throw new ArgumentNullException(nameof(transportFactory));
            // The port name is checked before the transport is created. The port itself is opened
            // only later, by Open.
            if (string.IsNullOrWhiteSpace(settings.PortName))
                throw new InvalidOperationException("Оберіть COM-порт MINI-T400ME.");
            _port = transportFactory() ?? throw new InvalidOperationException("Не вдалося створити канал зв'язку з MINI-T400ME.");
        }

        public static string[] GetPortNames()
        {
            try
            {
                // Names are trimmed, made unique without regard to case and sorted, so "COM3" and
                // "com3 " show once.
                return SerialPort.GetPortNames()
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Select(x => x.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }
            catch (Exception)
            {
                // Any failure to enumerate ports gives an empty list instead of an exception.
                return new string[0];
            }
        }

        /// <summary>
        /// Safe to call repeatedly: an open port is left as it is. Transact calls it before every
        /// frame, so callers need not call it first.
        /// </summary>
        public void Open()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(MiniT400ProtocolClient));
            if (!_port.IsOpen)
            {
                // A configured timeout of 0 or less is raised to 1 ms.
                _port.ReadTimeout = Math.Max(1, _settings.ReadTimeoutMs);
                _port.Open();
            }
        }

        // ---- device commands -------------------------------------------------------------

        public string GetSignature()
        {
            // V0 returns the device's signature text; trailing NUL padding and spaces are removed.
            byte[] data = Command("V0", new byte[0], _settings.ReadTimeoutMs);
            return DeviceText.GetString(data).TrimEnd('\0', ' ').Trim();
        }

        public MiniT400Status GetStatus()
        {
            // GS layout: byte 0 state bits 0–4, bytes 1–4 through shift number, 5–6 fiscal shift,
            // 7–10 last closed receipt, 11–12 goods used, 13–14 goods capacity, 15 cashier. At
            // least 16 bytes are required, and any extra bytes are ignored.
            byte[] data = Command("GS", new byte[0], _settings.ReadTimeoutMs);
            if (data.Length < 16)
                throw new InvalidDataException("MINI-T400ME повернув неповний стан (GS).");
            byte flags = data[0];
            return new MiniT400Status
            {
                Connected = true,
                ShiftOpen = (flags & 0x01) != 0,
                ReceiptOpen = (flags & 0x02) != 0,
                ReturnReceipt = (flags & 0x04) != 0,
                ShiftOver23Hours = (flags & 0x08) != 0,
                ShiftOver24Hours = (flags & 0x10) != 0,
                ThroughShiftNumber = BitConverter.ToUInt32(data, 1),
                FiscalShiftNumber = BitConverter.ToUInt16(data, 5),
                LastClosedReceiptNumber = BitConverter.ToUInt32(data, 7),
                GoodsUsed = BitConverter.ToUInt16(data, 11),
                GoodsMax = BitConverter.ToUInt16(data, 13),
                CashierNumber = data[15]
            };
        }

        public uint GetMonitorErrorMask()
        {
            // OM answers with a 4-byte error mask; shorter data is rejected.
            byte[] data = Command("OM", new byte[0], _settings.ReadTimeoutMs);
            if (data.Length < 4)
                throw new InvalidDataException("MINI-T400ME повернув неповну маску помилок (OM).");
            return BitConverter.ToUInt32(data, 0);
        }

        public MiniT400CommandErrorState GetCommandErrorState(bool reset)
        {
            // The one argument byte is 1 when the register should also reset the stored command
            // error after reporting it.
            byte[] data = Command("OA", new[] { reset ? (byte)1 : (byte)0 }, _settings.ReadTimeoutMs);
            if (data.Length < 1)
                throw new InvalidDataException("MINI-T400ME повернув неповний стан помилки (OA).");
            // Byte 0 is the error number, and any bytes after it are the device's message text.
            string text = data.Length > 1 ? DeviceText.GetString(data, 1, data.Length - 1).TrimEnd('\0', ' ').Trim() : string.Empty;
            return new MiniT400CommandErrorState
            {
                ErrorNumber = data[0],
                Message = string.IsNullOrWhiteSpace(text) ? (data[0] == 0 ? "Помилок команд немає." : "Код помилки " + data[0] + ".") : text,
                ResetRequested = reset
            };
        }

        public void RegisterCashier(int cashierNumber, uint password)
        {
            // Only cashiers 1 to 8 are accepted. Arguments are the cashier byte followed by the
            // 4-byte password.
            if (cashierNumber < 1 || cashierNumber > 8) throw new ArgumentOutOfRangeException(nameof(cashierNumber));
            byte[] args = new byte[5];
            args[0] = (byte)cashierNumber;
            Buffer.BlockCopy(BitConverter.GetBytes(password), 0, args, 1, 4);
            Command("OR", args, _settings.ReadTimeoutMs);
        }

        public void OpenSaleReceipt(bool isReturn)
        {
            // Argument 1 opens a return receipt and 0 opens a sale receipt.
            Command("OB", new[] { isReturn ? (byte)1 : (byte)0 }, _settings.ReadTimeoutMs);
        }

        public decimal AddSaleItem(uint code, decimal quantity, bool weighted)
        {
            // The answer gives the amount the register charged for the line, in hryvnias.
            return ParseSaleItemAmount(Command("O1", BuildSaleItemData(code, quantity, weighted), _settings.ReadTimeoutMs));
        }

        public void ApplyPositionAdjustment(decimal amountUah, bool discount)
        {
            // O3 arguments: byte 0 is 1 for a discount or 0 for a markup, then the 5-byte kopeck
            // amount. A negative amount, or one with fractions of a kopeck, throws before anything
            // is sent.
            byte[] amount = BuildAmount(amountUah);
            byte[] args = new byte[1 + amount.Length];
            args[0] = discount ? (byte)1 : (byte)0;
            Buffer.BlockCopy(amount, 0, args, 1, amount.Length);
            Command("O3", args, _settings.ReadTimeoutMs);
        }

        public decimal Pay(int paymentType, decimal amountUah)
        {
            // The returned balance tells whether the receipt is still underpaid or how much change
            // is due.
            return ParsePaymentBalance(Command("O2", BuildPaymentData(paymentType, amountUah), _settings.ReadTimeoutMs));
        }

        public void CancelReceipt()
        {
            Command("O4", new byte[0], _settings.ReadTimeoutMs);
        }

        public void PrintReceiptCopy()
        {
            // A receipt copy is given the daily-report timeout, at least 120 s, instead of the
            // normal read timeout.
            Command("OF", new byte[0], GetDailyReportResponseTimeout(_settings.ReadTimeoutMs));
        }

        public void PrintDailyReport(bool zReport, uint reportPassword)
        {
            // Byte 0 is 1 for a Z report (0 for X), then the 4-byte report password.
            byte[] args = new byte[5];
            args[0] = zReport ? (byte)1 : (byte)0;
            Buffer.BlockCopy(BitConverter.GetBytes(reportPassword), 0, args, 1, 4);
            Command("OC", args, GetDailyReportResponseTimeout(_settings.ReadTimeoutMs));
        }

        public List<MiniT400Product> ReadProducts(uint fromCode, uint toCode)
        {
            // An empty range is rejected; from and to may be equal to read a single card, as
            // WriteProductRecord does.
            if (fromCode > toCode) throw new ArgumentOutOfRangeException(nameof(fromCode));
            byte[] args = new byte[8];
            Buffer.BlockCopy(BitConverter.GetBytes(fromCode), 0, args, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(toCode), 0, args, 4, 4);
            // Paging uses a timeout of at least 15 s for every page.
            int timeout = GetProductDatabaseReadTimeout(_settings.ReadTimeoutMs);
            var result = new List<MiniT400Product>();
            bool more;
            // Command 57 is the only one sent with multipart allowed, so its ACK2 pages are
            // accepted.
            byte[] page = Transact(RequestFrame, Concat(Ascii("57"), args), "57", timeout, true, out more);
            int pages = 0;
            try
            {
                while (true)
                {
                    // Only whole 70-byte records are parsed: a 215-byte page gives 210 bytes,
                    // three cards, and the last 5 bytes are ignored.
                    int complete = GetCompleteProductPayloadLength(page.Length);
                    for (int offset = 0; offset < complete; offset += ProductRecordLength)
                    {
                        MiniT400Product product = ParseProductRecord(page, offset);
                        // Cards outside the requested code range are dropped, even if the register
                        // sends them.
                        if (product.Code >= fromCode && product.Code <= toCode)
                            result.Add(product);
                    }
                    // An ACK instead of ACK2 marks the last page.
                    if (!more) break;
                    // Stops after 20000 further pages so a register that keeps answering ACK2
                    // cannot keep the loop running forever.
                    if (++pages > 20000)
                        throw new InvalidDataException("MINI-T400ME надсилає забагато сторінок товарів.");
                    // Each later page is asked for with a NEXT frame, and its reply must still
                    // echo 57.
                    page = Transact(NextFrame, new byte[0], "57", timeout, true, out more);
                }
            }
            catch (InvalidDataException)
            {
                // Transact sets more to false as soon as it starts, so CAN is sent only when the
                // page limit is hit while the register still reports more pages. Timeouts and
                // other exceptions pass through without CAN.
                if (more) CancelPaging();
                throw;
            }
            return result;
        }

        public void UpsertProduct(uint code, string name, decimal priceUah, ulong barcode, bool weighted, int taxNumber, int department, bool disableQuantityAccounting)
        {
            // A new card gets a full record built from the arguments, with its stored quantity set
            // to 1000 thousandths.
            WriteProductRecord(code, BuildNewProductWriteData(code, name, priceUah, barcode, weighted, taxNumber, department, disableQuantityAccounting));
        }

        public void UpdateExistingProductForOutpost(MiniT400Product existing, decimal priceUah, bool weighted, int taxNumber)
        {
            if (existing == null) throw new ArgumentNullException(nameof(existing));
            // Only price, weight bit and tax bits change; everything else is copied from the card
            // as read.
            WriteProductRecord(existing.Code, BuildExistingProductUpdateData(existing, priceUah, weighted, taxNumber));
        }

        private void WriteProductRecord(uint code, byte[] record)
        {
            try
            {
                // Card programming waits at least 15 s for the answer.
                Command("30", record, GetProductProgrammingResponseTimeout(_settings.ReadTimeoutMs));
            }
            catch (TimeoutException)
            {
                // A lost answer to a card write is settled by reading the card back: only an
                // exact copy of the whole record counts as written.
                List<MiniT400Product> readBack = ReadProducts(code, code);
                // MiniT400ResponseTimeoutException is a TimeoutException, so a silent line and a
                // half-received reply both end here. InvalidDataException and NAC1 rejections pass
                // straight through.
                if (readBack.Count == 1 && ProductMatchesWriteData(readBack[0], record))
                {
                    Log("product-write-reconciled", "code=" + code);
                    return;
                }
                // If the card read back differs or is missing, the original timeout is rethrown.
                // If the read-back itself fails, its own exception propagates instead.
                throw;
            }
        }

        private void CancelPaging()
        {
            try
            {
                bool more;
                // A null command makes Transact expect the CAN acknowledgement instead of a
                // command echo.
                Transact(CancelFrame, new byte[0], null, _settings.ReadTimeoutMs, false, out more);
            }
            catch (Exception ex)
            {
                // A failed cancel is only logged, so ReadProducts still rethrows the error that
                // caused it.
                Log("product-read-cancel-failed", ex.Message);
            }
        }

        // ---- framing ---------------------------------------------------------------------

        private byte[] Command(string command, byte[] args, int responseTimeoutMs)
        {
            bool more;
            // The payload is the two ASCII command letters followed by the arguments. Multipart is
            // off, so an ACK2 answer fails as an unexpected frame.
            return Transact(RequestFrame, Concat(Ascii(command), args ?? new byte[0]), command, responseTimeoutMs, false, out more);
        }

        /// <summary>
        /// Sends one frame and returns the data of the answer after the command echo. A silent
        /// line or a whole frame with a bad CRC is asked for again with REP (at most twice);
        /// a frame that stopped halfway or whose end cannot be found is never followed by REP,
        /// because the byte stream can no longer be split into frames safely.
        /// </summary>
        private byte[] Transact(byte frameId, byte[] payload, string command, int responseTimeoutMs, bool allowMultipart, out bool more)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(MiniT400ProtocolClient));
            // Cleared first, so more is false on every exit except an accepted ACK2.
            more = false;
            Open();
            string name = command ?? "CAN";
            // Payment commands (O2) are logged under their own prefix so they can be told apart.
            string logPrefix = name == "O2" ? "payment" : "command";
            // ReadFrame changes the port timeout for every wait and for the quiet check after a
            // bad CRC; the finally block restores it.
            int originalTimeout = _port.ReadTimeout;
            // The wait is never shorter than protocol T0: at 9600 baud T0 is 2865 ms, so a
            // configured 1000 ms becomes 2865 ms.
            int budget = Math.Max(Math.Max(1, responseTimeoutMs), ProtocolT0(_settings.BaudRate));
            byte[] request = BuildPacket(frameId, payload);
            try
            {
                // Leftover bytes from an earlier exchange are dropped so they cannot be taken as
                // the reply to this request.
                _port.DiscardInBuffer();
                Send(request);
                // resent allows a single resend of the whole request after NAC0, while repeats
                // counts REP frames.
                bool resent = false;
                int repeats = 0;
                bool firstRead = true;
                var watch = Stopwatch.StartNew();
                while (true)
                {
                    int timeout = budget;
                    // After BUSY only the rest of the budget remains: with 2865 ms and 2000 ms
                    // elapsed, the next read waits 865 ms.
                    if (!firstRead)
                    {
                        long elapsed = watch.ElapsedMilliseconds;
                        timeout = elapsed < budget ? (int)(budget - elapsed) : 0;
                    }
                    firstRead = false;
                    // When no time is left, no read is attempted and the outcome counts as
                    // silence, which leads to REP or to a timeout.
                    FrameRead read = timeout > 0 ? ReadFrame(timeout) : FrameRead.Silent();
                    // A reply cut off partway is reported as a timeout carrying the byte count,
                    // without REP, since later bytes could not be framed reliably.
                    if (read.Kind == FrameReadKind.Partial)
                        throw new MiniT400ResponseTimeoutException("MINI-T400ME не завершив відповідь на команду " + name + " (отримано байтів: " + read.ReceivedBytes + ").", name, read.ReceivedBytes);
                    if (read.Kind == FrameReadKind.Untrusted)
                        throw new InvalidDataException("MINI-T400ME надіслав пошкоджений кадр на команду " + name + "; межу відповіді визначити неможливо.");
                    if (read.Kind == FrameReadKind.Silent || read.Kind == FrameReadKind.BadCrc)
                    {
                        // The third silence or bad CRC ends the exchange: a bad CRC throws
                        // InvalidDataException, and silence throws a timeout with 0 bytes
                        // received.
                        if (repeats >= MaxRepeats)
                        {
                            if (read.Kind == FrameReadKind.BadCrc)
                                throw new InvalidDataException("MINI-T400ME повертає відповідь на команду " + name + " з неправильною контрольною сумою.");
                            throw new MiniT400ResponseTimeoutException("MINI-T400ME не відповів на команду " + name + ".", name, 0);
                        }
                        repeats++;
                        Log(logPrefix + "-response-repeat", "command=" + name + "; repeat=" + repeats + "; reason=" + (read.Kind == FrameReadKind.BadCrc ? "crc" : "silence"));
                        // REP gets a fresh full budget, measured from when it was sent.
                        Send(BuildPacket(RepeatFrame, new byte[0]));
                        firstRead = true;
                        watch.Restart();
                        continue;
                    }

                    byte id = read.Id;
                    byte[] data = read.Data;
                    // For CAN (null command) BUSY is accepted without an echo check.
                    if (id == BusyFrame)
                    {
                        // BUSY never restarts the wait: the reply is still due within the first
                        // deadline.
                        if (command != null && !HasEcho(data, command))
                            throw new InvalidDataException("MINI-T400ME повідомив про зайнятість іншою командою, ніж " + name + ".");
                        continue;
                    }
                    if (id == Nac0Frame)
                    {
                        // The register could not read what was sent, so nothing was executed.
                        if (repeats > 0 && repeats < MaxRepeats)
                        {
                            repeats++;
                            Log(logPrefix + "-response-repeat", "command=" + name + "; repeat=" + repeats + "; reason=nac0");
                            Send(BuildPacket(RepeatFrame, new byte[0]));
                            firstRead = true;
                            watch.Restart();
                            continue;
                        }
                        // NAC0 before any REP resends the original request once. A second NAC0
                        // (request sent, NAC0, resent, NAC0) ends in IOException.
                        if (repeats == 0 && !resent)
                        {
                            resent = true;
                            Log(logPrefix + "-request-resent", "command=" + name + "; reason=nac0");
                            Send(request);
                            firstRead = true;
                            watch.Restart();
                            continue;
                        }
                        throw new IOException("MINI-T400ME не прийняв кадр команди " + name + " (NAC0).");
                    }
                    if (id == Nac1Frame)
                    {
                        if (command != null && !HasEcho(data, command))
                            throw new InvalidDataException("MINI-T400ME відхилив іншу команду, ніж " + name + ".");
                        // The error code is the byte after the echo, or -1 when the frame carries
                        // nothing more.
                        int code = data.Length > 2 ? data[2] : -1;
                        throw new MiniT400ProtocolException("MINI-T400ME відхилив команду (NAC1): " + name + ", код " + code, false, true);
                    }
                    // ACK2 from a single-page command falls through to the unexpected-frame
                    // exception below.
                    if (id == AckFrame || (id == Ack2Frame && allowMultipart))
                    {
                        if (command == null)
                        {
                            // CAN has no command echo; its ACK must carry the cancel code and an
                            // accepted result byte.
                            if (!IsCancelAcknowledgement(id, data))
                                throw new InvalidDataException("MINI-T400ME не підтвердив скасування передачі.");
                            return new byte[0];
                        }
                        if (!HasEcho(data, command))
                            throw new InvalidDataException("MINI-T400ME відповів не на команду " + name + ".");
                        if (repeats > 0)
                            Log(logPrefix + "-response-restored", "command=" + name + "; repeats=" + repeats);
                        more = id == Ack2Frame;
                        // The two echo letters are stripped, so callers get only the answer data.
                        byte[] result = new byte[data.Length - 2];
                        Buffer.BlockCopy(data, 2, result, 0, result.Length);
                        return result;
                    }
                    // ReadFrame only lets known reply IDs through, so this is reached by an ACK2
                    // when multipart was not allowed.
                    throw new InvalidDataException("MINI-T400ME надіслав неочікуваний кадр 0x" + id.ToString("X2", CultureInfo.InvariantCulture) + " на команду " + name + ".");
                }
            }
            finally
            {
                if (_port.ReadTimeout != originalTimeout)
                    _port.ReadTimeout = originalTimeout;
            }
        }

        private void Send(byte[] frame)
        {
            _port.Write(frame, 0, frame.Length);
        }

        private FrameRead ReadFrame(int timeoutMs)
        {
            // The timeout set here bounds the wait for the first byte and also each Read of the
            // rest of the frame.
            if (_port.ReadTimeout != timeoutMs) _port.ReadTimeout = timeoutMs;
            int first;
            try { first = _port.ReadByte(); }
            catch (TimeoutException) { return FrameRead.Silent(); }
            // A read that returns -1 counts as silence, like a timeout.
            if (first < 0) return FrameRead.Silent();
            var header = new byte[3];
            header[0] = (byte)first;
            int received = 1;
            // Reads the two SIZE bytes; fewer than three header bytes makes the frame partial.
            received += ReadExact(header, 1, 2);
            if (received < 3) return FrameRead.Partial(received);
            int size = header[1] | (header[2] << 8);
            // An oversized SIZE or an unknown ID means the stream cannot be framed, so nothing
            // more is read.
            if (size > MaxPayload || !IsKnownReplyId(header[0])) return FrameRead.Untrusted();
            var frame = new byte[size + 5];
            Buffer.BlockCopy(header, 0, frame, 0, 3);
            // Reads the data plus the two CRC bytes: for SIZE 10 that is 12 more bytes, 15 in all.
            int body = ReadExact(frame, 3, size + 2);
            received += body;
            if (body < size + 2) return FrameRead.Partial(received);
            // The CRC covers ID, SIZE and data, i.e. every byte before the CRC itself.
            ushort expected = ComputeCrc16(frame, 0, size + 3);
            if (DecodeWireCrc(frame[size + 3], frame[size + 4]) != expected)
            {
                // A frame with a bad CRC is trusted as a frame only if the line goes quiet right
                // after it; further bytes mean its SIZE was damaged as well.
                _port.ReadTimeout = QuietInterval(_settings.BaudRate);
                try
                {
                    if (_port.ReadByte() >= 0) return FrameRead.Untrusted();
                }
                catch (TimeoutException)
                {
                }
                return FrameRead.BadCrc();
            }
            var data = new byte[size];
            Buffer.BlockCopy(frame, 3, data, 0, size);
            return FrameRead.Complete(header[0], data);
        }

        private int ReadExact(byte[] buffer, int offset, int count)
        {
            int total = 0;
            // Collects bytes until count is reached, a read times out or a read returns nothing.
            // Callers compare the returned total with count to detect a short frame.
            while (total < count)
            {
                int n;
                try { n = _port.Read(buffer, offset + total, count - total); }
                catch (TimeoutException) { break; }
                if (n <= 0) break;
                total += n;
            }
            return total;
        }

        private static bool IsKnownReplyId(byte id)
        {
            return id == AckFrame || id == Ack2Frame || id == Nac0Frame || id == Nac1Frame || id == BusyFrame;
        }

        private static bool HasEcho(byte[] data, string command)
        {
            // Compares the first two data bytes with the two command letters; callers always pass
            // two-letter commands.
            return data != null && data.Length >= 2 && data[0] == (byte)command[0] && data[1] == (byte)command[1];
        }

        private enum FrameReadKind { Complete, Silent, Partial, BadCrc, Untrusted }

        /// <summary>
        /// Id and Data are set only for Complete, and ReceivedBytes only for Partial.
        /// </summary>
        private sealed class FrameRead
        {
            internal FrameReadKind Kind;
            internal byte Id;
            internal byte[] Data;
            internal int ReceivedBytes;
            internal static FrameRead Silent() { return new FrameRead { Kind = FrameReadKind.Silent }; }
            internal static FrameRead Partial(int received) { return new FrameRead { Kind = FrameReadKind.Partial, ReceivedBytes = received }; }
            internal static FrameRead BadCrc() { return new FrameRead { Kind = FrameReadKind.BadCrc }; }
            internal static FrameRead Untrusted() { return new FrameRead { Kind = FrameReadKind.Untrusted }; }
            internal static FrameRead Complete(byte id, byte[] data) { return new FrameRead { Kind = FrameReadKind.Complete, Id = id, Data = data }; }
        }

        // ---- static wire helpers ---------------------------------------------------------

        /// <summary>CRC-16 with the reflected polynomial 0x1021 and start value 0 ("abcde" gives 0xD6D2).</summary>
        public static ushort ComputeCrc16(byte[] data, int offset, int count)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            // offset + count may equal data.Length, so the CRC can run up to the last byte.
            if (offset < 0 || count < 0 || offset + count > data.Length) throw new ArgumentOutOfRangeException(nameof(count));
            int crc = 0;
            for (int i = offset; i < offset + count; i++)
            {
                // Bits are processed least significant first with 0x8408, which is 0x1021 with its
                // bits reversed.
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0x8408 : crc >> 1;
            }
            return (ushort)crc;
        }

        /// <summary>The CRC travels low byte first.</summary>
        public static ushort DecodeWireCrc(byte low, byte high)
        {
            return (ushort)(low | (high << 8));
        }

        public static byte[] BuildPacket(byte id, byte[] data)
        {
            // null data gives an empty frame: BuildPacket(RepeatFrame, null) is 5 bytes, the ID,
            // two zero SIZE bytes and the CRC.
            data = data ?? new byte[0];
            if (data.Length > MaxPayload)
                throw new ArgumentOutOfRangeException(nameof(data), "MINI-T400ME приймає не більше " + MaxPayload + " байтів даних у кадрі.");
            var packet = new byte[data.Length + 5];
            packet[0] = id;
            // SIZE is stored low byte first.
            packet[1] = (byte)(data.Length & 0xFF);
            packet[2] = (byte)(data.Length >> 8);
            Buffer.BlockCopy(data, 0, packet, 3, data.Length);
            ushort crc = ComputeCrc16(packet, 0, data.Length + 3);
            // The CRC over the first data.Length + 3 bytes is appended low byte first, matching
            // DecodeWireCrc on the receiving side.
            packet[data.Length + 3] = (byte)(crc & 0xFF);
            packet[data.Length + 4] = (byte)(crc >> 8);
            return packet;
        }

        /// <summary>ACK of CAN: its data is the CAN code 0x18 and the result 00 (or 4F on 4101-9 firmware).</summary>
        public static bool IsCancelAcknowledgement(int frameId, byte[] data)
        {
            return frameId == AckFrame && data != null && data.Length >= 2 && data[0] == CancelFrame
                   && (data[1] == 0x00 || data[1] == 0x4F);
        }

        /// <summary>T0 of the protocol: the time of 2500 eleven-bit characters at the line speed.</summary>
        internal static int ProtocolT0(int baudRate)
        {
            // At 9600 baud: 27500000 / 9600 = 2864.6, rounded up to 2865 ms. Speeds below 600 are
            // computed as 600.
            return (int)Math.Ceiling(27500000.0 / Math.Max(600, baudRate));
        }

        private static int QuietInterval(int baudRate)
        {
            // Speeds below 600 are computed as 600 here too; the result never drops below 50 ms.
            return Math.Max(50, (int)Math.Ceiling(110000.0 / Math.Max(600, baudRate)));
        }

        public static int GetDailyReportResponseTimeout(int configuredTimeoutMs)
        {
            // A configured timeout only wins when it is above 120 s.
            return Math.Max(120000, configuredTimeoutMs);
        }

        public static int GetProductDatabaseReadTimeout(int configuredTimeoutMs)
        {
            return Math.Max(15000, configuredTimeoutMs);
        }

        public static int GetProductProgrammingResponseTimeout(int configuredTimeoutMs)
        {
            return Math.Max(15000, configuredTimeoutMs);
        }

        /// <summary>
        /// Time left of a fiscal wait measured from its first deadline; a BUSY answer does not
        /// renew it. Throws once nothing is left.
        /// </summary>
        public static int RemainingFiscalResponseTime(int totalTimeoutMs, long elapsedMs)
        {
            // With 5000 ms total and 4200 elapsed, 800 ms remain; at 6000 elapsed it throws. A
            // negative elapsed time counts as 0.
            long left = totalTimeoutMs - Math.Max(0, elapsedMs);
            if (left <= 0)
                throw new TimeoutException("Час очікування відповіді MINI-T400ME вичерпано.");
            return (int)left;
        }

        public static int GetCompleteProductPayloadLength(int payloadLength)
        {
            // 215 gives 210 and 69 gives 0; zero or negative lengths give 0.
            return payloadLength <= 0 ? 0 : payloadLength / ProductRecordLength * ProductRecordLength;
        }

        /// <summary>O2 data: payment type and the amount in kopecks as a 5-byte little-endian number.</summary>
        public static byte[] BuildPaymentData(int paymentType, decimal amountUah)
        {
            // Payment types 0 to 7 only, and zero amounts are refused here, although BuildAmount
            // alone allows 0.
            if (paymentType < 0 || paymentType > 7) throw new ArgumentOutOfRangeException(nameof(paymentType));
            if (amountUah <= 0)
                throw new ArgumentOutOfRangeException(nameof(amountUah), "Сума оплати MINI-T400ME повинна бути більшою за нуль.");
            byte[] amount = BuildAmount(amountUah);
            var data = new byte[1 + amount.Length];
            data[0] = (byte)paymentType;
            Buffer.BlockCopy(amount, 0, data, 1, amount.Length);
            return data;
        }

        private static byte[] BuildAmount(decimal amountUah)
        {
            // 12.34 becomes 1234 kopecks; 12.345 becomes 1234.5 and is rejected instead of being
            // rounded.
            decimal kopecks = amountUah * 100m;
            if (amountUah < 0 || kopecks != decimal.Truncate(kopecks))
                throw new ArgumentException("Сума для MINI-T400ME має бути невід'ємною і цілою в копійках.", nameof(amountUah));
            // 0xFFFFFFFFFF is the largest value five bytes can hold.
            if (kopecks > 0xFFFFFFFFFFL)
                throw new ArgumentOutOfRangeException(nameof(amountUah));
            byte[] full = BitConverter.GetBytes((long)kopecks);
            // On a little-endian machine the first five bytes of the long are its low five bytes.
            return full.Take(5).ToArray();
        }

        /// <summary>O2 answer: signed balance in kopecks (negative = still owed, positive = change).</summary>
        public static decimal ParsePaymentBalance(byte[] data)
        {
            // The answer must be exactly 8 bytes, e.g. -5000 kopecks gives -50.00.
            if (data == null || data.Length != 8)
                throw new InvalidDataException("MINI-T400ME повернув неповний залишок оплати (O2).");
            return BitConverter.ToInt64(data, 0) / 100m;
        }

        /// <summary>O1 answer: status byte 1 and the signed line amount in kopecks.</summary>
        public static decimal ParseSaleItemAmount(byte[] data)
        {
            // At least 9 bytes are needed: the status byte, then an 8-byte amount at offset 1.
            if (data == null || data.Length < 9)
                throw new InvalidDataException("MINI-T400ME повернув неповну суму позиції (O1).");
            if (data[0] != 1)
                throw new InvalidDataException("MINI-T400ME не підтвердив позицію чека (O1, стан " + data[0] + ").");
            long kopecks = BitConverter.ToInt64(data, 1);
            if (kopecks < 0)
                throw new InvalidDataException("MINI-T400ME підтвердив від'ємну суму позиції (O1).");
            return kopecks / 100m;
        }

        /// <summary>
        /// O1 data for a registered card: TYPE (bit 0 weighted; bit 2 clear, so the card price is
        /// used), the quantity in thousandths (grams for weighted goods) and the card code.
        /// </summary>
        public static byte[] BuildSaleItemData(uint code, decimal quantity, bool weighted)
        {
            if (code < 1 || code > 999999) throw new ArgumentOutOfRangeException(nameof(code));
            if (quantity <= 0) throw new ArgumentOutOfRangeException(nameof(quantity));
            // Piece goods must have a whole quantity; weighted goods may have fractions down to
            // 0.001.
            if (!weighted && quantity != decimal.Truncate(quantity))
                throw new ArgumentException("Для штучного товару MINI-T400ME кількість має бути цілою.", nameof(quantity));
            // 0.25 kg becomes 250; 1.2345 becomes 1234.5 and is rejected, as is anything above
            // uint.MaxValue thousandths.
            decimal thousandths = quantity * 1000m;
            if (thousandths != decimal.Truncate(thousandths) || thousandths > uint.MaxValue)
                throw new ArgumentException("MINI-T400ME приймає кількість із точністю до 0,001.", nameof(quantity));
            var data = new byte[9];
            // Only bit 0 is ever set, so the register uses the price stored on the card.
            data[0] = weighted ? (byte)0x01 : (byte)0x00;
            // Layout: TYPE at 0, quantity ×1000 at 1–4, card code at 5–8.
            Buffer.BlockCopy(BitConverter.GetBytes((uint)thousandths), 0, data, 1, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(code), 0, data, 5, 4);
            return data;
        }

        public static uint ToKopecksForProductQueue(decimal priceUah)
        {
            // Unlike BuildAmount this rounds: 12.345 becomes 1235 kopecks. Negative results and
            // results above uint.MaxValue throw.
            decimal kopecks = decimal.Round(priceUah * 100m, 0, MidpointRounding.AwayFromZero);
            if (kopecks < 0 || kopecks > uint.MaxValue)
                throw new ArgumentOutOfRangeException(nameof(priceUah));
            return (uint)kopecks;
        }

        /// <summary>
        /// Command 30 record of a new card (70 bytes): code, ADD flags (bits 0–2 protocol tax
        /// group, bit 3 weighted, bit 5 no quantity accounting), department, price in kopecks,
        /// barcode, name and quantity ×1000.
        /// </summary>
        public static byte[] BuildNewProductWriteData(uint code, string name, decimal priceUah, ulong barcode, bool weighted, int taxNumber, int department, bool disableQuantityAccounting)
        {
            if (code < 1 || code > 999999) throw new ArgumentOutOfRangeException(nameof(code));
            // Department must be 0 to 63 to fit the byte.
            if (department < 0 || department > 63) throw new ArgumentOutOfRangeException(nameof(department));
            // The tax group comes from MiniT400TaxGroups.ToProtocolGroup and is combined with bit
            // 3 (weighted) and bit 5 (no quantity accounting).
            byte flags = (byte)(MiniT400TaxGroups.ToProtocolGroup(taxNumber)
                                | (weighted ? 0x08 : 0)
                                | (disableQuantityAccounting ? 0x20 : 0));
            return BuildRecord(code, flags, (byte)department, ToKopecksForProductQueue(priceUah), barcode, name, 1000u);
        }

        /// <summary>
        /// Command 30 record that keeps every field read from the card and changes only the price,
        /// the weight bit and, when given, the tax group bits.
        /// </summary>
        public static byte[] BuildExistingProductUpdateData(MiniT400Product existing, decimal priceUah, bool weighted, int? taxNumber)
        {
            if (existing == null) throw new ArgumentNullException(nameof(existing));
            int flags = existing.AdditionalFlags;
            // Bit 3 is set or cleared to match weighted, and every other flag bit is kept.
            flags = weighted ? flags | 0x08 : flags & ~0x08;
            // Bits 0–2 are replaced only when a tax number is given;
            // UpdateExistingProductForOutpost always passes one.
            if (taxNumber.HasValue)
                flags = (flags & ~0x07) | MiniT400TaxGroups.ToProtocolGroup(taxNumber.Value);
            // Department, barcode, name and stored quantity are written back exactly as read from
            // the card.
            return BuildRecord(existing.Code, (byte)flags, existing.Department, ToKopecksForProductQueue(priceUah),
                existing.Barcode, existing.Name, existing.Quantity1000);
        }

        public static bool ProductMatchesWriteData(MiniT400Product product, byte[] writeData)
        {
            if (product == null || writeData == null || writeData.Length != ProductRecordLength) return false;
            // Both sides are built by BuildRecord, so the name is compared as parsed: cut at its
            // first NUL, trimmed and re-encoded.
            byte[] actual = BuildRecord(product.Code, product.AdditionalFlags, product.Department, product.PriceKopecks,
                product.Barcode, product.Name, product.Quantity1000);
            // Any byte difference, including flags or stored quantity, counts as not written.
            return actual.SequenceEqual(writeData);
        }

        private static byte[] BuildRecord(uint code, byte flags, byte department, uint priceKopecks, ulong barcode, string name, uint quantity1000)
        {
            // The array starts zeroed, so a short name is NUL-padded up to byte 66.
            var record = new byte[ProductRecordLength];
            Buffer.BlockCopy(BitConverter.GetBytes(code), 0, record, 0, 4);
            record[4] = flags;
            record[5] = department;
            Buffer.BlockCopy(BitConverter.GetBytes(priceKopecks), 0, record, 6, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(barcode), 0, record, 10, 8);
            byte[] text = DeviceText.GetBytes((name ?? string.Empty).Trim());
            // Names longer than 48 encoded bytes are cut to 48.
            Buffer.BlockCopy(text, 0, record, 18, Math.Min(NameLength, text.Length));
            Buffer.BlockCopy(BitConverter.GetBytes(quantity1000), 0, record, 66, 4);
            return record;
        }

        private static MiniT400Product ParseProductRecord(byte[] data, int offset)
        {
            // The name ends at its first NUL or after 48 bytes, whichever comes first.
            int nameLength = 0;
            while (nameLength < NameLength && data[offset + 18 + nameLength] != 0) nameLength++;
            return new MiniT400Product
            {
                Code = BitConverter.ToUInt32(data, offset),
                AdditionalFlags = data[offset + 4],
                Department = data[offset + 5],
                PriceKopecks = BitConverter.ToUInt32(data, offset + 6),
                Barcode = BitConverter.ToUInt64(data, offset + 10),
                Name = DeviceText.GetString(data, offset + 18, nameLength).Trim(),
                Quantity1000 = BitConverter.ToUInt32(data, offset + 66)
            };
        }

        private static byte[] Ascii(string command)
        {
            return Encoding.ASCII.GetBytes(command);
        }

        private static byte[] Concat(byte[] a, byte[] b)
        {
            var result = new byte[a.Length + b.Length];
            Buffer.BlockCopy(a, 0, result, 0, a.Length);
            Buffer.BlockCopy(b, 0, result, a.Length, b.Length);
            return result;
        }

        private static Encoding CreateDeviceEncoding()
        {
            // Uses code page 1251 when the runtime provides it, and falls back to UTF-8 otherwise.
            try { return Encoding.GetEncoding(1251); }
            catch (Exception) { return Encoding.UTF8; }
        }

        private static void Log(string eventName, string message)
        {
            // Protocol events go to the payment diagnostics log, including from non-payment
            // commands.
            MiniT400PaymentDiagnostics.Write(eventName, message);
        }

        public void Dispose()
        {
            // A second Dispose does nothing. After the first, Open and Transact throw
            // ObjectDisposedException.
            if (_disposed) return;
            _disposed = true;
            // Errors while closing are ignored so that the transport is still disposed.
            try { if (_port.IsOpen) _port.Close(); }
            catch (Exception) { }
            _port.Dispose();
        }

        /// <summary>The COM port of the register (8 data bits, settings from MiniT400Settings).</summary>
        private sealed class SerialPortTransport : IMiniT400SerialTransport
        {
            private readonly SerialPort _port;

            internal SerialPortTransport(MiniT400Settings settings)
            {
                // The parity name is normalized by MiniT400SettingsService and then parsed as a
                // Parity member; a stop-bit setting of 2 gives two stop bits and anything else
                // gives one.
                _port = new SerialPort(settings.PortName.Trim(), settings.BaudRate,
                    (Parity)Enum.Parse(typeof(Parity), MiniT400SettingsService.NormalizeParity(settings.Parity)),
                    8,
                    settings.StopBits == 2 ? StopBits.Two : StopBits.One)
                {
                    // No flow control is used, and DTR and RTS are held asserted for the whole
                    // session.
                    Handshake = Handshake.None,
                    DtrEnable = true,
                    RtsEnable = true,
                    ReadTimeout = Math.Max(1, settings.ReadTimeoutMs),
                    WriteTimeout = Math.Max(1, settings.WriteTimeoutMs)
                };
            }

            public bool IsOpen => _port.IsOpen;
            public int ReadTimeout { get => _port.ReadTimeout; set => _port.ReadTimeout = value; }
            public void Open() { _port.Open(); }
            public void Close() { _port.Close(); }
            public void DiscardInBuffer() { _port.DiscardInBuffer(); }
            public void DiscardOutBuffer() { _port.DiscardOutBuffer(); }
            public void Write(byte[] buffer, int offset, int count) { _port.Write(buffer, offset, count); }
            public int ReadByte() { return _port.ReadByte(); }
            public int Read(byte[] buffer, int offset, int count) { return _port.Read(buffer, offset, count); }
            public void Dispose() { _port.Dispose(); }
        }
    }
}
