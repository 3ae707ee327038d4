/*
 * Exercises MINI T400 payment recovery end to end against a throwaway SQLite database and a
 * scripted fake device, throwing on the first failed expectation. Sales, returns and mixed tenders
 * are fiscalized while the fake loses, truncates or alters the payment reply in a different way
 * per mode. The test then asserts that uncertain payments land in NeedsReview without replay or
 * cancellation. Manual confirmation must pass MiniT400PaymentReview's receipt, tender and
 * fingerprint checks. It also checks the payment wire bytes, the payment log stages and the shared
 * fiscal progress state, then runs the wire self-test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using OutPOSt.Data;
using OutPOSt.Models;
namespace OutPOSt.Infrastructure
{
    internal static class MiniT400PaymentRecoverySelfTest
    {
        /// <summary>
        /// Counts every Check call, including those made through Reject, so a caller can report how
        /// many assertions ran.
        /// </summary>
        internal static int Checks { get; private set; }
        internal static void Run()
        {
            Checks = 0;
            // A fresh GUID-named temp folder keeps each run's database apart from earlier runs.
            string db = Path.Combine(Path.GetTempPath(), "OutPOSt-PaymentRecovery-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(db);
            // Everything below runs inside this disposable test database context, so the
            // repositories used here all hit test.db.
            using (Database.InitializeAutomatedTestDatabaseForCurrentContext(Path.Combine(db, "test.db")))
            {
                // Retail price 200 matches the fake device's fixed 200 per unit in AddSaleItem, so
                // device and document totals agree.
                long product = new ProductRepository().Save(new Product { InternalCode="98197", Name="Payment recovery fixture", UnitName="шт", RetailPrice=200, IsActive=true }, 1, "SelfTest");
                // Opening stock of 100 lets each fixture sale post and reduce stock by one.
                Exec("INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,user_id,created_at) VALUES(" + product + ",1,'Opening',100,1,'2026-10-16')");
                new CashRepository().OpenShift(1, 10000, 1);
                Sale sale = Sale(product, 0, 200);
                var dev = new Device { Mode="ManualCash" };
                MiniT400Service service = Service(dev);
                var result = service.FiscalizeSale(sale.Id, true);
                // In ManualCash mode the fake closes the receipt and advances its counter as if
                // paid in cash, then drops the O2 reply. A card request with an unknown outcome
                // must stay NeedsReview.
                Check(result.NeedsReview && !result.Success && new MiniT400Repository().GetForSale(sale.Id).Status=="NeedsReview", "Card request + lost O2 + manual cash closure was incorrectly marked Done");
                // Types records each Pay call's tender type, so [2] proves the card request was
                // sent once and never re-sent as another type. ActualCash 200 shows the
                // device-side cash closure happened.
                Check(dev.Types.SequenceEqual(new[]{2}) && dev.ActualCash==200 && dev.Cancels==0 && dev.Opens==1, "Ambiguous payment was replayed, cancelled, or changed its requested tender");
                // A second fiscalization attempt must report NeedsReview again without opening
                // another receipt.
                Check(service.FiscalizeSale(sale.Id,true).NeedsReview && dev.Opens==1,"NeedsReview was replayed");
                decimal cashBefore=new CashRepository().GetExpectedBalance(1); decimal stockBefore=new ProductRepository().GetById(product).StockQuantity;
                var reconciliation = service.InspectNeedsReview("SALE", sale.Id);
                // The device counter moved from 0 to 1, which makes receipt 1 a candidate but not
                // proof of the tender.
                Check(!reconciliation.ConfirmedDone && reconciliation.RequiresPaymentVerification && reconciliation.CandidateReceiptNumber==1, "Counter alone claimed verified tender");
                Check(reconciliation.ExpectedCash==0 && reconciliation.ExpectedCard==200, "Review changed requested tenders");
                Reject(()=>service.ConfirmNeedsReviewAsDone("SALE", sale.Id, 1, null),"Legacy service confirmation accepted counter only");
                Reject(()=>new MiniT400Repository().ConfirmNeedsReviewDone("SALE", sale.Id, 1, 1, "counter only", null),"Legacy repository confirmation bypassed payment review");
                // Each Reject below breaks one rule in Validate: wrong tender split, uninspected
                // receipt, wrong receipt number, and a one-kopeck shortfall.
                Reject(()=>MiniT400PaymentReview.Verification(reconciliation,1,200,0,true),"Manual cash accepted as card");
                Reject(()=>MiniT400PaymentReview.Verification(reconciliation,1,0,200,false),"Uninspected receipt accepted");
                Reject(()=>MiniT400PaymentReview.Verification(reconciliation,2,0,200,true),"Another receipt accepted");
                Reject(()=>MiniT400PaymentReview.Verification(reconciliation,1,0,199.99m,true),"Underpayment accepted");
                var proof = MiniT400PaymentReview.Verification(reconciliation,1,0,200,true);
                // Renaming an item changes the item rows hashed into the fingerprint, so the proof
                // built before this update no longer matches.
                Exec("UPDATE sale_items SET product_name='Changed after inspection' WHERE sale_id="+sale.Id);
                Reject(()=>service.ConfirmNeedsReviewAsDone("SALE", sale.Id, 1, proof),"Stale business snapshot accepted");
                // Re-inspecting recomputes the fingerprint from the current rows, giving a fresh
                // proof for the permission check below.
                reconciliation=service.InspectNeedsReview("SALE", sale.Id); proof=MiniT400PaymentReview.Verification(reconciliation,1,0,200,true);
                // The reviewer starts with the manage permission and then has it revoked, so only
                // the permission check can cause the rejection.
                long reviewer=CreateReviewer(); Exec("UPDATE user_permissions SET is_allowed=0 WHERE user_id="+reviewer);
                Reject(()=>new MiniT400Repository().ConfirmNeedsReviewDone("SALE", sale.Id, 1, reviewer, "revoked", proof),"Revoked reviewer permission accepted");
                Check(new MiniT400Repository().GetForSale(sale.Id).Status=="NeedsReview","Rejected manual review changed fiscal status");
                // LostAck closes the receipt with the correct tender and advances the counter,
                // then loses only the final reply.
                Sale paperSale=Sale(product,0,200); var paperDevice=new Device{Mode="LostAck"}; MiniT400Service paperService=Service(paperDevice);
                Check(paperService.FiscalizeSale(paperSale.Id,true).NeedsReview, "Correct but unacknowledged tender silently completed");
                var paperProof=MiniT400PaymentReview.Verification(paperService.InspectNeedsReview("SALE",paperSale.Id),1,0,200,true);
                paperService.ConfirmNeedsReviewAsDone("SALE", paperSale.Id, 1, paperProof);
                // Opens still 1 means confirmation completed the record without sending the
                // receipt to the device again.
                Check(new MiniT400Repository().GetForSale(paperSale.Id).Status=="Done"&&paperDevice.Opens==1,"Explicit matching paper review did not complete without replay");
                // cashBefore was read before paperSale was posted. A card-only sale leaves
                // expected cash unchanged, and its one item lowers stock by exactly one.
                Check(new CashRepository().GetExpectedBalance(1)==cashBefore && new ProductRepository().GetById(product).StockQuantity==stockBefore-1, "Review changed cash or stock beyond the one new local sale");
                Check(Scalar("SELECT COUNT(*) FROM audit_log WHERE action='MINI_T400_SALE_RECONCILED_DONE' AND entity_id="+paperSale.Id)==1,"Manual tender proof not audited exactly once");

                // Each mode gets a fresh 40 cash + 160 card sale and device. In LostCashPartial
                // the first Pay(0,40) throws before the card step. NoExecution closes the receipt
                // without advancing the counter. PartialResponse throws with a value of 1 where
                // the other modes pass 0.
                foreach(string unknownMode in new[]{"ManualCash","LostAck","NoExecution","PartialResponse","LostPartial","LostCashPartial"})
                {
                    Sale mixed=Sale(product,40,160); var mixedDev=new Device{Mode=unknownMode}; MiniT400Service mixedService=Service(mixedDev);
                    var mixedResult=mixedService.FiscalizeSale(mixed.Id,true);
                    Check(mixedResult.NeedsReview && !mixedResult.Success && mixedDev.Opens==1 && mixedDev.Cancels==0,"Unsafe mixed recovery: "+unknownMode);
                    // Only LostCashPartial stops after the cash tender, hence [0]. The others
                    // reach the card tender once, hence [0,2].
                    Check(mixedDev.Types.SequenceEqual(unknownMode=="LostCashPartial" ? new[]{0} : new[]{0,2}),"Mixed tender changed/replayed: "+unknownMode);
                    if(unknownMode=="NoExecution")
                    {
                        // In NoExecution the counter stays unchanged, yet the receipt still must
                        // not be offered for retry.
                        Check(!mixedService.InspectNeedsReview("SALE",mixed.Id).SafeToRetry,"Unchanged counter was treated as absence of payment");
                        Reject(()=>mixedService.ResetNeedsReviewToPending("SALE",mixed.Id),"Service replayed unacknowledged payment");
                        Reject(()=>new MiniT400Repository().ResetSaleToPending(mixed.Id,"counter unchanged"),"Repository bypassed unacknowledged-payment guard");
                    }
                }
                // The default device mode (null) pays and closes normally, giving a fiscalized
                // sale to return against.
                Sale returnSale=Sale(product,0,200); Check(Service(new Device()).FiscalizeSale(returnSale.Id,true).Success,"Normal card receipt failed");
                // The single returnable line is cut to quantity 1 before the 200 card refund is
                // posted.
                var item=new ReturnRepository().GetReturnableItems(returnSale.Id).Single(); item.Quantity=1;
                long returnId=new ReturnRepository().PostReturn(new SaleReturn{SaleId=returnSale.Id,Items=new List<SaleReturnItem>{item},Payments=new List<ReturnPayment>{new ReturnPayment{PaymentType="Card",Amount=200}}},1,false,true);
                var returnDev=new Device{Mode="ManualCash"}; MiniT400Service returnService=Service(returnDev);
                Check(returnService.FiscalizeReturn(returnId).NeedsReview && new MiniT400Repository().GetForReturn(returnId).Status=="NeedsReview" && returnDev.Opens==1 && returnDev.Cancels==0, "Return lost O2 was silently confirmed/repeated/cancelled");
                var returnPreview=returnService.InspectNeedsReview("RETURN", returnId);
                // The return's expected split is card 200, so a 200 cash entry fails the tender
                // comparison in Validate.
                Reject(()=>MiniT400PaymentReview.Verification(returnPreview,1,200,0,true),"Cash refund accepted as card refund");
                Check(returnService.FiscalizeReturn(returnId).NeedsReview && returnDev.Opens==1,"Ambiguous refund repeated");
                // StatusReadLost throws once on the first status read after full payment. Success
                // with one open shows recovery re-read status instead of re-paying.
                Sale statusSale=Sale(product,0,200); var statusDev=new Device{Mode="StatusReadLost"}; Check(Service(statusDev).FiscalizeSale(statusSale.Id,true).Success && statusDev.Opens==1 && statusDev.Types.SequenceEqual(new[]{2}),"Acknowledged payment lost safe read-only status recovery");
                // Pins the exact six-byte payload for a 200 card payment.
                Check(MiniT400ProtocolClient.BuildPaymentData(2,200).SequenceEqual(new byte[]{2,32,0x4E,0,0,0}),"Card type/amount wire fields changed");
                Check(MiniT400ProtocolClient.BuildPaymentData(0,200)[0]==0,"Cash wire type changed");
                // A zero amount and an amount finer than a kopeck must both be refused by the
                // payload builder.
                Reject(()=>MiniT400ProtocolClient.BuildPaymentData(2,0),"Zero automatic-full-sum O2 accepted");
                Reject(()=>MiniT400ProtocolClient.BuildPaymentData(2,200.001m),"Fractional kopecks sent to O2");
                // The log is shared by the whole run, so this checks the send, no-confirmation and
                // reply stages written for the first sale.
                string log=File.ReadAllText(AppPaths.MiniT400LogPath); Check(log.Contains("[payment-send] document=SALE; localId="+sale.Id+"; payment=1; type=2; amount=200") && log.Contains("[payment-no-confirmation]") && log.Contains("[payment-reply]"),"Payment stages were not logged");
                // The first device must have had its command error state read exactly once, and
                // never with a reset request.
                Check(dev.ErrorReads==1 && !dev.ErrorResetRequested,"Diagnostic OA reset the device error");
                TestProgress();
                MiniT400PaymentWireSelfTest.Run();
            }
        }
        /// <summary>
        /// Uses two synthetic document ids on the shared queue. Ending one of two active operations
        /// must keep the waiting state, and a NeedsReview result must leave attention set until
        /// ClearFiscalAttention is called.
        /// </summary>
        static void TestProgress(){ var q=MiniT400BackgroundQueue.Shared; q.BeginFiscalProgress(false,999001); q.BeginFiscalProgress(true,999002); Check(q.CurrentFiscalProgress.WaitingForDevice && q.CurrentFiscalProgress.Message.Contains("ОПЛ"),"Missing visible OPL warning"); q.EndFiscalProgress(false,999001,new MiniT400FiscalizationResult{Success=true}); Check(q.CurrentFiscalProgress.WaitingForDevice,"First completed document hid another active operation"); q.EndFiscalProgress(true,999002,new MiniT400FiscalizationResult{NeedsReview=true}); Check(q.CurrentFiscalProgress.RequiresAttention && !q.CurrentFiscalProgress.WaitingForDevice,"Review warning disappeared after uncertain payment"); q.ClearFiscalAttention(true,999002); Check(!q.CurrentFiscalProgress.RequiresAttention && !q.CurrentFiscalProgress.WaitingForDevice,"Resolved review warning not cleared"); }
        /// <summary>
        /// The reviewer copies user 1's password hash and gets role 3 plus the manage permission.
        /// Scalar converts the first column of the first row to long.
        /// </summary>
        static long CreateReviewer(){ Exec("INSERT INTO users(login,password_hash,display_name,role_id,is_active,is_super_admin,created_at) SELECT 'payment-reviewer',password_hash,'Reviewer',3,1,0,'2026-10-16' FROM users WHERE id=1"); long id=Scalar("SELECT id FROM users WHERE login='payment-reviewer'"); Exec("INSERT INTO user_permissions(user_id,permission_key,is_allowed) VALUES("+id+",'rro.minit400.manage',1)"); return id;} static long Scalar(string sql){ using(SqliteConnection connection=Database.OpenConnection()) using(var command=connection.CreateCommand()){ command.CommandText=sql; return Convert.ToInt64(command.ExecuteScalar()); }}
        /// <summary>
        /// Reject counts as rejected only InvalidOperationException, UnauthorizedAccessException or
        /// ArgumentException (and its subclasses). Any other exception propagates past Check. Sale
        /// builds a one-item sale priced cash+card and adds only the tenders with positive amounts,
        /// so Sale(product,0,200) holds one card payment.
        /// </summary>
        static void Reject(Action action,string message){ bool rejected=false; try{action();}catch(InvalidOperationException){rejected=true;}catch(UnauthorizedAccessException){rejected=true;}catch(ArgumentException){rejected=true;} Check(rejected,message);}        static Sale Sale(long product,decimal cash,decimal card){ var sale=new Sale{WarehouseId=1,CashRegisterId=1,Items=new List<SaleItem>{new SaleItem{ProductId=product,InternalCode="98197",ProductName="Fixture",UnitName="шт",Quantity=1,UnitPrice=cash+card}},Payments=new List<Payment>()}; if(cash>0)sale.Payments.Add(new Payment{PaymentType="Cash",Amount=cash}); if(card>0)sale.Payments.Add(new Payment{PaymentType="Card",Amount=card}); new SaleRepository().PostSale(sale,1,false,true); return sale; }
        /// <summary>
        /// The factory ignores settings and always hands back the same fake, so every call sees the
        /// same counters.
        /// </summary>
        static MiniT400Service Service(Device device){ return new MiniT400Service(new MiniT400Settings{Enabled=true,FiscalizeSales=true},settings=>device,ms=>{}); }
        static void Check(bool value,string message){ Checks++; if(!value) throw new InvalidOperationException(message); }
        static void Exec(string sql){ using(var connection=Database.OpenConnection()) using(var command=connection.CreateCommand()){ command.CommandText=sql; command.ExecuteNonQuery(); } }
        /// <summary>
        /// Scripted fake for both the fiscal client and the payment error reader. Its fields record
        /// calls so tests can prove what was sent.
        /// </summary>
        private sealed class Device:IMiniT400FiscalClient,IMiniT400PaymentErrorReader
        {
            internal string Mode; internal bool Open; internal uint Counter; internal int Opens; internal int Cancels; internal decimal Total; internal decimal Paid; internal decimal ActualCash; internal int ErrorReads; internal bool ErrorResetRequested;
            internal readonly List<int> Types=new List<int>(); internal bool StatusFailureSent;
            /// <summary>
            /// The one-shot flag limits the synthetic timeout to the first status read after full
            /// payment.
            /// </summary>
            public MiniT400Status GetStatus(){ if(Mode=="StatusReadLost" && Paid==Total && Paid>0 && !StatusFailureSent){StatusFailureSent=true;throw new TimeoutException("Synthetic GS lost after valid O2");} return new MiniT400Status{ ReceiptOpen=Open, ShiftOpen=true, LastClosedReceiptNumber=Counter }; }
            /// <summary>
            /// Records every read and whether any caller asked for a reset, so the test can catch a
            /// diagnostic read that clears the error.
            /// </summary>
            public MiniT400CommandErrorState GetCommandErrorState(bool reset){ ErrorReads++; ErrorResetRequested |= reset; return new MiniT400CommandErrorState{ ErrorNumber=14, ResetRequested=reset }; }
            public uint GetMonitorErrorMask(){ return 0; }
            public List<MiniT400Product> ReadProducts(uint from,uint to){ return new List<MiniT400Product>{ new MiniT400Product{ Code=from, PriceKopecks=20000, AdditionalFlags=1 } }; }
            public void RegisterCashier(int number,uint password){}
            /// <summary>
            /// Opening a receipt zeroes Total and Paid, so each receipt starts its own payment sum.
            /// </summary>
            public void OpenSaleReceipt(bool isReturn){ Open=true; Opens++; Total=Paid=0; }
            public decimal AddSaleItem(uint code,decimal quantity,bool weighted){ Total += 200 * quantity; return 200 * quantity; }
            public void ApplyPositionAdjustment(decimal amount,bool discount){ Total += discount ? -amount : amount; }
            /// <summary>
            /// Pay order matters. LostCashPartial throws before any partial check. A partial
            /// payment returns the negative remainder, e.g. 40 of 200 gives -160. Once fully paid,
            /// each mode applies its own closure and counter effect before throwing. The default
            /// mode returns 0.
            /// </summary>
            public decimal Pay(int type,decimal amount){ Types.Add(type); Paid+=amount; if(Mode=="LostCashPartial"){ throw new MiniT400ResponseTimeoutException("Synthetic first O2 missing","O2",0,null); } if(Paid<Total) return Paid-Total; if(Mode=="LostPartial"){ throw new MiniT400ResponseTimeoutException("Synthetic open receipt after missing final O2","O2",0,null); } if(Mode=="ManualCash"){ ActualCash=Total; Open=false; Counter++; throw new MiniT400ResponseTimeoutException("Synthetic missing O2, cashier presses OPL","O2",0,null); } if(Mode=="NoExecution"){ Open=false; throw new MiniT400ResponseTimeoutException("Synthetic missing O2, counter unchanged","O2",0,null); } if(Paid==Total){Open=false;Counter++;} if(Mode=="LostAck") throw new MiniT400ResponseTimeoutException("Synthetic lost final O2 reply","O2",0,null); if(Mode=="PartialResponse") throw new MiniT400ResponseTimeoutException("Synthetic truncated O2 reply","O2",1,null); return Paid-Total; }
            public void PrintDailyReport(bool z,uint password){ throw new InvalidOperationException("No hardware reports in this fixture"); }
            /// <summary>
            /// Cancels counts calls so tests can assert an ambiguous payment was never cancelled.
            /// </summary>
            public void CancelReceipt(){ Cancels++; Open=false; }
            public void Dispose(){}
        }
    }
}
