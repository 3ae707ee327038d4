using System;
using OutPOSt.Infrastructure;

namespace OutPOSt.Data
{
    /// <summary>
    /// Storage of TEST transport handoffs and their one-shot results. The tables belong to the
    /// Native PRRO schema; this entry point lets the reconciliation repository make sure they
    /// exist before it reads them.
    /// </summary>
    public sealed class PrroTestTransportExecutionRepository
    {
        public void EnsureSchema()
        {
            using var db = Database.OpenConnection();
            PrroSchema.EnsureSchema(db);
        }
    }
}
