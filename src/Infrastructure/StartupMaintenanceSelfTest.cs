/*
 * Runs a startup regression check against a throwaway database in a fresh temp folder. Require
 * throws InvalidOperationException at the first failed expectation. The steps run in order and
 * each relies on the state left by the one before. First the readiness gate is checked on a
 * healthy file and on a copy with a damaged header. Next, blanked sync outbox fields must be
 * repaired without changing the payload or identity, and a no-op Initialize must update no sync
 * rows. Then a deleted identity must be backfilled and stay the same across restarts. Last, an
 * open reader snapshot must not block the passive startup checkpoint, and a truncating shutdown
 * checkpoint and integrity check finish the run.
 */
using Microsoft.Data.Sqlite; using OutPOSt.Models; using System; using System.Diagnostics; using System.Globalization; using System.IO;
namespace OutPOSt.Infrastructure
{
    internal static class StartupMaintenanceSelfTest
    {
        internal static void Run()
        {
            string root=Path.Combine(Path.GetTempPath(),"OutPOSt-StartupRegression-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(root);
            using(Database.UseAutomatedTestDatabaseForCurrentContext(Path.Combine(root,"test.db")))
            {
                Database.Initialize();
                // Only the readiness call is timed, and it must finish within 2000 ms on this
                // small fixture.
                Stopwatch timer=Stopwatch.StartNew();string result=new DatabaseHealthService().CheckStartupReadiness(Database.EffectiveDatabasePath);timer.Stop();
                Require(result=="ok","Bounded startup readiness gate rejected a healthy database: "+result);Require(timer.ElapsedMilliseconds<2000,"Bounded startup readiness gate exceeded two seconds on the small fixture.");
                // BackupDatabase copies the live database into a separate file. Pooling=False
                // means no pooled handle keeps that copy open when it is overwritten next.
                string corrupt=Path.Combine(root,"corrupt-header.db");using(SqliteConnection source=Database.OpenConnection()){using(SqliteConnection destination=new SqliteConnection("Data Source="+corrupt+";Pooling=False")){destination.Open();source.BackupDatabase(destination);}}
                // FileMode.Open with write access starts at offset 0, so one zero byte overwrites
                // the first byte of the SQLite header.
                using(FileStream stream=new FileStream(corrupt,FileMode.Open,FileAccess.Write,FileShare.None))stream.WriteByte(0);
                Require(new DatabaseHealthService().CheckStartupReadiness(corrupt)!="ok","Bounded startup readiness gate accepted a damaged SQLite header.");
                Execute(@"INSERT INTO customers(name,phone,email,comment,discount_percent,credit_allowed,credit_limit,is_active,is_deleted,created_at,updated_at)
VALUES('Startup fixture','','','',0,1,NULL,1,0,'2026-01-01','2026-01-01');");
                // The identity and payload are captured before the repair so they can be compared
                // afterwards.
                string guid=Scalar("SELECT global_id FROM sync_entity_identity WHERE entity_type='Customer';");string payload=Scalar("SELECT payload_json FROM sync_outbox LIMIT 1;");
                // This blanks every outbox row's contract fields; the Initialize call that follows
                // must restore them.
                Execute("UPDATE sync_outbox SET contract_name='',contract_version=0,event_type='',payload_sha256='';");Database.Initialize();
                // Exactly one row must match the repaired contract, with event_type rebuilt as
                // entity_type||operation and the hash recomputed by outpost_sha256 on a connection
                // from Database.OpenConnection.
                Require(Scalar("SELECT COUNT(*) FROM sync_outbox WHERE contract_name='outpost.entity-change' AND contract_version=1 AND event_type=entity_type || operation AND payload_sha256=outpost_sha256(payload_json);")=="1","Legacy outbox fields were not repaired.");
                Require(Scalar("SELECT payload_json FROM sync_outbox LIMIT 1;")==payload,"Repair changed the event payload.");Require(Scalar("SELECT global_id FROM sync_entity_identity WHERE entity_type='Customer';")==guid,"Stable identity changed.");
                // These triggers record any UPDATE on the two sync tables, so a count of 0
                // afterwards proves that Initialize changed nothing.
                Execute(@"CREATE TABLE qa_startup_writes(kind TEXT);
CREATE TRIGGER qa_watch_outbox AFTER UPDATE ON sync_outbox BEGIN INSERT INTO qa_startup_writes VALUES('outbox'); END;
CREATE TRIGGER qa_watch_identity AFTER UPDATE ON sync_entity_identity BEGIN INSERT INTO qa_startup_writes VALUES('identity'); END;");Database.Initialize();
                Require(Scalar("SELECT COUNT(*) FROM qa_startup_writes;")=="0","No-op startup rewrote existing sync rows.");
                // Deleting the identity row must make Initialize insert exactly one new row, and a
                // second Initialize must keep its global_id.
                Execute("DELETE FROM sync_entity_identity WHERE entity_type='Customer';");Database.Initialize();
                Require(Scalar("SELECT COUNT(*) FROM sync_entity_identity WHERE entity_type='Customer';")=="1","Missing identity was not backfilled.");
                string backfilled=Scalar("SELECT global_id FROM sync_entity_identity WHERE entity_type='Customer';");Database.Initialize();Require(Scalar("SELECT global_id FROM sync_entity_identity WHERE entity_type='Customer';")==backfilled,"Backfilled identity changed on restart.");
                Execute("CREATE TABLE qa_reader_fixture(value INTEGER); INSERT INTO qa_reader_fixture VALUES(1);");Database.CheckpointWal();
                using(SqliteConnection reader=new SqliteConnection("Data Source="+Database.EffectiveDatabasePath+";Mode=ReadOnly;Cache=Private;Pooling=False"))using(SqliteCommand command=reader.CreateCommand())
                {
                    // Running BEGIN and SELECT in one command opens a read transaction that stays
                    // open until the ROLLBACK below, which pins this reader's WAL snapshot.
                    reader.Open();command.CommandText="BEGIN; SELECT COUNT(*) FROM qa_reader_fixture;";Require(Convert.ToInt32(command.ExecuteScalar())==1,"Reader fixture failed.");
                    // Row 2 is committed after the snapshot, so the checkpoint cannot copy its
                    // frames past the reader's mark.
                    Execute("INSERT INTO qa_reader_fixture VALUES(2);");Stopwatch checkpointTime=Stopwatch.StartNew();WalCheckpointResult checkpointResult=Database.CheckpointWalForStartup();checkpointTime.Stop();
                    Require(checkpointResult.Mode=="PASSIVE","Startup unexpectedly waits for readers.");Require(checkpointTime.ElapsedMilliseconds<2000,"Startup checkpoint blocked on an active reader.");
                    // More log frames than checkpointed frames shows that the checkpoint stopped
                    // at the reader. A new connection must still see both rows.
                    Require(checkpointResult.LogFrames>checkpointResult.CheckpointedFrames,"Fixture did not retain a WAL read snapshot.");Require(Scalar("SELECT COUNT(*) FROM qa_reader_fixture;")=="2","Committed WAL data became invisible.");
                    // Releasing the snapshot here lets the truncating checkpoint below report Busy
                    // as 0.
                    command.CommandText="ROLLBACK;";command.ExecuteNonQuery();
                }
                Require(Database.CheckpointWalAndTruncate().Busy==0,"Shutdown checkpoint policy regressed.");Require(Scalar("PRAGMA integrity_check;")=="ok","Fixture integrity failed.");
            }
        }
        /// <summary>
        /// Each helper call opens its own connection for a single statement.
        /// </summary>
        private static void Execute(string sql){using(SqliteConnection connection=Database.OpenConnection())using(SqliteCommand command=connection.CreateCommand()){command.CommandText=sql;command.ExecuteNonQuery();}}
        /// <summary>
        /// Results are converted with the invariant culture, so COUNT(*) compares as "1", and a
        /// null result becomes an empty string.
        /// </summary>
        private static string Scalar(string sql){using(SqliteConnection connection=Database.OpenConnection())using(SqliteCommand command=connection.CreateCommand()){command.CommandText=sql;return Convert.ToString(command.ExecuteScalar(),CultureInfo.InvariantCulture);}}
        private static void Require(bool value,string message){if(!value)throw new InvalidOperationException(message);}
    }
}
