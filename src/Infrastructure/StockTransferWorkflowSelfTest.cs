/*
 * Runs an end-to-end scenario for stock transfers against the automated test database. It creates
 * a warehouse and products and seeds opening stock. It then drives transfers through draft edits,
 * dispatch, partial and full receipt, cancellation and several failure paths. After each step it
 * reads stock directly as sums over stock_movements. Check counts each assertion and throws on the
 * first failure, while Reject expects the action to throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using OutPOSt.Data;
using OutPOSt.Models;
using OutPOSt.Views;

namespace OutPOSt.Infrastructure
{
    internal static class StockTransferWorkflowSelfTest
    {
        public static int Checks { get; private set; }
        internal static void Run()
        {
            // The run inserts warehouses, products and movements, so it refuses to run outside the
            // test context.
            if (!Database.IsAutomatedTestContext) throw new InvalidOperationException("Transfers require isolated tests.");
            Checks = 0; var repo = new StockTransferRepository(); var admin = new UserRepository().GetById(1);
            var target = repo.CreateWarehouse("QA Переміщення Їжак", 1);
            long p = Product("97771", "QA Вода Їжак", 10), milk = Product("97772", "QA Молоко", 15);
            // Warehouse 1 starts with 20 of the first product and 15 of milk.
            Opening(p, 20); Opening(milk, 15);
            Check(repo.SearchSourceProducts(1, "їжак", int.MaxValue).Any(x => x.Id == p) && repo.SearchSourceProducts(1, "sku-97771", int.MaxValue).Any(x => x.Id == p), "Unicode and SKU search.");
            // The unit cost of -999 is a forged value; a later check expects the product's
            // purchase price of 10 instead.
            var draft = new StockTransfer { SourceWarehouseId = 1, DestinationWarehouseId = target, Comment="QA маршрут", Items = new List<StockTransferItem> { new StockTransferItem { ProductId=p, SentQuantity=8, UnitCost=-999 }, new StockTransferItem { ProductId=milk, SentQuantity=6 } } };
            var operation = Guid.NewGuid(); long id = repo.SaveDraft(draft,1,operation);
            // Saving again with the same operation id must return the same id and leave stock at
            // 20.
            Check(repo.SaveDraft(draft,1,operation) == id && Stock(p,1)==20, "Draft retry; no reservations/movements.");
            draft.Comment = "Інша операція"; Reject(()=>repo.SaveDraft(draft,1,operation), "Changed retry rejected.");
            var loaded = repo.GetTransfer(id);
            Check(loaded.Items.Single(x=>x.ProductId==p).UnitCost==10, "Cost derived from product, not forged form.");
            // The second SaveDraft raises the revision, so stale keeps the old revision and must
            // be rejected.
            var stale = repo.GetTransfer(id); loaded.Items.Single(x=>x.ProductId==p).SentQuantity=9; loaded.Comment="Уточнено кількість"; repo.SaveDraft(loaded,1,Guid.NewGuid());
            Reject(()=>repo.SaveDraft(stale,1,Guid.NewGuid()), "Stale draft rejected.");
            loaded = repo.GetTransfer(id);
            var send = new TransferOperation { TransferId=id, Revision=loaded.Revision, Reason="Відправлення двох товарів" };
            // The same operation is sent twice and applied once: 20 - 9 = 11 and 15 - 6 = 9.
            repo.Dispatch(send,1); repo.Dispatch(send,1);
            Check(Stock(p,1)==11 && Stock(milk,1)==9 && Stock(p,target)==0 && repo.GetTransfer(id).Status=="InTransit", "Dispatch atomic and retry-safe; destination unchanged.");
            Reject(()=>repo.SaveDraft(loaded,1,Guid.NewGuid()), "Sent document not editable.");
            Reject(()=>repo.CancelDraft(id,1), "Sent document cannot be cancelled.");
            loaded = repo.GetTransfer(id);
            // Receives 2 and 3, then repeats the same receipt; outstanding stays (9 - 2) + (6 - 3)
            // = 10.
            var receive = Receipt(loaded,2,3); repo.Receive(receive,1); repo.Receive(receive,1);
            loaded = repo.GetTransfer(id);
            Check(loaded.Status=="PartiallyReceived" && Stock(p,target)==2 && Stock(milk,target)==3 && loaded.Items.Sum(x=>x.RemainingQuantity)==10, "Partial receive; outstanding remains in transit, same retry unchanged.");
            // Changing a quantity while reusing the same receipt must be rejected rather than
            // treated as a retry.
            receive.Lines[0].ReceiveNow=1; Reject(()=>repo.Receive(receive,1), "Altered receive retry rejected.");
            // 100 exceeds the 7 outstanding, and the movement count taken before must still match
            // afterwards.
            var excess = Receipt(loaded,100,0); decimal movements=Scalar("SELECT COUNT(*) FROM stock_movements"); Reject(()=>repo.Receive(excess,1),"Overreceive rejected."); Check(Scalar("SELECT COUNT(*) FROM stock_movements")==movements,"Overreceive rollback.");
            var partialReceipt=Receipt(loaded,1,1);
            // The hook throws just before commit and is reset in finally, so the later real
            // receipt commits normally.
            StockTransferRepository.TestBeforeCommit=()=>{throw new InvalidOperationException("Injected rollback");};
            try { Reject(()=>repo.Receive(partialReceipt,1), "Injected failure."); } finally { StockTransferRepository.TestBeforeCommit=null; }
            // An unchanged revision and movement count show the injected failure left nothing
            // behind.
            Check(repo.GetTransfer(id).Revision==loaded.Revision && Scalar("SELECT COUNT(*) FROM stock_movements")==movements, "Rollback keeps quantities, status, history and stock consistent.");
            repo.Receive(partialReceipt,1);
            // loaded still carries the revision from before the last receipt, so this receipt is
            // stale.
            Reject(()=>repo.Receive(Receipt(loaded,1,1),1), "Stale receiver rejected.");
            repo.ReceiveRemaining(id,1); loaded=repo.GetTransfer(id);
            // The remaining 6 and 2 arrive, giving 9 and 6 at the target, and 11 + 9 = 20 keeps
            // the first product conserved.
            Check(loaded.Status=="Received" && Stock(p,target)==9 && Stock(milk,target)==6 && Stock(p,1)+Stock(p,target)==20, "Full receive conserves stock.");
            Reject(()=>repo.ReceiveRemaining(id,1), "Completed document cannot receive twice.");
            // Six entries match the creation, the edit, the dispatch, two partial receipts and the
            // final receipt; retries and failures add none.
            var history=repo.History(id,admin); Check(history.Count==6 && history.Any(x=>x.Action=="Змінено чернетку") && history.All(x=>!string.IsNullOrWhiteSpace(x.Snapshot) && !string.IsNullOrWhiteSpace(x.Reason)), "Immutable history for every successful operation only.");
            long discarded=repo.CreateDraft(1,target,new[]{new StockTransferItem{ProductId=p,SentQuantity=1}},"QA скасування",1);
            repo.CancelDraft(discarded,1); Check(repo.GetTransfer(discarded).Status=="Cancelled" && Stock(p,1)==11, "Cancel draft without stock changes.");
            long tooMany=repo.CreateDraft(1,target,new[]{new StockTransferItem{ProductId=milk,SentQuantity=100},new StockTransferItem{ProductId=p,SentQuantity=1}},"QA недостатній склад",1);
            // Milk needs 100 but only 9 remain, so the whole dispatch fails and the first product
            // stays at 11.
            Reject(()=>repo.Dispatch(tooMany,1),"Insufficient stock fails whole dispatch."); Check(repo.GetTransfer(tooMany).Status=="Draft" && Stock(p,1)==11, "No half-dispatch.");
            // 1.0001 has four decimal places, while quantities carry at most three.
            var invalid=repo.GetTransfer(tooMany); invalid.Items[0].SentQuantity=1.0001m; Reject(()=>repo.SaveDraft(invalid,1,Guid.NewGuid()), "Quantity precision.");
            Reject(()=>repo.CreateDraft(1,1,new[]{new StockTransferItem{ProductId=p,SentQuantity=1}},"",1), "Identical warehouses.");
            // User 999999 has no rights, so the repository itself must refuse.
            Reject(()=>repo.CreateWarehouse("Unauthorized",999999), "Repository warehouse permission.");
            Reject(()=>repo.Dispatch(new TransferOperation{TransferId=tooMany,Revision=repo.GetTransfer(tooMany).Revision,Reason="No rights"},999999), "Repository dispatch permission.");
            // The failed dispatch leaves only the creation entry in this transfer's history.
            Check(Scalar("SELECT COUNT(*) FROM stock_transfer_history WHERE transfer_id="+tooMany)==1, "Failed dispatch has no successful history.");
            Check(StockTransferWorkspaceView.Csv(new[]{new StockTransfer{Number="=cmd",Comment="+formula"}}).Contains("'=cmd"), "CSV formula protection.");
            long exactLineProduct=Product("97773","QA точна сума",0.335m);
            long exactLine=repo.CreateDraft(1,target,new[]{new StockTransferItem{ProductId=exactLineProduct,SentQuantity=3}},"QA округлення",1);
            // 0.335 × 3 = 1.005, and the check expects 1.01 in both the detail and the register,
            // so this midpoint rounds up rather than to even.
            Check(repo.GetTransfer(exactLine).TotalCost==1.01m && repo.GetTransfers(int.MaxValue).Single(x=>x.Id==exactLine).TotalCost==1.01m, "Exact register/detail line rounding.");
            // The direct write skips the repository's validation, so dispatch itself must refuse
            // the malformed quantity.
            Execute("UPDATE stock_transfer_items SET sent_quantity='1.0001' WHERE stock_transfer_id="+exactLine); Reject(()=>repo.Dispatch(exactLine,1), "Malformed legacy quantities cannot be dispatched.");
        }
        /// <summary>
        /// The first item receives first and every later item receives second.
        /// </summary>
        private static TransferOperation Receipt(StockTransfer t,decimal first,decimal second){return new TransferOperation { TransferId=t.Id, Revision=t.Revision, Reason="QA часткове приймання", Lines=t.Items.Select((x,i)=>new TransferReceiveLine{ItemId=x.Id,ProductId=x.ProductId,ReceiveNow=i==0?first:second}).ToList()};}
        private static long Product(string code,string name,decimal cost){return new ProductRepository().Save(new Product{InternalCode=code,Sku="SKU-"+code,Name=name,UnitName="шт",PurchasePrice=cost,RetailPrice=cost*1.3m,IsActive=true},1,"QA");}
        private static void Opening(long p,int qty){Execute("INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,user_id,created_at) VALUES("+p+",1,'Opening','"+qty+"','10',1,'"+DateTime.UtcNow.ToString("o")+"')");}
        /// <summary>
        /// Quantities are summed as REAL in SQL and then converted to decimal.
        /// </summary>
        private static decimal Stock(long p,long w){return Scalar("SELECT COALESCE(SUM(CAST(quantity AS REAL)),0) FROM stock_movements WHERE product_id="+p+" AND warehouse_id="+w);}
        private static decimal Scalar(string sql){using(var c=Database.OpenConnection()) using(var cmd=c.CreateCommand()){cmd.CommandText=sql;return Convert.ToDecimal(cmd.ExecuteScalar());}}
        private static void Execute(string sql){using(var c=Database.OpenConnection()) using(var cmd=c.CreateCommand()){cmd.CommandText=sql;cmd.ExecuteNonQuery();}}
        private static void Check(bool yes,string message){Checks++;if(!yes)throw new InvalidOperationException("Transfer QA: "+message);}
        /// <summary>
        /// Only InvalidOperationException and UnauthorizedAccessException count as a rejection;
        /// other exceptions propagate, and no exception fails the check.
        /// </summary>
        private static void Reject(Action a,string message){bool r=false;try{a();}catch(InvalidOperationException){r=true;}catch(UnauthorizedAccessException){r=true;}Check(r,message);}
    }
}
