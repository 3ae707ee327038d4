/*
 * Settable data holder for a backup description: a Version starting at 1, timestamp and origin
 * text, one store id plus a store list that starts empty, a database SHA-256 text and byte size,
 * and row counts.
 */
using System.Collections.Generic;

namespace OutPOSt.Infrastructure.ReserveCash
{
    public sealed class ReserveBackupManifest
    {
        public int Version { get; set; } = 1;
        public string CreatedAt { get; set; }
        public string Origin { get; set; }
        public string StoreId { get; set; }
        public List<string> Stores { get; set; } = new List<string>();
        public string DatabaseSha256 { get; set; }
        public long DatabaseBytes { get; set; }
        public int Records { get; set; }
        public int Reviewed { get; set; }
        public int AwaitingAck { get; set; }
        public int Conflicts { get; set; }
        public int AuditRows { get; set; }
        public int OutboxRows { get; set; }
    }
}
