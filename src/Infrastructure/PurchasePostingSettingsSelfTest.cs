/*
 * Runs a self-test of purchase posting settings against a new SQLite database in a unique temp
 * folder. Run checks setting defaults, persistence, refusal of an unauthorized user, the initial
 * price policy and automatic supplier settlement when posting. CheckRepositoryAutomaticPayment
 * then covers payments made by the repository itself: legacy credits, old debts, repeated posting
 * and a forced failure that must roll back. Small helpers build drafts, run SQL and throw
 * InvalidOperationException when a check fails. PurchasePrintColumn, declared at the end, is a
 * separate data holder that describes one print column.
 */
using System; using System.Data.Common; using System.IO; using System.Linq; using Microsoft.Data.Sqlite; using OutPOSt.Data; using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    internal static class PurchasePostingSettingsSelfTest
    {
        /// <summary>
        /// Steps run in order and share one database, so each check relies on the settings and rows
        /// left by the steps before it.
        /// </summary>
        internal static void Run()
        {
            // The Guid in the folder name gives each run its own database file, so rows from an
            // earlier run cannot change the counts checked below.
            string directory=Path.Combine(Path.GetTempPath(),"OutPOSt-PurchaseSettings-"+Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            // The test database applies only inside this using block and is released when the
            // block ends.
            using(Database.UseAutomatedTestDatabaseForCurrentContext(Path.Combine(directory,"test.db")))
            {
                // Initialize must run before any repository is used, because the repositories read
                // and write the tables it sets up.
                Database.Initialize();
                var settings=new PurchasePostingSettingsRepository();
                // By default the prompt is on, yet ShouldAskForSettlement(null) is false: a
                // purchase with no supplier never asks for payment.
                Check(settings.AskForSettlement && !settings.ShouldAskForSettlement(null),"Default payment prompt changed.");
                Check(settings.UseCurrentRetailPriceForExistingProducts,"Current retail price setting should default to enabled.");
                // The two-argument Save changes only the payment prompt. A fresh repository
                // instance rereads the value, which shows it was stored and not just kept in
                // memory.
                settings.Save(false,1); Check(!new PurchasePostingSettingsRepository().AskForSettlement && settings.UseCurrentRetailPriceForExistingProducts,"Payment setting was not persisted or changed the price setting.");
                settings.Save(false,false,1); Check(!settings.UseCurrentRetailPriceForExistingProducts,"Disabled current retail price setting was not persisted.");
                settings.Save(false,true,1); Check(settings.UseCurrentRetailPriceForExistingProducts,"Enabled current retail price setting was not persisted.");
                // With the setting on, an existing product keeps its current price: cost 100 and
                // current retail 173.49 give retail 173.49 and markup 73.49 percent.
                Check(PurchaseSessionPricePolicy.InitialRetailPrice(true,100m,173.49m)==173.49m && PurchaseSessionPricePolicy.InitialMarkupPercent(true,100m,173.49m)==73.49m,"Existing-product current retail price policy changed the price or markup.");
                // With the setting off, the policy ignores the current price and applies a fixed
                // 30 percent markup through PricingRules.FromMarkup.
                Check(PurchaseSessionPricePolicy.InitialRetailPrice(false,100m,173.49m)==PricingRules.FromMarkup(100m,30m) && PurchaseSessionPricePolicy.InitialMarkupPercent(false,100m,173.49m)==30m,"Existing-product legacy 30-percent price policy changed.");
                // User long.MaxValue must be refused. The next check then confirms the stored
                // values are still prompt off and price on, as set by the earlier Save calls.
                bool denied=false; try{settings.Save(true,false,long.MaxValue);}catch(UnauthorizedAccessException){denied=true;}
                Check(denied && !settings.AskForSettlement && settings.UseCurrentRetailPriceForExistingProducts,"Unauthorized settings change succeeded.");
                var repo=new PurchaseRepository();
                long supplier=new SupplierRepository().Save(new Supplier{Name="Automatic Other-payment fixture"},1),
                     product=new ProductRepository().Save(new Product{InternalCode="98912",Name="Other-payment fixture",UnitName="шт",PurchasePrice=10m,RetailPrice=20m,IsActive=true},1,"SelfTest");
                // No cash shift is open, so a settlement that needed cash could not succeed. The
                // later check of zero cash_movements depends on this.
                Check(Scalar("SELECT COUNT(*) FROM cash_shifts WHERE status='Open'")==0m,"Fixture unexpectedly has an open cash shift.");
                // One pass uses a real supplier and one uses no supplier. Both must post, but only
                // the first may create a payment.
                foreach(long? supplierId in new long?[]{supplier,null})
                {
                    long purchase=repo.CreatePurchase(new Purchase{SupplierId=supplierId,WarehouseId=1,DocumentDate=DateTime.Today},1),
                         id=repo.CreateDraftSession(purchase,1);
                    // Quantity 2 at unit cost 10.005 gives a total of 20.01, so the checks below
                    // also test how that total is rounded.
                    var draft=repo.GetSessionById(id); draft.Items=new System.Collections.Generic.List<PurchaseItem>{new PurchaseItem{ProductId=product,InternalCode="98912",ProductName="Other-payment fixture",UnitName="шт",Quantity=2,UnitCost=10.005m,RetailPrice=20m}}; repo.SaveDraftSession(draft,1);
                    decimal before=Scalar("SELECT COALESCE(SUM(CAST(quantity AS REAL)),0) FROM stock_movements WHERE product_id="+product);
                    // With the prompt off, the dialog callback throws, so any attempt to open it
                    // fails the test.
                    var chosen=settings.ResolveSettlement(supplierId,20.01m,()=>throw new Exception("Disabled payment mode opened a dialog."));
                    repo.PostSession(id,1,chosen);
                    var posted=repo.GetSessionById(id); Check(posted.Status=="Posted" && posted.TotalCost==20.01m,"Automatic posting failed.");
                    if(supplierId.HasValue)
                    { Check(posted.PaidAmount==20.01m && posted.DebtAmount==0 && Scalar("SELECT COUNT(*) FROM supplier_payments WHERE purchase_session_id="+id+" AND payment_method='Other' AND cash_movement_id IS NULL")==1,"Automatic Other settlement did not fully pay the supplier."); }
                    else Check(chosen==null && posted.PaidAmount==0,"Posting invented a supplier payment without a supplier.");
                    Check(Scalar("SELECT COALESCE(SUM(CAST(quantity AS REAL)),0) FROM stock_movements WHERE product_id="+product)==before+2,"Stock was not posted exactly once.");
                    // A second post of the same session must throw InvalidOperationException and
                    // leave stock unchanged.
                    bool repeated=false; try{repo.PostSession(id,1,chosen);}catch(InvalidOperationException){repeated=true;}
                    Check(repeated,"Repeated posting was accepted.");
                }
                // Over both passes only the supplier pass may add a payment, and no cash movement
                // may be created.
                Check(Scalar("SELECT COUNT(*) FROM supplier_payments")==1 && Scalar("SELECT COUNT(*) FROM cash_movements")==0,"Automatic settlement duplicated payment or moved cash.");
                Check(new SupplierRepository().GetById(supplier).Debt==0,"Supplier still has debt after automatic settlement.");
                CheckRepositoryAutomaticPayment(repo,settings,product);
                settings.Save(true,1);
                // With the prompt on, the callback must run. Its null result means the user
                // cancelled, and null must come back.
                bool prompted=false; var cancel=settings.ResolveSettlement(supplier,20m,()=>{prompted=true;return null;});
                Check(prompted && cancel==null,"Enabled mode lost its payment prompt or cancellation.");
                var selectedCash=new SupplierSettlement{SupplierId=supplier,Amount=10m,PaymentMethod="Cash"};
                // The casts to object force reference equality, so the check needs the same
                // SupplierSettlement instance back, not a rebuilt copy.
                Check((object)settings.ResolveSettlement(supplier,20m,()=>selectedCash)==(object)selectedCash,"Enabled mode replaced the selected cash payment.");
                // Running Initialize a second time, as at startup, must keep the saved values.
                settings.Save(false,true,1); Database.Initialize(); Check(!settings.AskForSettlement && settings.UseCurrentRetailPriceForExistingProducts,"Startup migration reset a saved purchase setting.");
                // integrity_check returns the single value "ok" when the file is sound.
                // foreign_key_check returns no rows when every foreign key resolves.
                using(var connection=Database.OpenConnection()){using(var c=connection.CreateCommand()){c.CommandText="PRAGMA integrity_check";Check(Convert.ToString(c.ExecuteScalar())=="ok","Integrity failed.");c.CommandText="PRAGMA foreign_key_check";using(var r=c.ExecuteReader())Check(!r.Read(),"Foreign keys failed.");}}
            }
        }
        private static void CheckRepositoryAutomaticPayment(PurchaseRepository repo,PurchasePostingSettingsRepository settings,long productId)
        {
            var suppliers=new SupplierRepository();
            long supplier=suppliers.Save(new Supplier{Name="Atomic Other fixture"},1);
            settings.Save(true,1);
            // With the prompt on and no settlement passed, the 1 × 30 invoice stays fully unpaid,
            // with a debt of 30.
            long first=Draft(repo,supplier,productId,1,30m); repo.PostSession(first,1); Check(repo.GetSessionById(first).DebtAmount==30m,"Enabled mode should preserve unpaid posting.");
            // With the prompt off, the same call with no settlement pays the whole 20.01 as one
            // Other payment with no cash movement.
            settings.Save(false,1); long second=Draft(repo,supplier,productId,2,10.005m); repo.PostSession(second,1); AssertOther(repo,second,20.01m);
            // The automatic payment must cover only the new session. The first invoice and the
            // supplier balance both stay at a debt of 30.
            Check(repo.GetSessionById(first).DebtAmount==30m && suppliers.GetById(supplier).Debt==30m,"Automatic payment rewrote or paid an older supplier debt.");
            decimal postings=Scalar("SELECT COUNT(*) FROM supplier_payments"); bool repeated=false; try{repo.PostSession(second,1);}catch(InvalidOperationException){repeated=true;}
            Check(repeated && Scalar("SELECT COUNT(*) FROM supplier_payments")==postings,"Repeated automatic posting duplicated payment.");
            // The Cash settlement passed in here is ignored. The check requires a full Other
            // payment of 20.01 with no cash movement, not 1 paid in cash to register
            // long.MaxValue.
            long submitted=Draft(repo,supplier,productId,2,10.005m); repo.PostSession(submitted,1,new SupplierSettlement{SupplierId=supplier,Amount=1m,PaymentMethod="Cash",CashRegisterId=long.MaxValue}); AssertOther(repo,submitted,20.01m);
            long creditSupplier=suppliers.Save(new Supplier{Name="Automatic legacy credit fixture"},1);
            // An unbound payment of 0.01 leaves this supplier with a credit before any invoice
            // exists.
            Execute("INSERT INTO supplier_payments(supplier_id,amount,payment_method,user_id,created_at) VALUES("+creditSupplier+",'0.01','Other',1,'2026-09-01T00:00:00Z');");
            long credited=Draft(repo,creditSupplier,productId,2,10.005m); repo.PostSession(credited,1); var paidCredit=repo.GetSessionById(credited);
            Check(paidCredit.PaidAmount==20.01m && paidCredit.DebtAmount==0 && suppliers.GetById(creditSupplier).Debt==0,"Automatic payment lost the legacy one-kopeck credit.");
            // Worked case: the invoice total is 20.01, the credit of 0.01 is allocated to it, and
            // the new Other payment is 20.00. The original 0.01 row must stay unbound and
            // unchanged.
            Check(Scalar("SELECT amount FROM supplier_payments WHERE purchase_session_id="+credited+" AND payment_method='Other'")==20m && Scalar("SELECT amount FROM supplier_payment_allocations WHERE purchase_session_id="+credited)==.01m && Scalar("SELECT amount FROM supplier_payments WHERE supplier_id="+creditSupplier+" AND purchase_session_id IS NULL")==.01m,"Automatic payment changed the old credit or overpaid the supplier.");
            long fixtureDebt=suppliers.Save(new Supplier{Name="Old debt and unbound payment fixture"},1);
            settings.Save(true,1);
            long oldInvoice=Draft(repo,fixtureDebt,productId,1,30m); repo.PostSession(oldInvoice,1);
            Execute("INSERT INTO supplier_payments(supplier_id,amount,payment_method,user_id,created_at) VALUES("+fixtureDebt+",'20.00','Other',1,'2026-09-01T00:00:00Z');");
            // An invoice of 30 minus an unbound payment of 20 leaves a net debt of 10.
            Check(suppliers.GetById(fixtureDebt).Debt==10m,"Old invoice/payment fixture has wrong net debt.");
            settings.Save(false,1); long preserved=Draft(repo,fixtureDebt,productId,2,10.005m); repo.PostSession(preserved,1); AssertOther(repo,preserved,20.01m);
            // The supplier owes 10 here, so the old 20 is not counted as credit. The new invoice
            // is paid 20.01 in full with no allocation, and the old invoice keeps its debt of 30.
            Check(suppliers.GetById(fixtureDebt).Debt==10m && repo.GetSessionById(oldInvoice).DebtAmount==30m && Scalar("SELECT amount FROM supplier_payments WHERE purchase_session_id="+preserved)==20.01m && Scalar("SELECT COUNT(*) FROM supplier_payment_allocations WHERE purchase_session_id="+preserved)==0m,"An old unbound payment increased supplier debt or changed the old invoice.");
            long fullSurplusSupplier=suppliers.Save(new Supplier{Name="Full legacy surplus fixture"},1);
            Execute("INSERT INTO supplier_payments(supplier_id,amount,payment_method,user_id,created_at) VALUES("+fullSurplusSupplier+",'20.01','Other',1,'2026-09-01T00:00:00Z');");
            long fullSurplus=Draft(repo,fullSurplusSupplier,productId,2,10.005m); repo.PostSession(fullSurplus,1); var fullPaid=repo.GetSessionById(fullSurplus);
            // A surplus of exactly 20.01 covers the whole invoice. No new payment row is added,
            // the full 20.01 is allocated, and the debt stays zero.
            Check(fullPaid.PaidAmount==20.01m && fullPaid.DebtAmount==0 && suppliers.GetById(fullSurplusSupplier).Debt==0 && Scalar("SELECT COUNT(*) FROM supplier_payments WHERE supplier_id="+fullSurplusSupplier)==1 && Scalar("SELECT amount FROM supplier_payment_allocations WHERE purchase_session_id="+fullSurplus)==20.01m,"Full genuine legacy surplus manufactured an extra payment or debt.");
            long failed=Draft(repo,supplier,productId,2,10.005m);
            // These values record the state before the forced failure, so the rollback check can
            // compare against them.
            decimal qty=Scalar("SELECT SUM(CAST(quantity AS REAL)) FROM stock_movements WHERE product_id="+productId), audits=Scalar("SELECT COUNT(*) FROM audit_log"), sync=Scalar("SELECT COUNT(*) FROM sync_outbox");
            postings=Scalar("SELECT COUNT(*) FROM supplier_payments");
            // The trigger aborts only the payment insert for this one session, so posting fails
            // partway after earlier steps may already have written rows.
            Execute("CREATE TRIGGER qa_auto_other_failure BEFORE INSERT ON supplier_payments WHEN NEW.purchase_session_id="+failed+" BEGIN SELECT RAISE(ABORT,'QA automatic payment failure'); END;");
            try
            {
                // The SqliteException must reach the caller. If the failure were caught, the
                // invoice could end up posted as unpaid debt.
                bool failedAsSqlite=false; try{repo.PostSession(failed,1);}catch(SqliteException){failedAsSqlite=true;}
                Check(failedAsSqlite,"Automatic payment failure was silently converted into supplier debt.");
            }
            finally{Execute("DROP TRIGGER qa_auto_other_failure;");}
            var rolledBack=repo.GetSessionById(failed);
            // Everything must be undone together: the status is back to Draft, and stock,
            // payments, audit_log, sync_outbox and the session's purchase_items rows match the
            // values recorded before.
            Check(rolledBack.Status=="Draft" && Scalar("SELECT SUM(CAST(quantity AS REAL)) FROM stock_movements WHERE product_id="+productId)==qty && Scalar("SELECT COUNT(*) FROM supplier_payments")==postings && Scalar("SELECT COUNT(*) FROM audit_log")==audits && Scalar("SELECT COUNT(*) FROM sync_outbox")==sync && Scalar("SELECT COUNT(*) FROM purchase_items WHERE session_id="+failed)==0,"Automatic failure did not roll back document, stock, payment, audit and outbox together.");
            repo.PostSession(failed,1); AssertOther(repo,failed,20.01m); Check(Scalar("SELECT COUNT(*) FROM cash_movements")==0,"Automatic Other posting moved cash.");
            // Switching the prompt back on must leave sessions that are already posted unchanged.
            settings.Save(true,1); AssertOther(repo,second,20.01m); Check(repo.GetSessionById(first).DebtAmount==30m,"Changing settings rewrote historical payments.");
        }
        /// <summary>
        /// Creates a purchase for warehouse 1 and user 1, then a draft session holding one item at
        /// the given quantity and cost. It returns the session id. For example, 2 × 10.005 gives a
        /// total of 20.01.
        /// </summary>
        private static long Draft(PurchaseRepository repo,long supplier,long product,decimal quantity,decimal cost){long purchase=repo.CreatePurchase(new Purchase{SupplierId=supplier,WarehouseId=1,DocumentDate=DateTime.Today},1),id=repo.CreateDraftSession(purchase,1);var draft=repo.GetSessionById(id);draft.Items=new System.Collections.Generic.List<PurchaseItem>{new PurchaseItem{ProductId=product,InternalCode="98912",ProductName="Other payment fixture",UnitName="шт",Quantity=quantity,UnitCost=cost,RetailPrice=20m}};repo.SaveDraftSession(draft,1);return id;}
        /// <summary>
        /// Requires the session to be Posted and fully paid by exactly one Other payment with no
        /// linked cash movement.
        /// </summary>
        private static void AssertOther(PurchaseRepository repo,long id,decimal total){var posted=repo.GetSessionById(id); Check(posted.Status=="Posted" && posted.TotalCost==total && posted.PaidAmount==total && posted.DebtAmount==0 && Scalar("SELECT COUNT(*) FROM supplier_payments WHERE purchase_session_id="+id+" AND payment_method='Other' AND cash_movement_id IS NULL")==1,"Repository did not record complete automatic Other payment without cash.");}
        /// <summary>
        /// Each statement opens and closes its own connection. The SQL is built only from numeric
        /// ids and fixed text.
        /// </summary>
        private static void Execute(string sql){using(var connection=Database.OpenConnection())using(var command=connection.CreateCommand()){command.CommandText=sql;command.ExecuteNonQuery();}}
        /// <summary>
        /// The invariant culture reads text amounts such as '0.01' with a dot as the decimal
        /// separator. COUNT results are converted the same way.
        /// </summary>
        private static decimal Scalar(string sql){using(var connection=Database.OpenConnection())using(var command=connection.CreateCommand()){command.CommandText=sql;return Convert.ToDecimal(command.ExecuteScalar(),System.Globalization.CultureInfo.InvariantCulture);}}
        /// <summary>
        /// Callers also catch InvalidOperationException from the code under test, so only calls
        /// outside those try blocks should use Check.
        /// </summary>
        private static void Check(bool condition,string message){if(!condition)throw new InvalidOperationException(message);}
    }
    /// <summary>
    /// Describes one column of a purchase printout. Value turns a PurchasePrintRow into the cell
    /// text, and Included is true by default.
    /// </summary>
    public sealed class PurchasePrintColumn
    {
        public string Key{get;set;}
        public string Caption{get;set;}
        public double Weight{get;set;}
        public bool Included{get;set;}=true;
        public Func<PurchasePrintRow,string> Value{get;set;}
    }
}
