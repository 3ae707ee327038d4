using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using OutPOSt.Data;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Cashier-side rules for excise marks: how the typed list is cleaned and how many marks a
    /// line needs.
    /// </summary>
    public static class PrroCashierFiscalPreflightPolicy
    {
        /// <summary>
        /// Largest quantity for which marks are captured one per unit.
        /// </summary>
        public const int MaxMarkedUnits = 1000;

        /// <summary>
        /// Trims every mark and drops blank lines, keeping order and duplicates, so a duplicate
        /// can still be detected and reported.
        /// </summary>
        public static List<string> NormalizeMarks(IEnumerable<string> marks)
        {
            return (marks ?? Enumerable.Empty<string>())
                .Select(x => (x ?? string.Empty).Trim())
                .Where(x => x.Length > 0)
                .ToList();
        }

        /// <summary>
        /// One mark per unit: a whole positive quantity up to MaxMarkedUnits gives that count; a
        /// fractional, zero, negative or larger quantity gives -1 (no safe per-unit count).
        /// </summary>
        public static int RequiredMarkCount(decimal quantity)
        {
            if (quantity <= 0m || quantity != decimal.Truncate(quantity) || quantity > MaxMarkedUnits) return -1;
            return (int)quantity;
        }
    }

    /// <summary>
    /// Marks captured by the cashier for lines of a document that is not posted yet. They live
    /// with the line object and are written to the database by PrroFiscalMarkPersistence in the
    /// posting transaction.
    /// </summary>
    public static class PrroExciseMarkBuffer
    {
        private static readonly ConditionalWeakTable<object, List<string>> Marks = new ConditionalWeakTable<object, List<string>>();

        public static IReadOnlyList<string> Get(SaleItem item) => GetCore(item);

        public static IReadOnlyList<string> Get(SaleReturnItem item) => GetCore(item);

        public static void Replace(SaleItem item, IEnumerable<string> marks) => ReplaceCore(item, marks);

        public static void Replace(SaleReturnItem item, IEnumerable<string> marks) => ReplaceCore(item, marks);

        private static IReadOnlyList<string> GetCore(object item)
        {
            if (item == null) return new List<string>();
            lock (Marks)
            {
                return Marks.TryGetValue(item, out var list) ? list.ToList() : new List<string>();
            }
        }

        private static void ReplaceCore(object item, IEnumerable<string> marks)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            var clean = PrroCashierFiscalPreflightPolicy.NormalizeMarks(marks);
            if (clean.Distinct(StringComparer.Ordinal).Count() != clean.Count)
                throw new InvalidOperationException("Список марок містить дублікати.");
            lock (Marks)
            {
                Marks.Remove(item);
                if (clean.Count > 0) Marks.Add(item, clean);
            }
        }
    }

    /// <summary>
    /// Writes buffered excise marks of a line inside the posting transaction of its document, so
    /// the marks exist exactly when the line does.
    /// </summary>
    public static class PrroFiscalMarkPersistence
    {
        public static void PersistSaleItem(SqliteConnection connection, SqliteTransaction tx, long saleItemId, SaleItem item)
        {
            Persist(connection, tx, PrroFiscalPayloadOperations.Sale, saleItemId, PrroExciseMarkBuffer.Get(item));
        }

        public static void PersistReturnItem(SqliteConnection connection, SqliteTransaction tx, long saleReturnItemId, SaleReturnItem item)
        {
            Persist(connection, tx, PrroFiscalPayloadOperations.Return, saleReturnItemId, PrroExciseMarkBuffer.Get(item));
        }

        private static void Persist(SqliteConnection connection, SqliteTransaction tx, string operation, long lineId, IReadOnlyList<string> marks)
        {
            // Lines without captured marks (every line outside Native PRRO) touch nothing.
            if (marks == null || marks.Count == 0) return;
            if (connection == null) throw new ArgumentNullException(nameof(connection));
            if (lineId <= 0) throw new ArgumentOutOfRangeException(nameof(lineId));
            PrroSchema.EnsureSchema(connection, tx);
            PrroFiscalDataRepository.ReplaceSourceMarks(connection, tx, operation, lineId, marks);
        }
    }
}
