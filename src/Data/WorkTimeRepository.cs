/*
 * Records employee work intervals. Punch opens or closes a session for the acting user, and Report
 * and OwnReport turn sessions into per-user hours clipped to a period. Punch, IsWorking and
 * OwnReport first use Demand to confirm the actor is an active user, and Punch, IsWorking and
 * Report create the table on demand through Schema. Operation GUIDs make punches repeatable:
 * resending the same start or end returns the existing session id. Times come from the replaceable
 * Clock and are stored as UTC round-trip text, so ordinal string comparison orders them in time.
 */
namespace OutPOSt.Data
{
 using Microsoft.Data.Sqlite;
 using System;
 using System.Collections.Generic;
 using System.Globalization;
 using System.IO;
 using System.Linq;
 using OutPOSt.Infrastructure;
 using OutPOSt.Models;

 public static class WorkTimeRepository
 {
  internal static Func<DateTime> Clock=() => DateTime.UtcNow;
  internal static void Schema(SqliteConnection c,SqliteTransaction tx)
  {
   using var cmd=c.CreateCommand();
   cmd.Transaction=tx;
   // The partial unique index allows at most one open session per user. The UNIQUE operation
   // columns stop a GUID from being recorded twice, and the CHECK rejects an end before the start.
   cmd.CommandText=@"CREATE TABLE IF NOT EXISTS employee_work_sessions(
id INTEGER PRIMARY KEY AUTOINCREMENT,user_id INTEGER NOT NULL REFERENCES users(id),started_at TEXT NOT NULL,
ended_at TEXT,start_operation TEXT NOT NULL UNIQUE,end_operation TEXT UNIQUE,
CHECK(ended_at IS NULL OR ended_at>=started_at));
CREATE UNIQUE INDEX IF NOT EXISTS employee_work_one_open ON employee_work_sessions(user_id) WHERE ended_at IS NULL;
CREATE INDEX IF NOT EXISTS employee_work_range ON employee_work_sessions(started_at,user_id);";
   cmd.ExecuteNonQuery();
  }
  /// <summary>
  /// The actor must match exactly one active users row. The module check applies only when
  /// requireModule is set, which Punch does just for starts.
  /// </summary>
  static void Demand(SqliteConnection c,SqliteTransaction tx,User actor,bool requireModule=false)
  {
   if(requireModule&&!ModuleRuntime.IsEnabled("director-network"))throw new InvalidOperationException("Увімкніть модуль «Кабінет директора» для обліку робочого часу.");
   if(actor==null||DirectorOperationalReports.Rows(c,tx,"SELECT id FROM users WHERE id=@p0 AND is_active=1",actor.Id).Count!=1)throw new UnauthorizedAccessException("Користувач недоступний.");
  }
  /// <summary>
  /// start true opens a session and false closes the open one. Either way the result is the session
  /// id.
  /// </summary>
  public static long Punch(User actor,bool start,Guid operation)
  {
   DesktopEntitlement.DemandBusinessWrite();
   if(operation==Guid.Empty)throw new InvalidDataException("Некоректна операція обліку часу.");
   using var c=Database.OpenConnection();using var tx=Database.BeginWriteTransaction(c);
   Demand(c,tx,actor,start);Schema(c,tx);var key=operation.ToString();
   var existing=DirectorOperationalReports.Rows(c,tx,"SELECT id,user_id,start_operation,end_operation FROM employee_work_sessions WHERE start_operation=@p0 OR end_operation=@p0",key).SingleOrDefault();
   // A repeated GUID is accepted only from the same user and in the same role: a start key resent
   // as a start, or an end key resent as an end. The existing id is returned without a second
   // audit entry, and any other reuse throws.
   if(existing!=null){if(System.Convert.ToInt64(existing["user_id"])!=actor.Id||System.Convert.ToString(existing[start?"start_operation":"end_operation"])!=key)throw new InvalidDataException("Номер операції вже використано.");tx.Commit();return System.Convert.ToInt64(existing["id"]);}
   var open=DirectorOperationalReports.Rows(c,tx,"SELECT id,started_at FROM employee_work_sessions WHERE user_id=@p0 AND ended_at IS NULL",actor.Id).SingleOrDefault();
   var now=Clock().ToUniversalTime().ToString("o");long id;
   if(start)
   {
    var latest=DirectorOperationalReports.Rows(c,tx,"SELECT ended_at FROM employee_work_sessions WHERE user_id=@p0 AND ended_at IS NOT NULL ORDER BY ended_at DESC LIMIT 1",actor.Id).SingleOrDefault();
    // A new start must not be earlier than the latest finished end. This stops a clock set
    // backwards from creating an interval that overlaps a closed one.
    if(latest!=null&&string.CompareOrdinal(now,System.Convert.ToString(latest["ended_at"]))<0)throw new InvalidOperationException("Годинник ПК повернувся назад. Новий інтервал не може перекривати завершений.");
    if(open!=null)throw new InvalidOperationException("Робочий час уже розпочато. Завершіть поточний інтервал перед новим.");
    id=System.Convert.ToInt64(Sql(c,tx,"INSERT INTO employee_work_sessions(user_id,started_at,start_operation) VALUES(@p0,@p1,@p2);SELECT last_insert_rowid();",actor.Id,now,key));
   }
   else
   {
    if(open==null)throw new InvalidOperationException("Немає розпочатого робочого часу.");
    if(string.CompareOrdinal(now,System.Convert.ToString(open["started_at"]))<0)throw new InvalidOperationException("Годинник ПК повернувся назад. Перевірте дату й час.");
    id=System.Convert.ToInt64(open["id"]);
    // The ended_at IS NULL guard keeps an already closed session from being overwritten.
    Sql(c,tx,"UPDATE employee_work_sessions SET ended_at=@p0,end_operation=@p1 WHERE id=@p2 AND ended_at IS NULL",now,key,id);
   }
   Sql(c,tx,"INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at) VALUES(@p0,@p1,'WorkTime',@p2,@p3,@p4)",actor.Id,start?"WORK_TIME_STARTED":"WORK_TIME_ENDED",id.ToString(),"Особиста позначка працівника",now);
   tx.Commit();return id;
  }
  internal static object Sql(SqliteConnection c,SqliteTransaction tx,string sql,params object[] args)
  {
   using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText=sql;
   for(int i=0;i<args.Length;i++)cmd.Parameters.AddWithValue("@p"+i,args[i]??DBNull.Value);
   return cmd.ExecuteScalar();
  }
  public static object Report(SqliteConnection c,SqliteTransaction tx,DateTime fromUtc,DateTime toUtc,long employee=0)
  {
   // The end of the range is capped at the current time, so open sessions count only up to now and
   // a future range adds no time.
   Schema(c,tx);var current=Clock().ToUniversalTime();var effectiveTo=toUtc<current?toUtc:current;
   var rows=DirectorOperationalReports.Rows(c,tx,@"SELECT w.id,w.user_id,COALESCE(u.display_name,u.login) actor,w.started_at,w.ended_at
FROM employee_work_sessions w JOIN users u ON u.id=w.user_id WHERE @p1>@p0 AND w.started_at<@p1 AND (w.ended_at IS NULL OR w.ended_at>@p0) AND (@p2=0 OR w.user_id=@p2) ORDER BY w.started_at,w.id",fromUtc.ToString("o"),effectiveTo.ToString("o"),employee);
   var summary=new Dictionary<long,Dictionary<string,object>>();var intervals=new List<Dictionary<string,object>>();
   foreach(var r in rows)
   {
    var start=DateTime.Parse(System.Convert.ToString(r["started_at"]),CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind).ToUniversalTime();
    DateTime? endRaw=r["ended_at"]==null?(DateTime?)null:DateTime.Parse(System.Convert.ToString(r["ended_at"]),CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind).ToUniversalTime();
    var effectiveStart=start<fromUtc?fromUtc:start;
    var effectiveEnd=endRaw.HasValue&&endRaw.Value<effectiveTo?endRaw.Value:effectiveTo;
    // Example: with a session from 08:00 to 12:00 and a period starting at 10:00, effectiveStart
    // is 10:00, giving 120 minutes and 2.00 hours. An open session started at 09:00 with now at
    // 09:45 gives 0.75 hours. Max keeps the minutes from going negative.
    var minutes=Math.Max(0M,(decimal)(effectiveEnd-effectiveStart).TotalMinutes);
    var user=System.Convert.ToInt64(r["user_id"]);
    // The row is reshaped in place, renaming the timestamps to camelCase and dropping user_id from
    // the interval output.
    r["startedAt"]=r["started_at"];r["endedAt"]=r["ended_at"];r.Remove("started_at");r.Remove("ended_at");r.Remove("user_id");r["workedHours"]=decimal.Round(minutes/60M,2);
    r["status"]=endRaw.HasValue?"Завершено":"Триває";r["periodFrom"]=effectiveStart.ToString("o");r["periodTo"]=effectiveEnd.ToString("o");
    intervals.Add(r);
    // Minutes are summed unrounded per user and rounded once at the end. A user's total can
    // therefore differ from the sum of the rounded interval hours.
    if(!summary.TryGetValue(user,out var item))summary[user]=item=new Dictionary<string,object>{{"id",user},{"actor",r["actor"]},{"minutes",0M},{"intervalCount",0},{"openCount",0}};
    item["minutes"]=(decimal)item["minutes"]+minutes;item["intervalCount"]=(int)item["intervalCount"]+1;
    if(!endRaw.HasValue)item["openCount"]=(int)item["openCount"]+1;
   }
   foreach(var item in summary.Values){item["workedHours"]=decimal.Round(((decimal)item["minutes"])/60M,2);item.Remove("minutes");}
   if(intervals.Count>10000)throw new InvalidOperationException("Звузьте період звіту робочого часу.");
   return new{generatedAt=current.ToString("o"),summary=summary.Values.ToList(),intervals=intervals,cursor=(long?)null,disclaimer="Час у межах вибраного періоду. Відкриті інтервали враховано до часу формування. Позначки не змінюють розрахунок зарплати."};
  }
  public static bool IsWorking(User actor)
  {
   // Uses a write transaction because Schema may create the table before the open-session lookup.
   using var c=Database.OpenConnection();using var tx=Database.BeginWriteTransaction(c);Demand(c,tx,actor);Schema(c,tx);
   var result=DirectorOperationalReports.Rows(c,tx,"SELECT id FROM employee_work_sessions WHERE user_id=@p0 AND ended_at IS NULL",actor.Id).Count>0;
   tx.Commit();return result;
  }
  public static object OwnReport(User actor)
  {
   // Covers the last 30 local days including today, from local midnight 29 days back to the next
   // local midnight, with both bounds converted to UTC.
   using var c=Database.OpenConnection();using var tx=Database.BeginWriteTransaction(c);Demand(c,tx,actor);var result=Report(c,tx,DateTime.Today.AddDays(-29).ToUniversalTime(),DateTime.Today.AddDays(1).ToUniversalTime(),actor.Id);tx.Commit();return result;
  }
 }
}
