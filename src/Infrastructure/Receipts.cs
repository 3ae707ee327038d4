/*
 * Copies a posted sale into a read-only receipt object, keeps the receipt print settings in a
 * small key=value file, prints a receipt after a sale according to those settings, and decides
 * whether a fiscal copy may be requested. Capture is the entry point: it rejects unposted sales,
 * copies header, lines and payments, and reads the store name from the database. The dispatcher
 * then takes that receipt with the loaded settings and two callbacks, one to ask the cashier and
 * one to print. The dispatcher keeps a per-instance set of sale ids under a lock, so each sale is
 * acted on at most once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    /// <summary>One line of a merchandise (non-fiscal) receipt.</summary>
    public sealed class MerchandiseReceiptLine
    {
        public string Name { get; set; }
        public string Code { get; set; }
        public string Sku { get; set; }
        public string Unit { get; set; }
        public decimal Quantity { get; set; }
        public decimal Price { get; set; }
        public decimal Discount { get; set; }
        /// <summary>
        /// Copied from the sale item's LineTotal as it stands; it is not recomputed from Quantity,
        /// Price and Discount.
        /// </summary>
        public decimal Total { get; set; }
    }

    /// <summary>
    /// A frozen copy of a committed sale for printing a merchandise receipt. It is taken only
    /// from a posted sale and never written back, so printing cannot change the sale.
    /// </summary>
    public sealed class MerchandiseReceipt
    {
        public long SaleId { get; set; }
        public string Number { get; set; }
        public DateTime CreatedAt { get; set; }
        public string StoreName { get; set; }
        public string Cashier { get; set; }
        public string Customer { get; set; }
        /// <summary>
        /// Starts as an empty list so Capture can add to it directly, and a sale with no items
        /// still gives a non-null, empty list.
        /// </summary>
        public List<MerchandiseReceiptLine> Lines { get; set; } = new List<MerchandiseReceiptLine>();
        public decimal Subtotal { get; set; }
        public decimal Discount { get; set; }
        public decimal Total { get; set; }
        /// <summary>
        /// A list of caption/amount pairs rather than a dictionary, so two payments of the same
        /// type (two card payments, say) both appear in the order the sale holds them.
        /// </summary>
        public List<KeyValuePair<string, decimal>> Payments { get; set; } = new List<KeyValuePair<string, decimal>>();
        /// <summary>
        /// Null means no change line; Capture keeps only values above 0.004.
        /// </summary>
        public decimal? Change { get; set; }
        public string CurrencyUnit { get; set; }

        /// <summary>
        /// Builds the snapshot in three steps: header and totals, then one line per sale item, then
        /// one pair per payment. The optional change is passed in by the caller rather than read
        /// from the sale.
        /// </summary>
        public static MerchandiseReceipt Capture(Sale sale, decimal? change = null)
        {
            if (sale == null) throw new ArgumentNullException(nameof(sale));
            // An unsaved sale (Id of 0 or less) or any status other than "Posted" (compared
            // case-insensitively) is refused before anything is read.
            if (sale.Id <= 0 || !string.Equals(sale.Status, "Posted", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Товарний чек формується лише для проведеного продажу.");
            // Null names become empty strings so printing needs no null checks. A change of 0.004
            // or less, or a negative one, becomes null and is not printed; 0.005 is kept. Totals
            // are copied from the sale, not summed from the lines.
            var receipt = new MerchandiseReceipt
            {
                SaleId = sale.Id,
                Number = sale.Number,
                CreatedAt = sale.CreatedAt,
                StoreName = ReadStoreName(),
                Cashier = sale.CreatedByName ?? string.Empty,
                Customer = sale.CustomerName ?? string.Empty,
                Subtotal = sale.Subtotal,
                Discount = sale.DiscountAmount,
                Total = sale.TotalAmount,
                Change = change.HasValue && change.Value > 0.004m ? change : null,
                CurrencyUnit = AccountingCurrency.Unit
            };
            // A sale whose Items is null yields a receipt with no lines rather than an error.
            foreach (var item in sale.Items ?? new List<SaleItem>())
            {
                receipt.Lines.Add(new MerchandiseReceiptLine
                {
                    Name = item.ProductName ?? string.Empty,
                    Code = item.InternalCode ?? string.Empty,
                    Sku = item.Sku ?? string.Empty,
                    Unit = item.UnitName ?? string.Empty,
                    Quantity = item.Quantity,
                    Price = item.UnitPrice,
                    Discount = item.DiscountAmount,
                    Total = item.LineTotal
                });
            }
            // Each payment type code is turned into its printable caption here, so the receipt
            // stores only display text and amounts.
            foreach (var payment in sale.Payments ?? new List<Payment>())
                receipt.Payments.Add(new KeyValuePair<string, decimal>(PaymentCaption(payment.PaymentType), payment.Amount));
            return receipt;
        }

        /// <summary>
        /// Only the exact, case-sensitive codes Cash, Card and Debt get localized captions; any
        /// other code, "cash" included, is returned unchanged, and null becomes an empty string.
        /// </summary>
        public static string PaymentCaption(string type)
        {
            switch (type)
            {
                case "Cash": return LocalizationService.T("Готівка");
                case "Card": return LocalizationService.T("Картка");
                case "Debt": return LocalizationService.T("В борг");
                default: return type ?? string.Empty;
            }
        }

        /// <summary>
        /// Reads the name of the store with the lowest id. Any failure is logged and yields an
        /// empty name, so a database problem never stops a receipt from being captured.
        /// </summary>
        private static string ReadStoreName()
        {
            try
            {
                using (var connection = Database.OpenConnection())
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT name FROM stores ORDER BY id LIMIT 1;";
                    return Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture) ?? string.Empty;
                }
            }
            catch (Exception ex)
            {
                DiagnosticsService.WriteOperationalLog("receipt-store-name", ex);
                return string.Empty;
            }
        }
    }

    /// <summary>How merchandise receipts are printed on this installation.</summary>
    public sealed class ReceiptPrintSettings
    {
        /// <summary>
        /// Off by default, so nothing is printed until the mode is configured.
        /// </summary>
        public ReceiptAfterSaleMode Mode { get; set; } = ReceiptAfterSaleMode.Off;
        /// <summary>Windows printer name; empty means the system default printer.</summary>
        public string PrinterName { get; set; } = string.Empty;
        /// <summary>Template from the receipt library; empty means the built-in layout.</summary>
        public string TemplateId { get; set; } = string.Empty;
        /// <summary>
        /// Load accepts only 58, 80 or 210 from the file; any other stored value leaves this
        /// default of 80.
        /// </summary>
        public int PaperWidthMm { get; set; } = 80;
        /// <summary>
        /// May hold line breaks; in the file they are stored as the two characters \n and turned
        /// back by Load.
        /// </summary>
        public string FooterText { get; set; } = string.Empty;
    }

    /// <summary>Keeps the receipt print settings in a plain key=value file (no secrets).</summary>
    public sealed class ReceiptPrintSettingsService
    {
        /// <summary>
        /// Null or blank selects the default file under the data folder; the choice is made on each
        /// access through SettingsPath.
        /// </summary>
        private readonly string _path;

        /// <param name="settingsPath">Another settings file; null uses the one in the data folder.</param>
        public ReceiptPrintSettingsService(string settingsPath)
        {
            _path = settingsPath;
        }

        private string SettingsPath => string.IsNullOrWhiteSpace(_path) ? Path.Combine(AppPaths.DataDirectory, "receipt-print-settings.ini") : _path;

        /// <summary>
        /// A missing file gives defaults. Unknown keys are ignored, and when a key repeats, the
        /// later line wins.
        /// </summary>
        public ReceiptPrintSettings Load()
        {
            var settings = new ReceiptPrintSettings();
            try
            {
                string path = SettingsPath;
                if (!File.Exists(path)) return settings;
                foreach (var raw in File.ReadAllLines(path, Encoding.UTF8))
                {
                    string line = (raw ?? string.Empty).Trim();
                    int separator = line.IndexOf('=');
                    // Skips comment lines, lines without '=', and lines starting with '='
                    // (separator 0, an empty key).
                    if (line.StartsWith("#", StringComparison.Ordinal) || separator <= 0) continue;
                    // Keys are matched exactly and case-sensitively. The value is everything after
                    // the first '=', so a footer may itself contain '='. FooterText has its \n
                    // sequences turned back into line breaks, mirroring Save.
                    string key = line.Substring(0, separator).Trim();
                    string value = line.Substring(separator + 1).Trim();
                    // Enum.TryParse also accepts numeric strings such as "7"; IsDefined then
                    // rejects numbers that are not real modes, and the Off default stays.
                    ReceiptAfterSaleMode mode;
                    // NumberStyles.None rejects signs, spaces and decimals, so "+80" or "80.0"
                    // leave the width at 80.
                    int width;
                    if (key == "Mode" && Enum.TryParse(value, out mode) && Enum.IsDefined(typeof(ReceiptAfterSaleMode), mode)) settings.Mode = mode;
                    else if (key == "PrinterName") settings.PrinterName = value;
                    else if (key == "TemplateId") settings.TemplateId = value;
                    else if (key == "PaperWidthMm" && int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out width) && (width == 58 || width == 80 || width == 210)) settings.PaperWidthMm = width;
                    else if (key == "FooterText") settings.FooterText = value.Replace("\\n", "\n");
                }
            }
            catch (Exception ex)
            {
                DiagnosticsService.WriteOperationalLog("receipt-print-settings-load", ex);
                // Returns fresh defaults instead of the partly filled settings, so a read error
                // never mixes file values with defaults.
                return new ReceiptPrintSettings();
            }
            return settings;
        }

        /// <summary>
        /// Writes a .tmp file first and then swaps it in, so Load never reads a half-written file.
        /// Values are trimmed, as Load would trim them anyway. Carriage returns are dropped and
        /// line feeds escaped, so the footer stays on one line.
        /// </summary>
        public void Save(ReceiptPrintSettings settings)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            string path = SettingsPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + ".tmp";
            // UTF-8 without a byte-order mark. A leftover .tmp from an earlier failed save is
            // simply overwritten.
            File.WriteAllLines(temp, new[]
            {
                "# OutPOSt merchandise receipt printing. No business data is stored here.",
                "Mode=" + settings.Mode,
                "PrinterName=" + (settings.PrinterName ?? string.Empty).Trim(),
                "TemplateId=" + (settings.TemplateId ?? string.Empty).Trim(),
                "PaperWidthMm=" + settings.PaperWidthMm.ToString(CultureInfo.InvariantCulture),
                "FooterText=" + (settings.FooterText ?? string.Empty).Replace("\r", string.Empty).Replace("\n", "\\n")
            }, new UTF8Encoding(false));
            // File.Replace needs an existing target, so the first save moves the temp file
            // instead; no backup copy is kept.
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
    }

    /// <summary>
    /// Prints the merchandise receipt after a committed sale according to the mode: Off does
    /// nothing, Ask prints only when the cashier agrees, Automatic prints at once. A receipt is
    /// handled once; a repeated dispatch of the same sale reports AlreadyHandled. Printer errors
    /// reach the caller; the sale itself is never touched.
    /// </summary>
    public sealed class AfterSaleReceiptDispatcher
    {
        /// <summary>
        /// Sale ids already dispatched by this instance. It lives only in memory and is never
        /// cleared.
        /// </summary>
        private readonly HashSet<long> _handled = new HashSet<long>();
        /// <summary>
        /// Guards _handled when two dispatches of the same sale race each other.
        /// </summary>
        private readonly object _gate = new object();

        public ReceiptDispatchResult Dispatch(MerchandiseReceipt receipt, ReceiptPrintSettings settings,
            Func<MerchandiseReceipt, bool> ask, Action<MerchandiseReceipt, ReceiptPrintSettings> print)
        {
            if (receipt == null) throw new ArgumentNullException(nameof(receipt));
            settings = settings ?? new ReceiptPrintSettings();
            // Returns before the sale is marked, so with Off nothing is recorded and a later
            // dispatch under another mode can still print it.
            if (settings.Mode == ReceiptAfterSaleMode.Off) return ReceiptDispatchResult.Off;
            lock (_gate)
            {
                // The sale is marked before asking or printing. A decline, a missing print
                // callback or a print that throws therefore still counts as handled, and a repeat
                // returns AlreadyHandled.
                if (_handled.Contains(receipt.SaleId)) return ReceiptDispatchResult.AlreadyHandled;
                _handled.Add(receipt.SaleId);
            }
            // In Ask mode a missing ask callback counts as the cashier declining.
            if (settings.Mode == ReceiptAfterSaleMode.Ask && (ask == null || !ask(receipt)))
                return ReceiptDispatchResult.Declined;
            // Without a print callback the result is Cancelled; in Automatic mode this is the only
            // way to get that result.
            if (print == null) return ReceiptDispatchResult.Cancelled;
            print(receipt, settings);
            return ReceiptDispatchResult.Printed;
        }
    }

    public sealed class ReceiptFiscalCopyDecision
    {
        public bool CanRequestMiniCopy { get; set; }
        public string Reason { get; set; }
    }

    /// <summary>
    /// A copy of the fiscal receipt can be asked from the MINI-T400ME only for a sale it
    /// fiscalized (state Done) with a known receipt number.
    /// </summary>
    public static class ReceiptFiscalCopyPolicy
    {
        /// <summary>
        /// Checks run in order: no sale, then fiscal status, then receipt number, and the first
        /// failure supplies the localized reason. Success carries an empty reason.
        /// </summary>
        public static ReceiptFiscalCopyDecision Evaluate(Sale sale)
        {
            if (sale == null)
                return new ReceiptFiscalCopyDecision { Reason = LocalizationService.T("Чек не вибрано.") };
            // The status is trimmed and compared case-insensitively, so " done " counts as Done.
            if (!string.Equals((sale.MiniT400Status ?? string.Empty).Trim(), "Done", StringComparison.OrdinalIgnoreCase))
                return new ReceiptFiscalCopyDecision { Reason = LocalizationService.T("Продаж не фіскалізовано через MINI-T400ME.") };
            // The number must lie in 1..uint.MaxValue; 0 or 4294967296 is refused as unknown.
            if (!sale.MiniT400ReceiptNumber.HasValue || sale.MiniT400ReceiptNumber.Value <= 0 || sale.MiniT400ReceiptNumber.Value > uint.MaxValue)
                return new ReceiptFiscalCopyDecision { Reason = LocalizationService.T("Номер фіскального чека MINI-T400ME невідомий.") };
            return new ReceiptFiscalCopyDecision { CanRequestMiniCopy = true, Reason = string.Empty };
        }
    }
}
