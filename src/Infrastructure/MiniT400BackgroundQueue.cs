using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Prints MINI-T400ME sale receipts after the local sale is committed, so the cashier can
    /// serve the next customer. One worker handles the signalled sales in order; the durable
    /// queue in SQLite stays the source of truth, so a stop or crash leaves the documents
    /// Pending. Also tracks which fiscal documents are in progress or need attention, for the
    /// banners of the sales and history screens.
    /// </summary>
    public sealed class MiniT400BackgroundQueue
    {
        private const string WaitingMessage = "MINI-T400ME друкує чек. Не натискайте ОПЛ на апараті й не вимикайте його — OutPOSt завершить оплату сам.";
        private readonly object _sync = new object();
        private readonly ConcurrentQueue<KeyValuePair<long, string>> _sales = new ConcurrentQueue<KeyValuePair<long, string>>();
        private readonly SemaphoreSlim _signal = new SemaphoreSlim(0);
        private readonly HashSet<string> _active = new HashSet<string>();
        private readonly Dictionary<string, string> _attention = new Dictionary<string, string>();
        private Task _worker;
        private volatile bool _stopRequested;

        public static MiniT400BackgroundQueue Shared { get; } = new MiniT400BackgroundQueue();

        public event EventHandler<MiniT400BackgroundStatusEventArgs> StatusChanged;

        /// <summary>Snapshot of the fiscal work in progress and of results that need attention.</summary>
        public MiniT400BackgroundStatusEventArgs CurrentFiscalProgress
        {
            get
            {
                lock (_sync)
                {
                    bool waiting = _active.Count > 0;
                    bool attention = _attention.Count > 0;
                    return new MiniT400BackgroundStatusEventArgs
                    {
                        WaitingForDevice = waiting,
                        RequiresAttention = attention,
                        Message = waiting ? WaitingMessage : attention ? _attention.Values.Last() : string.Empty
                    };
                }
            }
        }

        /// <summary>Queues a committed sale for background printing.</summary>
        public void SignalSale(long saleId, string saleNumber)
        {
            if (_stopRequested || saleId <= 0) return;
            _sales.Enqueue(new KeyValuePair<long, string>(saleId, saleNumber));
            lock (_sync)
            {
                if (_worker == null || _worker.IsCompleted)
                    _worker = Task.Run(RunAsync);
            }
            _signal.Release();
        }

        /// <summary>Stops taking new work; the sale being printed finishes, the rest stays Pending in SQLite.</summary>
        public void RequestStop()
        {
            _stopRequested = true;
            _signal.Release();
        }

        internal void BeginFiscalProgress(bool isReturn, long localId)
        {
            lock (_sync)
            {
                string key = Key(isReturn, localId);
                _active.Add(key);
                _attention.Remove(key);
            }
            Raise(CurrentFiscalProgress);
        }

        internal void EndFiscalProgress(bool isReturn, long localId, MiniT400FiscalizationResult result)
        {
            lock (_sync)
            {
                string key = Key(isReturn, localId);
                _active.Remove(key);
                // No result means the attempt threw: its outcome is unknown as well.
                if (result == null || result.NeedsReview)
                    _attention[key] = (isReturn ? "Повернення" : "Продаж") + " #" + localId + ": результат MINI-T400ME потребує звірки. "
                                      + (result?.Message ?? "Операцію перервано помилкою.");
            }
            Raise(CurrentFiscalProgress);
        }

        internal void ClearFiscalAttention(bool isReturn, long localId)
        {
            lock (_sync) _attention.Remove(Key(isReturn, localId));
            Raise(CurrentFiscalProgress);
        }

        private async Task RunAsync()
        {
            while (!_stopRequested)
            {
                KeyValuePair<long, string> item;
                if (!_sales.TryDequeue(out item))
                {
                    if (!await _signal.WaitAsync(TimeSpan.FromSeconds(30)).ConfigureAwait(false) && _sales.IsEmpty)
                        return;
                    continue;
                }
                MiniT400FiscalizationResult result;
                try
                {
                    result = new MiniT400Service().FiscalizeSale(item.Key);
                }
                catch (Exception ex)
                {
                    DiagnosticsService.WriteOperationalLog("mini-background-sale", ex);
                    result = new MiniT400FiscalizationResult
                    {
                        SaleId = item.Key,
                        NeedsReview = true,
                        Message = "Продаж " + item.Value + " збережено, але результат MINI-T400ME треба перевірити: " + ex.Message
                    };
                }
                Raise(new MiniT400BackgroundStatusEventArgs
                {
                    SaleId = item.Key,
                    RequiresAttention = result.NeedsReview,
                    WaitingForDevice = false,
                    Message = result.Success
                        ? result.Message
                        : "Продаж " + item.Value + ": " + (result.Message ?? "чек MINI-T400ME не надруковано; документ лишився в черзі.")
                });
            }
        }

        private void Raise(MiniT400BackgroundStatusEventArgs args)
        {
            try { StatusChanged?.Invoke(this, args); }
            catch (Exception ex) { DiagnosticsService.WriteOperationalLog("mini-background-status", ex); }
        }

        private static string Key(bool isReturn, long localId)
        {
            return (isReturn ? "RETURN:" : "SALE:") + localId;
        }
    }
}
