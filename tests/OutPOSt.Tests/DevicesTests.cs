/*
 * Drives the register and excise code through fakes. A scripted serial line checks the protocol
 * client's packet building, its refusal of bad checksums and its repeat-based recovery of lost
 * replies. An in-memory card store stands behind MiniT400Service while it works the product queue
 * that posted purchases fill, and a stub HTTP handler feeds document details and validation
 * reports to EExciseService. Tests needing a database use TempData, which makes a folder, binds a
 * test database to the current context, enables a QA licence and initializes the schema, then
 * undoes these in reverse. The debt tests post real sales with a debt payment, defer them, and
 * repay through CustomerRepository to see when a receipt is queued.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using Xunit;

namespace OutPOSt.Tests;

/// <summary>
/// MINI-T400ME wire framing, the durable product queue, the debt rules of deferred MINI
/// receipts and the e-Excise document validation read, through the program's own classes.
/// </summary>
[Collection("DataFolder")]
public class DevicesTests
{
    /// <summary>
    /// Ids placed in the stubbed JSON. Doc is the requested document id and is echoed as the
    /// document's id; Eo is echoed as senderEoId.
    /// </summary>
    private const string Eo = "11111111-1111-1111-1111-111111111111";
    private const string Doc = "88888888-8888-8888-8888-888888888888";

    // ---- MINI-T400ME wire framing ------------------------------------------------------

    [Fact]
    public void FrameWrittenByTheClientIsParsedBackFromTheLine()
    {
        // The CRC is the vendor's reference routine and travels low byte first.
        Assert.Equal(54994, MiniT400ProtocolClient.ComputeCrc16(Encoding.ASCII.GetBytes("abcde"), 0, 5));
        // BuildPacket lays out the id 27, the payload length 2 as two bytes low first, the two
        // payload bytes of "V0" and two checksum bytes.
        Assert.Equal(new byte[] { 27, 2, 0, 86, 48, 126, 124 }, MiniT400ProtocolClient.BuildPacket(27, Encoding.ASCII.GetBytes("V0")));

        // The line answers only frames starting with 0x1B, the request id 27, with a reply of id
        // 0x06 that carries the signature text. Any other frame gets silence.
        var line = new FakeLine(frame => frame[0] == 0x1B ? Reply(0x06, "V0", Encoding.ASCII.GetBytes("MINI-T400ME 4101-9")) : null);
        // The temporary folder stays in place for the client's whole lifetime. The factory lambda
        // hands the client this fake line in place of a serial port.
        using (new TempDataFolder("OutPOSt-Devices-"))
        using (var client = new MiniT400ProtocolClient(new MiniT400Settings { PortName = "COM9", ReadTimeoutMs = 3000 }, () => line))
            Assert.Equal("MINI-T400ME 4101-9", client.GetSignature());
        // The single written frame carries "V0" right after the three-byte header of id and
        // length.
        Assert.Equal(Encoding.ASCII.GetBytes("V0"), line.Frames.Single().Skip(3).Take(2).ToArray());
    }

    [Fact]
    public void ReplyWithBadChecksumIsRefusedAndThePaymentIsNeverSentTwice()
    {
        // Flipping the lowest bit of the last byte breaks the checksum, so the frame fails the CRC
        // check.
        byte[] reply = Reply(0x06, "O2", BitConverter.GetBytes(0L));
        reply[reply.Length - 1] ^= 0x01;
        // Every frame, repeats included, gets the same corrupt reply, so recovery can never
        // succeed.
        var line = new FakeLine(frame => reply);
        using (new TempDataFolder("OutPOSt-Devices-"))
        using (var client = new MiniT400ProtocolClient(new MiniT400Settings { PortName = "COM9", ReadTimeoutMs = 3000 }, () => line))
            Assert.Throws<InvalidDataException>(() => client.Pay(2, 200m));
        // One payment request, then only REP frames asking for the same answer again.
        Assert.Equal(1, line.Frames.Count(f => f[0] == 0x1B));
        // The client sends two repeat frames, id 0x05, after the payment frame, and then Pay
        // throws InvalidDataException.
        Assert.Equal(2, line.Frames.Count(f => f[0] == 0x05));
    }

    [Fact]
    public void LostPaymentReplyIsRecoveredWithRepeatNotWithASecondPayment()
    {
        // Counts payment frames. The first one is left unanswered, so the client's read meets the
        // empty queue and times out.
        int requests = 0;
        var line = new FakeLine(frame =>
        {
            if (frame[0] == 0x1B) { requests++; return null; }
            // Any other frame is a repeat and is answered with the payment reply. Its 8-byte value
            // is −16000, which Pay returns as −16000 / 100 = −160.
            return Reply(0x06, "O2", BitConverter.GetBytes(-16000L));
        });
        using (new TempDataFolder("OutPOSt-Devices-"))
        using (var client = new MiniT400ProtocolClient(new MiniT400Settings { PortName = "COM9", ReadTimeoutMs = 3000 }, () => line))
            Assert.Equal(-160m, client.Pay(0, 40m));
        // Exactly one payment frame went out; the lost reply was recovered through repeats alone.
        Assert.Equal(1, requests);
        // Cash type 0 and 40.00 as 4000 kopecks in the request frame.
        Assert.Equal(new byte[] { 0x4F, 0x32, 0, 0xA0, 0x0F, 0, 0, 0 }, line.Frames.First().Skip(3).Take(8).ToArray());
    }

    // ---- durable product queue ---------------------------------------------------------

    [Fact]
    public void PostedPurchaseQueuesItsProductsAndTheLatestPriceIsConfirmedOnce()
    {
        using (var data = new TempData())
        {
            // The settings are saved before posting, with auto-sync on and write verification off.
            // The posted purchase then puts its products in the queue.
            var settings = new MiniT400Settings { Enabled = true, PortName = "COM_TEST", AutoSyncPurchaseProducts = true, VerifyProductWrites = false };
            new MiniT400SettingsService().Save(settings);
            // The internal codes 98971 and 98972 also serve as card codes on the register, as
            // device.Cards[98971] shows below.
            long water = data.Product("98971", "Вода тестова", 20m);
            long sugar = data.Product("98972", "Цукор тестовий", 35m);
            data.PostPurchase(water, sugar);

            var queue = new MiniT400ProductQueueRepository();
            // Due takes local time, UTC time and a limit of 20 jobs. It must return one job per
            // product of the purchase.
            List<MiniT400ProductJob> due = queue.Due(DateTime.Now, DateTime.UtcNow, 20);
            Assert.Equal(new[] { water, sugar }, due.Select(x => x.ProductId).OrderBy(x => x).ToArray());

            // The catalog price changes after posting: the card gets the current price.
            var products = new ProductRepository();
            Product changed = products.GetById(water);
            changed.RetailPrice = 27m;
            // The price changes after the job was queued. The card written below still shows
            // 27.00, that is 2700 kopecks, not the 20 in effect at posting.
            products.Save(changed, 1, "Test");

            var device = new FakeCards();
            // The factory returns the in-memory cards in place of a connection to a real register.
            var service = new MiniT400Service(settings, s => device);
            MiniT400ProductJob job = due.Single(x => x.ProductId == water);
            Assert.True(service.ProcessProductJob(job, DateTime.Now, DateTime.UtcNow));
            Assert.Equal(2700u, device.Cards[98971].PriceKopecks);

            // A confirmed job is finished: it is no longer due and touches the device no more.
            int reads = device.Reads;
            // A second run of the same job returns false and makes no further device read.
            Assert.False(service.ProcessProductJob(job, DateTime.Now, DateTime.UtcNow));
            Assert.Equal(reads, device.Reads);
            Assert.DoesNotContain(queue.Due(DateTime.Now, DateTime.UtcNow.AddHours(1), 20), x => x.Id == job.Id);
            // The sugar job is still waiting, so one job is pending.
            Assert.Equal(1, queue.Summary(DateTime.Now).Pending);
        }
    }

    [Fact]
    public void FailedTransferRetriesAfterFiveMinutesAndAnotherRegisterNeedsReview()
    {
        using (var data = new TempData())
        {
            var settings = new MiniT400Settings { Enabled = true, PortName = "COM_TEST", AutoSyncPurchaseProducts = true, VerifyProductWrites = false };
            new MiniT400SettingsService().Save(settings);
            long water = data.Product("98971", "Вода тестова", 20m);
            data.PostPurchase(water);
            var queue = new MiniT400ProductQueueRepository();
            DateTime utc = DateTime.UtcNow;
            MiniT400ProductJob job = queue.Due(DateTime.Now, utc, 20).Single();

            // FailRead makes every ReadProducts call throw IOException, as a disconnected register
            // would.
            var device = new FakeCards { FailRead = true };
            Assert.False(new MiniT400Service(settings, s => device).ProcessProductJob(job, DateTime.Now, utc));
            // A failed job is held back for five minutes: it is not due 299 seconds later, but it
            // is due at 300 seconds.
            Assert.Empty(queue.Due(DateTime.Now, utc.AddSeconds(299), 20));
            Assert.Single(queue.Due(DateTime.Now, utc.AddMinutes(5), 20));

            // The settings name another port, and the service refuses the job. The job then moves
            // to Attention and is no longer due, even an hour later.
            var other = new MiniT400Settings { Enabled = true, PortName = "COM_OTHER", AutoSyncPurchaseProducts = true };
            Assert.False(new MiniT400Service(other, s => device).ProcessProductJob(job, DateTime.Now, utc.AddMinutes(5)));
            Assert.Equal(1, queue.Summary(DateTime.Now).Attention);
            Assert.Empty(queue.Due(DateTime.Now, utc.AddHours(1), 20));
        }
    }

    // ---- debt rules of deferred MINI receipts ------------------------------------------

    [Fact]
    public void DeferredDebtSaleIsQueuedOnlyWhenCashAndCardRepayTheWholeDebt()
    {
        using (var data = new TempData())
        {
            long product = data.Product("98910", "MINI debt fixture", 100m);
            long customer = data.Customer();
            // A sale of 500 with 100 in cash leaves a debt of 400, deferred for the register.
            long sale = data.DebtSale(product, customer, total: 500m, cash: 100m);

            // While debt remains, the sale cannot be made pending.
            Assert.Throws<InvalidOperationException>(() => new MiniT400Repository().EnsureSalePending(sale));
            // Repaying 150 by card leaves 400 − 150 = 250 owed and queues no receipt.
            Assert.Empty(data.Repay(customer, 150m, "Card"));
            Assert.Null(new MiniT400Repository().GetForSale(sale));
            Assert.Equal(250m, new MiniT400DebtRepository().GetOutstanding(customer).Single().Remaining);

            // Repaying the remaining 250 clears the debt. The repayment then queues this sale, and
            // its receipt status is Pending.
            Assert.Equal(new[] { sale }, data.Repay(customer, 250m, "Card"));
            Assert.Equal("Pending", new MiniT400Repository().GetForSale(sale).Status);
            List<Payment> tenders = new MiniT400DebtRepository().GetResolvedPayments(sale);
            // The resolved tenders replace the debt with the card money: cash 100 and card 150 +
            // 250 = 400.
            Assert.Equal(new[] { "Cash:100", "Card:400" }, tenders.Select(p => p.PaymentType + ":" + p.Amount.ToString("0.##", CultureInfo.InvariantCulture)).ToArray());
        }
    }

    [Fact]
    public void DebtClosedByAnotherTenderGoesToManualFiscalizationAndASplitMustMatch()
    {
        using (var data = new TempData())
        {
            long product = data.Product("98910", "MINI debt fixture", 100m);
            long customer = data.Customer();
            // Two debt sales for the same customer: the older one owes 100 and the younger one
            // owes 200.
            long older = data.DebtSale(product, customer, total: 100m, cash: 0m);
            long younger = data.DebtSale(product, customer, total: 200m, cash: 0m);

            List<DebtPaymentAllocation> lots = new MiniT400DebtRepository().GetOutstanding(customer);
            // The split totals 1 + 200 = 201, which does not match the 200 paid, so the repayment
            // is refused.
            lots.Single(x => x.SourceSaleId == older).Amount = 1m;
            lots.Single(x => x.SourceSaleId == younger).Amount = 200m;
            Assert.Throws<InvalidOperationException>(() => data.Repay(customer, 200m, "Cash", lots));

            // Paying 100 with the "Other" tender queues no receipt. The older sale is marked for
            // manual fiscalization, while the younger one stays deferred.
            Assert.Empty(data.Repay(customer, 100m, "Other"));
            Assert.Null(new MiniT400Repository().GetForSale(older));
            Assert.Equal("NeedsManualFiscalization", data.Text("SELECT status FROM mini_t400_deferred_debt_sales WHERE sale_id=" + older));
            Assert.Equal("Deferred", data.Text("SELECT status FROM mini_t400_deferred_debt_sales WHERE sale_id=" + younger));
        }
    }

    // ---- e-Excise document validation ---------------------------------------------------

    [Fact]
    public async Task SavedXTraceValidationIsBoundToTheDocumentNumber()
    {
        // The details name the document AED-1 with two stamps. The validation report has one error
        // group with a single item, UID-1.
        string details = "{\"id\":\"" + Doc + "\",\"number\":\"AED-1\",\"documentTypeId\":6,\"documentStatusId\":1,\"createdAt\":\"2026-10-07T11:12:13+03:00\",\"senderEoId\":\"" + Eo + "\",\"exciseStampsCount\":2}";
        string validation = "{\"aedNumber\":\"AED-1\",\"createdAt\":\"2026-10-08T11:09:30Z\",\"totalErrors\":1,"
            + "\"validationErrors\":[{\"errorCode\":7,\"errorTypeId\":2,\"errorType\":\"Марка не знайдена\",\"totalCount\":1,\"items\":[{\"value\":\"UID-1\",\"amount\":1}]}],"
            + "\"barcodeValidationErrors\":[],\"uktzedValidationErrors\":[],\"objectValidationErrors\":[]}";
        // Paths ending in /validate receive the validation report; every other path receives the
        // document details.
        EExciseService service = Service(path => path.EndsWith("/validate") ? validation : details);

        EExciseValidationInspection inspection = await service.ReadDocumentValidationAsync(Eo, Doc, CancellationToken.None);

        Assert.Equal("AED-1", inspection.Document.Number);
        // NumberMatched holds because the report's aedNumber equals the document number.
        Assert.True(inspection.Result.NumberMatched);
        Assert.True(inspection.Result.HasCompleteDetails);
        Assert.True(inspection.Result.HasReportedProblems);
        Assert.Equal("UID-1", inspection.Result.Families[0].Groups.Single().Items.Single().Value);
    }

    [Fact]
    public async Task MissingValidationIsNotZeroErrorsAndAMalformedReportIsRefused()
    {
        string details = "{\"id\":\"" + Doc + "\",\"number\":\"AED-1\",\"documentTypeId\":6,\"documentStatusId\":1,\"createdAt\":\"2026-10-07T11:12:13\",\"senderEoId\":\"" + Eo + "\",\"exciseStampsCount\":0}";
        // The validation path answers 404. The inspection still returns, but its Result is null
        // rather than a result with zero errors.
        EExciseService missing = Service(path => path.EndsWith("/validate") ? null : details);
        Assert.Null((await missing.ReadDocumentValidationAsync(Eo, Doc, CancellationToken.None)).Result);

        // The report gives totalErrors as a string rather than a number. The read refuses it and
        // throws with a fixed error code as the message.
        EExciseService malformed = Service(path => path.EndsWith("/validate") ? "{\"aedNumber\":\"AED-1\",\"totalErrors\":\"0\"}" : details);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => malformed.ReadDocumentValidationAsync(Eo, Doc, CancellationToken.None));
        Assert.Equal("XTRACE_AED_RESPONSE_INVALID", error.Message);
    }

    // ---- helpers -----------------------------------------------------------------------

    private static byte[] Reply(byte id, string command, byte[] data)
    {
        // Builds a frame the way the register answers: the given id, then the command text
        // followed by its data as the payload.
        return MiniT400ProtocolClient.BuildPacket(id, Encoding.ASCII.GetBytes(command).Concat(data).ToArray());
    }

    /// <summary>
    /// The sandbox client sends its HTTP through FakeHttp, and the fingerprint provider always
    /// returns the same text.
    /// </summary>
    private static EExciseService Service(Func<string, string> reply)
    {
        return new EExciseService(new EExciseRepository(),
            () => new EExciseSandboxClient("test-token-long-enough-for-xtrace", new FakeHttp(reply), 30),
            () => "fingerprint");
    }

    /// <summary>Serial line that answers each written frame with the bytes the script returns.</summary>
    private sealed class FakeLine : IMiniT400SerialTransport
    {
        /// <summary>
        /// _answer scripts the reply to each frame. _input holds reply bytes waiting to be read,
        /// and Frames records every frame written, in order.
        /// </summary>
        private readonly Func<byte[], byte[]> _answer;
        private readonly Queue<byte> _input = new Queue<byte>();
        internal readonly List<byte[]> Frames = new List<byte[]>();
        internal FakeLine(Func<byte[], byte[]> answer) { _answer = answer; }
        public bool IsOpen { get; private set; }
        public int ReadTimeout { get; set; } = 3000;
        public void Open() { IsOpen = true; }
        public void Close() { IsOpen = false; }
        public void Dispose() { IsOpen = false; }
        public void DiscardInBuffer() { _input.Clear(); }
        public void DiscardOutBuffer() { }
        public void Write(byte[] buffer, int offset, int count)
        {
            byte[] frame = buffer.Skip(offset).Take(count).ToArray();
            Frames.Add(frame);
            // The answer is queued at write time, so a read right after the write finds it. A null
            // answer leaves the line silent.
            foreach (byte b in _answer(frame) ?? new byte[0]) _input.Enqueue(b);
        }
        public int ReadByte()
        {
            // An empty queue throws TimeoutException, as a serial read that times out would. This
            // is how the client meets a lost reply.
            if (_input.Count == 0) throw new TimeoutException("idle line");
            return _input.Dequeue();
        }
        public int Read(byte[] buffer, int offset, int count)
        {
            if (_input.Count == 0) throw new TimeoutException("idle line");
            // Returns at most what is queued, so one call may deliver fewer bytes than requested.
            int n = Math.Min(count, _input.Count);
            for (int i = 0; i < n; i++) buffer[offset + i] = _input.Dequeue();
            return n;
        }
    }

    /// <summary>Product cards of a register held in memory.</summary>
    private sealed class FakeCards : IMiniT400ProductClient
    {
        /// <summary>
        /// Cards are keyed by product code. Reads counts ReadProducts calls so tests can prove the
        /// device was not touched. FailRead makes every read throw.
        /// </summary>
        internal readonly Dictionary<uint, MiniT400Product> Cards = new Dictionary<uint, MiniT400Product>();
        internal int Reads;
        internal bool FailRead;
        public MiniT400Status GetStatus() { return new MiniT400Status { Connected = true }; }
        public uint GetMonitorErrorMask() { return 0; }
        public List<MiniT400Product> ReadProducts(uint from, uint to)
        {
            Reads++;
            if (FailRead) throw new IOException("register disconnected");
            // Returns only the card at the from code, as a copy, so editing what was read never
            // changes the stored card.
            return Cards.TryGetValue(from, out MiniT400Product card) ? new List<MiniT400Product> { Copy(card) } : new List<MiniT400Product>();
        }
        public void UpsertProduct(uint code, string name, decimal price, ulong barcode, bool weighted, int tax, int department, bool noQuantity)
        {
            Cards[code] = new MiniT400Product
            {
                Code = code, Name = name, Barcode = barcode, PriceKopecks = MiniT400ProtocolClient.ToKopecksForProductQueue(price),
                Department = (byte)department, Quantity1000 = 1000,
                AdditionalFlags = (byte)(MiniT400TaxGroups.ToProtocolGroup(tax) | (weighted ? 0x08 : 0) | (noQuantity ? 0x20 : 0))
            };
        }
        public void UpdateExistingProductForOutpost(MiniT400Product existing, decimal price, bool weighted, int tax)
        {
            MiniT400Product card = Copy(existing);
            card.PriceKopecks = MiniT400ProtocolClient.ToKopecksForProductQueue(price);
            // The low four bits, tax group and weighted flag, are cleared and set again. Higher
            // bits such as 0x20 keep the existing card's value.
            card.AdditionalFlags = (byte)((existing.AdditionalFlags & ~0x0F) | MiniT400TaxGroups.ToProtocolGroup(tax) | (weighted ? 0x08 : 0));
            Cards[card.Code] = card;
        }
        private static MiniT400Product Copy(MiniT400Product p)
        {
            return new MiniT400Product { Code = p.Code, Name = p.Name, Barcode = p.Barcode, PriceKopecks = p.PriceKopecks, Department = p.Department, Quantity1000 = p.Quantity1000, AdditionalFlags = p.AdditionalFlags };
        }
        public void Dispose() { }
    }

    /// <summary>Sandbox transport: answers GETs by path; a null answer is a 404.</summary>
    private sealed class FakeHttp : HttpMessageHandler
    {
        private readonly Func<string, string> _reply;
        internal FakeHttp(Func<string, string> reply) { _reply = reply; }
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Every request the service makes must be a GET.
            Assert.Equal(HttpMethod.Get, request.Method);
            string body = _reply(request.RequestUri.AbsolutePath);
            // A null reply becomes a 404 with a plain body; any other reply becomes a 200 with a
            // JSON body.
            return Task.FromResult(body == null
                ? new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent("not found") }
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
        }
    }

    /// <summary>A temporary data folder and database, removed afterwards.</summary>
    private sealed class TempData : IDisposable
    {
        private readonly TempDataFolder _data = new TempDataFolder("OutPOSt-Devices-");
        private readonly IDisposable _database;
        private readonly IDisposable _licence;
        private bool _salesReady;

        internal TempData()
        {
            // The database file lives in the temporary folder and is bound to the current context,
            // so Database calls in this test use it.
            _database = Database.UseAutomatedTestDatabaseForCurrentContext(Path.Combine(_data.Folder, "test.db"));
            _licence = DesktopEntitlement.UseQaLicensed();
            // Initialization comes after the binding and the licence, so the schema is created in
            // the test database.
            Database.Initialize();
        }

        internal long Product(string code, string name, decimal price)
        {
            return new ProductRepository().Save(new Product { InternalCode = code, Name = name, UnitName = "шт", RetailPrice = price, PurchasePrice = 10m, IsActive = true }, 1, "Test");
        }

        internal void PostPurchase(params long[] productIds)
        {
            var purchases = new PurchaseRepository();
            // Posting follows the repository's order: create the purchase, create a draft session,
            // add one item per product at quantity 1 and cost 5, save the draft, then post it.
            long purchase = purchases.CreatePurchase(new Purchase { WarehouseId = 1, DocumentDate = DateTime.Today }, 1);
            long sessionId = purchases.CreateDraftSession(purchase, 1);
            PurchaseSession session = purchases.GetSessionById(sessionId);
            foreach (long id in productIds)
            {
                Product product = new ProductRepository().GetById(id);
                session.Items.Add(new PurchaseItem
                {
                    ProductId = product.Id, InternalCode = product.InternalCode, ProductName = product.Name, UnitName = product.UnitName,
                    Quantity = 1, UnitCost = 5, RetailPrice = product.RetailPrice, CurrentRetailPrice = product.RetailPrice,
                    MiniT400TaxNumber = product.MiniT400TaxNumber
                });
            }
            purchases.SaveDraftSession(session, 1);
            purchases.PostSession(sessionId, 1, null, null);
        }

        internal long Customer()
        {
            return new CustomerRepository().Save(new Customer { Name = "Debt customer " + Guid.NewGuid().ToString("N"), CreditAllowed = true, CreditLimit = 10000m, IsActive = true }, 1);
        }

        /// <summary>A posted sale whose part after cash is a debt, deferred for the MINI as a MINI-fiscal sale would be.</summary>
        internal long DebtSale(long product, long customer, decimal total, decimal cash)
        {
            // The first debt sale of a TempData adds 100 units of opening stock for its product
            // and opens a cash shift. Later calls reuse both and add no stock for other products.
            if (!_salesReady)
            {
                Execute("INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,user_id,created_at) VALUES(" + product + ",1,'Opening',100,10,1,'2026-01-01T00:00:00Z')");
                new CashRepository().OpenShift(1, 10000m, 1);
                _salesReady = true;
            }
            var sale = new Sale
            {
                WarehouseId = 1, CashRegisterId = 1, CustomerId = customer,
                Items = new List<SaleItem> { new SaleItem { ProductId = product, InternalCode = "98910", ProductName = "MINI debt fixture", UnitName = "шт", Quantity = total / 100m, UnitPrice = 100m } },
                Payments = new List<Payment>()
            };
            if (cash > 0) sale.Payments.Add(new Payment { PaymentType = "Cash", Amount = cash });
            // The debt payment is whatever cash leaves, so cash and debt always add up to the
            // total.
            sale.Payments.Add(new Payment { PaymentType = "Debt", Amount = total - cash });
            long saleId = new SaleRepository().PostSale(sale, 1);
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(connection))
            {
                MiniT400DebtRepository.Defer(connection, tx, saleId, total - cash, total, 1, DateTime.UtcNow.ToString("o"));
                tx.Commit();
            }
            return saleId;
        }

        /// <summary>A debt repayment through the customer's debt payment; returns the sales whose MINI receipts were queued.</summary>
        internal List<long> Repay(long customer, decimal amount, string type, List<DebtPaymentAllocation> split = null)
        {
            // With split left null, the repository allocates the amount itself. A split that is
            // given must match the amount, as the second debt test shows.
            return new CustomerRepository().RecordDebtPaymentAllocated(customer, amount, type, "test repayment", 1, split);
        }

        internal string Text(string sql)
        {
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                // Returns the first column of the first row as invariant-culture text.
                return Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }

        private long Scalar(string sql)
        {
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                return Convert.ToInt64(command.ExecuteScalar());
            }
        }

        private void Execute(string sql)
        {
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            // Releases in reverse order of construction: the licence, then the database binding,
            // then the folder.
            _licence.Dispose();
            _database.Dispose();
            _data.Dispose();
        }
    }
}
