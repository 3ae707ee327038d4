/*
 * Builds a cash-flow report over the half-open window [from, to) for one cash register or all of
 * them, inside the caller's transaction. CashFlow totals each register's movements into incoming
 * and outgoing, groups them by movement type across registers, and asks Balance for the balance at
 * each end of the window. The part of that balance change the movements don't explain becomes the
 * reconciliation figure.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using OutPOSt.Infrastructure.RemotePurchases;
namespace OutPOSt.Data {
public static class DirectorOperationalReports {
 internal static List<Dictionary<string,object>> Rows(SqliteConnection c,SqliteTransaction tx,string sql,params object[] args){using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText=sql;for(int i=0;i<args.Length;i++)cmd.Parameters.AddWithValue("@p"+i,args[i]??DBNull.Value);using var r=cmd.ExecuteReader();var rows=new List<Dictionary<string,object>>();while(r.Read()){var d=new Dictionary<string,object>();for(int i=0;i<r.FieldCount;i++)d[r.GetName(i)]=r.IsDBNull(i)?null:r.GetValue(i);rows.Add(d);}return rows;}
 /// <summary>
 /// Null counts as zero and decimals pass through. Anything else is formatted invariantly and
 /// reparsed with only a sign, a decimal point and an exponent allowed, so "1.5E-05" parses but
 /// spaces or thousands separators throw.
 /// </summary>
 internal static decimal Number(object value){if(value==null)return 0m;if(value is decimal direct)return direct;var s=Convert.ToString(value,CultureInfo.InvariantCulture);if(!decimal.TryParse(s,NumberStyles.AllowLeadingSign|NumberStyles.AllowDecimalPoint|NumberStyles.AllowExponent,CultureInfo.InvariantCulture,out var parsed))throw new InvalidDataException("Некоректне число у журналі обліку: "+s);return parsed;}
 /// <summary>
 /// Uses the latest shift opened strictly before the moment, with ties going to the higher id. A
 /// counted closing balance wins if that shift closed before the moment. Otherwise the result is
 /// the opening balance plus the movements before the moment, e.g. 500 + 200 - 50 = 650. With no
 /// earlier shift the result is zero.
 /// </summary>
 static decimal Balance(SqliteConnection c,SqliteTransaction tx,long register,string before){var shift=Rows(c,tx,"SELECT id,opening_balance,closed_at,actual_closing_balance,CASE WHEN julianday(closed_at)<julianday(@p1) THEN 1 ELSE 0 END closed_before FROM cash_shifts WHERE cash_register_id=@p0 AND julianday(opened_at)<julianday(@p1) ORDER BY julianday(opened_at) DESC,id DESC LIMIT 1",register,before).SingleOrDefault();if(shift==null)return 0m;if(Convert.ToInt32(shift["closed_before"])==1&&shift["actual_closing_balance"]!=null)return Number(shift["actual_closing_balance"]);return Number(shift["opening_balance"])+Rows(c,tx,"SELECT amount FROM cash_movements WHERE cash_shift_id=@p0 AND julianday(created_at)<julianday(@p1)",shift["id"],before).Sum(x=>Number(x["amount"]));}
 public static object CashFlow(SqliteConnection c,SqliteTransaction tx,string from,string to,long registerId=0){
  var registers=new List<Dictionary<string,object>>();var byType=new Dictionary<string,Dictionary<string,object>>();decimal opening=0,incoming=0,outgoing=0,reconciliation=0,closing=0;
  foreach(var register in Rows(c,tx,"SELECT id,name cashRegister FROM cash_registers WHERE @p0=0 OR id=@p0 ORDER BY id",registerId)){
   long id=Convert.ToInt64(register["id"]);decimal registerIncoming=0,registerOutgoing=0;long count=0;
   foreach(var row in Rows(c,tx,"SELECT amount,movement_type FROM cash_movements WHERE cash_register_id=@p0 AND julianday(created_at)>=julianday(@p1) AND julianday(created_at)<julianday(@p2) ORDER BY id",id,from,to)){
    // Negative amounts add to outgoing as positive values. A zero amount still counts as an
    // operation.
    decimal amount=Number(row["amount"]);if(amount>=0)registerIncoming+=amount;else registerOutgoing-=amount;count++;
    string type=Convert.ToString(row["movement_type"]);if(!byType.TryGetValue(type,out var item)){item=new Dictionary<string,object>{{"type",type},{"incoming",0m},{"outgoing",0m},{"netFlow",0m}};byType[type]=item;}
    item[amount>=0?"incoming":"outgoing"]=(decimal)item[amount>=0?"incoming":"outgoing"]+Math.Abs(amount);item["netFlow"]=(decimal)item["netFlow"]+amount;
   }
   // Example: opening 1000, incoming 300, outgoing 100 and closing 1150 give a reconciliation of
   // 1150-1000-300+100 = -50.
   decimal openingBalance=Balance(c,tx,id,from),closingBalance=Balance(c,tx,id,to),recon=closingBalance-openingBalance-registerIncoming+registerOutgoing;
   register["openingBalance"]=openingBalance;register["incoming"]=registerIncoming;register["outgoing"]=registerOutgoing;register["netFlow"]=registerIncoming-registerOutgoing;register["reconciliation"]=recon;register["closingBalance"]=closingBalance;register["operationCount"]=count;registers.Add(register);
   opening+=openingBalance;incoming+=registerIncoming;outgoing+=registerOutgoing;reconciliation+=recon;closing+=closingBalance;
  }
  return new{generatedAt=DateTime.UtcNow.ToString("o"),registers,byType=byType.Values.ToList(),summary=new{opening,incoming,outgoing,net=incoming-outgoing,reconciliation,closing},catalogRevision=(long?)null,warning="Готівкові каси. Звірка враховує фактичне закриття та початкові залишки наступних змін. Карткові оплати показані в аналітиці продажів; це не виписка банківського рахунку."};
 }
}
}
