/*
 * Builds and checks the evidence needed to mark a fiscal payment with an unknown outcome as done.
 * Read loads a posted sale or return with its payments and items, requires an exact Cash/Card
 * split and summed lines, and hashes the document into a fingerprint. Verification turns a
 * reviewer's reading of the paper receipt into a verification object. It accepts it only if the
 * receipt number, fingerprint and both tender amounts match what the inspection expected. Validate
 * holds the shared rules, so a fingerprint taken at inspection goes stale once any hashed field
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Data.Sqlite;
using OutPOSt.Data;
using OutPOSt.Models;
namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Expected tender totals plus a Base64 SHA-256 of the document as read.
    /// </summary>
    internal sealed class MiniT400PaymentReviewSnapshot{internal decimal Total;internal decimal Cash;internal decimal Card;internal string Fingerprint;}
    internal static class MiniT400PaymentReview
    {
        internal const string UnconfirmedMarker="MINI_PAYMENT_UNCONFIRMED";
        /// <summary>
        /// Treats an error as an unconfirmed payment when it carries the marker, or mentions the O2
        /// command in any letter case.
        /// </summary>
        internal static bool HasUnconfirmedPayment(string error)
        {return error!=null && (error.Contains(UnconfirmedMarker) || error.IndexOf("команду O2",StringComparison.OrdinalIgnoreCase)>=0);}
        internal static MiniT400PaymentReviewSnapshot Read(SqliteConnection connection,SqliteTransaction transaction,string type,long id)
        {
            // Any other type is rejected before its name is put into SQL table names.
            if(type!="SALE"&&type!="RETURN") throw new InvalidOperationException("Невідомий тип документа MINI.");
            bool isReturn=type=="RETURN";
            decimal total;string number,fiscalAt;
            using(var command=connection.CreateCommand())
            {
                command.Transaction=transaction; command.CommandText="SELECT total_amount,number,created_at FROM "+(isReturn?"sale_returns":"sales")+" WHERE id=@id AND status='Posted'"; command.Parameters.AddWithValue("@id",id);
                using(var reader=command.ExecuteReader())
                {
                    if(!reader.Read()) throw new InvalidOperationException("Проведений документ не знайдено.");
                    total=Convert.ToDecimal(reader.GetValue(0),CultureInfo.InvariantCulture);number=reader.GetString(1);fiscalAt=reader.GetString(2);
                }
            }
            var requested=new List<Payment>();
            using(var command=connection.CreateCommand())
            {
                command.Transaction=transaction; command.CommandText="SELECT payment_type,amount FROM "+(isReturn?"sale_return_payments":"payments")+" WHERE "+(isReturn?"return_id":"sale_id")+"=@id ORDER BY id"; command.Parameters.AddWithValue("@id",id);
                using(var reader=command.ExecuteReader()) while(reader.Read())requested.Add(new Payment{PaymentType=reader.GetString(0),Amount=Convert.ToDecimal(reader.GetValue(1),CultureInfo.InvariantCulture)});
            }
            // Debt payments on sales are replaced by the resolved payments from the debt
            // repository, so the split below reflects actual tenders.
            if(!isReturn && requested.Any(p=>p.PaymentType=="Debt" && p.Amount>0)) requested=MiniT400DebtRepository.ResolvedPayments(connection,transaction,id);
            // Total must be positive with at most two decimals. Each amount must be non-negative
            // and kopeck-exact, and every positive amount must be Cash or Card. Zero-amount rows
            // of other types pass. The amounts must add up to total, so 40 cash + 160 card passes
            // for 200 while 199.999 fails.
            if(total<=0 || total!=decimal.Round(total,2) || requested.Any(p=>p.Amount<0 || p.Amount!=decimal.Round(p.Amount,2) || (p.Amount>0 && p.PaymentType!="Cash" && p.PaymentType!="Card")) || requested.Sum(p=>p.Amount)!=total) throw new InvalidOperationException("Немає точного підтвердженого складу оплат для звірки MINI.");
            var itemRows=new List<string[]>();using(var command=connection.CreateCommand()){command.Transaction=transaction;command.CommandText="SELECT product_id,product_name,quantity,unit_price,line_total FROM "+(isReturn?"sale_return_items":"sale_items")+" WHERE "+(isReturn?"return_id":"sale_id")+"=@id ORDER BY id";command.Parameters.AddWithValue("@id",id);using(var reader=command.ExecuteReader())while(reader.Read())itemRows.Add(Enumerable.Range(0,reader.FieldCount).Select(n=>Convert.ToString(reader.GetValue(n),CultureInfo.InvariantCulture)).ToArray());}
            // Line totals are parsed back from invariant strings and must equal the document
            // total, and an empty item list is refused.
            if(itemRows.Count==0 || itemRows.Sum(row=>decimal.Parse(row[4],CultureInfo.InvariantCulture))!=total) throw new InvalidOperationException("Суми товарів не збігаються з документом для звірки MINI.");
            // Number, creation time, every item column and the ordered payment list all go into
            // the hash. Renaming an item or moving money between tenders produces a different
            // fingerprint.
            string payload=new JavaScriptSerializer{MaxJsonLength=16*1024*1024}.Serialize(new{type,id,number,fiscalAt,total,items=itemRows,payments=requested.Select(p=>new{p.PaymentType,p.Amount}).ToArray()});string fingerprint;
            using(var sha=SHA256.Create())fingerprint=Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(payload)));
            return new MiniT400PaymentReviewSnapshot{Total=total,Cash=requested.Where(p=>p.PaymentType=="Cash").Sum(p=>p.Amount),Card=requested.Where(p=>p.PaymentType=="Card").Sum(p=>p.Amount),Fingerprint=fingerprint};
        }
        internal static void Validate(MiniT400PaymentReviewSnapshot expected,string type,long id,uint receipt,MiniT400ReceiptPaymentVerification verification)
        {
            // Checks run from cheapest to strictest: inspection flag, document identity and
            // fingerprint, then tender amounts.
            if(verification==null || !verification.ReceiptInspected) throw new InvalidOperationException("Спочатку звірте номер, товари та фактичні оплати паперового чека або КСЕФ.");
            if(verification.DocumentType!=type||verification.LocalId!=id||verification.ReceiptNumber!=receipt||verification.DocumentFingerprint!=expected.Fingerprint) throw new InvalidOperationException("Документ або номер чека змінився. Повторіть звірку.");
            // Each tender must be non-negative, kopeck-exact and equal to its expected value, and
            // the two must sum to the total. Entering cash 200 / card 0 against card 200 fails
            // here.
            if(verification.Cash<0||verification.Card<0||verification.Cash!=decimal.Round(verification.Cash,2)||verification.Card!=decimal.Round(verification.Card,2)||verification.Cash!=expected.Cash||verification.Card!=expected.Card||verification.Cash+verification.Card!=expected.Total) throw new InvalidOperationException("Готівка або картка у фактичному чеку не збігається з документом OutPOSt. Успішне завершення заблоковано.");
        }
        internal static MiniT400ReceiptPaymentVerification Verification(MiniT400ReconcileResult inspection,uint number,decimal cash,decimal card,bool inspected)
        {
            // The object is built first but is returned only after Validate passes against the
            // inspection's own expected values.
            var verification=new MiniT400ReceiptPaymentVerification{DocumentType=inspection.DocumentType,LocalId=inspection.LocalId,ReceiptNumber=number,Cash=cash,Card=card,ReceiptInspected=inspected,DocumentFingerprint=inspection.PaymentFingerprint};
            if(!inspection.RequiresPaymentVerification || inspection.CandidateReceiptNumber==null)throw new InvalidOperationException("Немає чека для ручної звірки оплат.");
            Validate(new MiniT400PaymentReviewSnapshot{Total=inspection.ExpectedTotal,Cash=inspection.ExpectedCash,Card=inspection.ExpectedCard,Fingerprint=inspection.PaymentFingerprint},inspection.DocumentType,inspection.LocalId,inspection.CandidateReceiptNumber.Value,verification);return verification;
        }
    }
}
