/*
 * Builds display text and brushes for a batch row from a BatchEntry, and Convert chooses which one
 * from the binding's string parameter. Expiry text and tone compare the expiry date with today and
 * the SoonDays window. Control tone follows the archived, virtual, source-valid and current flags.
 * Colours come either from shared theme brushes or from light/dark hex pairs that the Dark check
 * picks between.
 */
using System;
using OutPOSt.Infrastructure;
using System.Windows.Data;
using System.Windows.Media;
using OutPOSt.Models;

namespace OutPOSt.Views
{
    public sealed class BatchExpiryDisplayConverter : IValueConverter
    {
        /// <summary>
        /// Days ahead of today that still count as expiring soon; with 14, an expiry exactly 14
        /// days out is amber and one 15 days out is muted.
        /// </summary>
        public int SoonDays { get; set; } = 14;

        /// <summary>
        /// Treats the theme as dark when PanelBrush is a solid colour with a red channel below 100;
        /// any other brush gives the light palette.
        /// </summary>
        private static bool Dark => ModernWorkspaceUi.Brush("PanelBrush") is SolidColorBrush b
            && b.Color.R < 100;

        private static Brush Color(string light, string dark)
            => new SolidColorBrush((Color)ColorConverter.ConvertFromString(Dark ? dark : light));

        private static string Days(int count)
        {
            // Picks the noun form from the last digits: counts ending in 11 to 14 take the plural
            // form, so 21 gets the singular, 22 the 2–4 form and 112 the plural.
            if (count % 100 >= 11 && count % 100 <= 14) return "днів";
            return count % 10 == 1 ? "день" : (count % 10 >= 2 && count % 10 <= 4 ? "дні" : "днів");
        }

        /// <summary>
        /// Shows up to three decimals, so 2.5 stays 2.5, and appends an asterisk to real batches
        /// that are neither current nor archived.
        /// </summary>
        public string Quantity(BatchEntry entry)
            => entry.Quantity.ToString("0.###") + " " + entry.UnitName
               + (!entry.IsVirtual && !entry.IsCurrent && !entry.IsArchived ? " *" : string.Empty);

        public string ExpiryState(BatchEntry entry)
        {
            if (entry.IsArchived) return "Архів";
            if (!entry.ExpiryDate.HasValue) return "Перевірте термін";
            // Takes the difference of the date parts only, so an expiry yesterday gives -1 and
            // reads as overdue by one day.
            int days = (entry.ExpiryDate.Value.Date - DateTime.Today).Days;
            if (days == 0) return "Сьогодні";
            return days > 0 ? days + " " + Days(days) : "Прострочено " + (-days) + " " + Days(-days);
        }

        public Brush ToneForeground(BatchEntry entry)
        {
            if (entry.IsArchived || !entry.ExpiryDate.HasValue) return ModernWorkspaceUi.Brush("MutedBrush");
            if (entry.ExpiryDate.Value < DateTime.Today) return Color("#B4273E", "#FFABBD");
            return entry.ExpiryDate.Value <= DateTime.Today.AddDays(SoonDays)
                ? Color("#925500", "#FFD482")
                : ModernWorkspaceUi.Brush("MutedBrush");
        }

        public Brush ToneBackground(BatchEntry entry)
        {
            if (entry.IsArchived || !entry.ExpiryDate.HasValue) return TransferStateBadge.BackgroundFor("Draft");
            if (entry.ExpiryDate.Value < DateTime.Today) return TransferStateBadge.BackgroundFor("Cancelled");
            return entry.ExpiryDate.Value <= DateTime.Today.AddDays(SoonDays)
                ? TransferStateBadge.BackgroundFor("PartiallyReceived")
                : ModernWorkspaceUi.Brush("SubtlePanelBrush");
        }

        /// <summary>
        /// Checks the flags in order: archived or virtual comes before an invalid source, which
        /// comes before current.
        /// </summary>
        public Brush ControlForeground(BatchEntry entry)
            => entry.IsArchived || entry.IsVirtual ? ModernWorkspaceUi.Brush("MutedBrush") : (!entry.SourceValid
                ? Color("#B4273E", "#FFABBD")
                : entry.IsCurrent ? Color("#167339", "#91E0B0")
                : Color("#925500", "#FFD482"));

        public Brush ControlBackground(BatchEntry entry)
            => TransferStateBadge.BackgroundFor(entry.IsArchived || entry.IsVirtual
                ? "Draft"
                : !entry.SourceValid ? "Cancelled" : entry.IsCurrent ? "Received" : "PartiallyReceived");

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (!(value is BatchEntry entry)) return null;
            switch (parameter as string)
            {
                case "Identity": return entry.InternalCode + " · " + entry.UnitName
                                        + (entry.IsVirtual ? " · залишок складу" : string.Empty);
                case "Quantity": return Quantity(entry);
                case "ExpiryState": return ExpiryState(entry);
                case "ExpiryForeground": return ToneForeground(entry);
                case "ControlForeground": return ControlForeground(entry);
                case "ControlBackground": return ControlBackground(entry);
                case "RowBackground":
                    if (entry.IsArchived || entry.IsVirtual) return ModernWorkspaceUi.Brush("SubtlePanelBrush");
                    // Only expired batches that still hold stock get the error tint; otherwise an
                    // unreconciled group is tinted as a warning.
                    if (entry.Quantity > 0 && entry.ExpiryDate.HasValue && entry.ExpiryDate.Value < DateTime.Today)
                        return StockTransferWorkspaceView.Tint("ErrorBrush", 0.06);
                    return entry.Group.IsReconciled
                        ? ModernWorkspaceUi.Brush("PanelBrush")
                        : StockTransferWorkspaceView.Tint("WarningBrush", 0.14);
                default: return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }
}
