/*
 * Defines the shapes for receiving a transfer: an operation that carries the edited receive lines,
 * per-product and per-batch receive rows, history entries and batch allocations. Receive rows
 * track Sent and Received, derive Remaining and Outstanding from them, and announce Outstanding
 * whenever ReceiveNow is set. Allocations store expiry as a nullable date and expose it as an
 * invariant yyyy-MM-dd string for serialization.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace OutPOSt.Models
{
    public sealed class TransferOperation
    {
        /// <summary>
        /// Initialized with Guid.NewGuid, so each new operation object gets its own id unless
        /// another is assigned.
        /// </summary>
        public Guid OperationId { get; set; } = Guid.NewGuid();
        public long TransferId { get; set; }
        public string Revision { get; set; }
        public string Reason { get; set; }
        public List<TransferReceiveLine> Lines { get; set; } = new List<TransferReceiveLine>();
    }

    public sealed class TransferReceiveLine : INotifyPropertyChanged
    {
        decimal _receiveNow;
        public long ItemId { get; set; }
        public long ProductId { get; set; }
        public string InternalCode { get; set; }
        public string ProductName { get; set; }
        public string UnitName { get; set; }
        public decimal Sent { get; set; }
        public decimal Received { get; set; }
        public decimal Remaining { get { return Sent - Received; } }
        /// <summary>
        /// With no batches, a localized caption is shown. Otherwise each batch becomes its number
        /// and its ReceiveNow in N3 format, joined with semicolons, for example A1: 2.000; B2:
        /// 1.500 under a culture that uses a dot. This value is not announced when batch quantities
        /// change.
        /// </summary>
        public string BatchSummary { get {
            return Batches.Count == 0 ? Infrastructure.LocalizationService.T("Без партій") : string.Join("; ", Batches.ConvertAll(x => x.BatchNumber + ": " + x.ReceiveNow.ToString("N3"))); } }
        /// <summary>
        /// No equality check: every assignment raises ReceiveNow and Outstanding, but only when a
        /// handler is subscribed.
        /// </summary>
        public decimal ReceiveNow
        {
            get { return _receiveNow; }
            set
            {
                _receiveNow = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("ReceiveNow"));
                    PropertyChanged(this, new PropertyChangedEventArgs("Outstanding"));
                }
            }
        }
        public decimal Outstanding { get { return Remaining - ReceiveNow; } }
        public event PropertyChangedEventHandler PropertyChanged;
        public List<TransferBatchReceiveLine> Batches { get; set; } = new List<TransferBatchReceiveLine>();
    }

    public sealed class TransferHistoryRow
    {
        public long Id { get; set; }
        public DateTime At { get; set; }
        /// <summary>
        /// ToLocalTime treats an Unspecified DateTime kind as UTC and leaves a Local one unchanged.
        /// </summary>
        public string AtDisplay { get { return At.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"); } }
        public string Action { get; set; }
        public string Author { get; set; }
        public string Reason { get; set; }
        public string Snapshot { get; set; }
    }

    public sealed class TransferBatchAllocation
    {
        public long Id { get; set; }
        public long SourceBatchId { get; set; }
        public long? DestinationBatchId { get; set; }
        public string GroupRevision { get; set; }
        public string BatchNumber { get; set; }
        /// <summary>
        /// JavaScriptSerializer skips ExpiryDate, so the date is carried through ExpiryKey instead.
        /// </summary>
        [System.Web.Script.Serialization.ScriptIgnore]
        public DateTime? ExpiryDate { get; set; }
        public string ExpiryKey
        {
            get { return ExpiryDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? ""; }
            // Accepts only the exact invariant yyyy-MM-dd form. Null or any other text clears
            // ExpiryDate instead of throwing.
            set
            {
                DateTime parsed;
                ExpiryDate = DateTime.TryParseExact(value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out parsed) ? parsed : (DateTime?)null;
            }
        }
        /// <summary>
        /// A missing expiry date shows a localized caption instead of an empty cell.
        /// </summary>
        public string ExpiryDisplay { get { return ExpiryDate?.ToString("dd.MM.yyyy") ?? Infrastructure.LocalizationService.T("Невідомий"); } }
        public decimal Quantity { get; set; }
        public decimal ReceivedQuantity { get; set; }
        public decimal Remaining { get { return Quantity - ReceivedQuantity; } }
        public decimal UnitCost { get; set; }
        public long? SupplierId { get; set; }
        public string SupplierName { get; set; }
        public long? RootSessionId { get; set; }
        public long? RootItemId { get; set; }
        public string SourceDisplay { get; set; }
        public string Comment { get; set; }
    }

    /// <summary>
    /// The per-batch counterpart of the receive row, with the same Remaining and Outstanding
    /// arithmetic and the same notifications.
    /// </summary>
    public sealed class TransferBatchReceiveLine : INotifyPropertyChanged
    {
        decimal _receiveNow;
        public long AllocationId { get; set; }
        public string BatchNumber { get; set; }
        public string ExpiryDisplay { get; set; }
        public string SourceDisplay { get; set; }
        public decimal UnitCost { get; set; }
        public decimal Sent { get; set; }
        public decimal Received { get; set; }
        public decimal Remaining { get { return Sent - Received; } }
        public decimal ReceiveNow
        {
            get { return _receiveNow; }
            set
            {
                _receiveNow = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("ReceiveNow"));
                    PropertyChanged(this, new PropertyChangedEventArgs("Outstanding"));
                }
            }
        }
        public decimal Outstanding { get { return Remaining - ReceiveNow; } }
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
