/*
 * Read-only windows that display e-Excise data already fetched from XTrace: one document with its
 * receipts, status history and contents, its saved validation report, and a pre-signing review.
 * Each window passes itself to EExciseWindowFrame.Build, which checks the view permission, sizes
 * the window, adds a header from the given lines and a Close button, and returns the dock panel.
 * The window then adds its own body as the panel's last child, which fills the space between
 * header and buttons. None of these windows sends anything back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Views
{
    /// <summary>Common frame of the read-only e-Excise windows: header text, content and Close.</summary>
    internal static class EExciseWindowFrame
    {
        /// <summary>
        /// The permission check runs before the window is touched, so a user without it gets an
        /// exception from the window's constructor and the window is never filled.
        /// </summary>
        internal static DockPanel Build(Window window, User user, string title, string operatorText, IEnumerable<string> headerLines)
        {
            PermissionService.Demand(user, "eexcise.view", "перегляд даних еАкциз");
            window.Title = LocalizationService.T(title);
            // Size is capped by the screen work area less 30: on a work area 1024 wide, the window
            // is 994 wide rather than 1100.
            window.Width = Math.Min(1100, SystemParameters.WorkArea.Width - 30);
            window.Height = Math.Min(720, SystemParameters.WorkArea.Height - 30);
            window.MinWidth = 480;
            window.MinHeight = 320;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            window.SetResourceReference(Control.BackgroundProperty, "PanelBrush");
            window.SetResourceReference(Control.ForegroundProperty, "TextBrush");
            var root = new DockPanel { Margin = new Thickness(12) };
            var header = new StackPanel();
            header.Children.Add(ModernWorkspaceUi.Text(LocalizationService.T(title), 18, true));
            // A null operator text shows a dash.
            header.Children.Add(ModernWorkspaceUi.Text(LocalizationService.T("ЕО: ") + (operatorText ?? "—"), 12, false, "MutedBrush"));
            // Null or blank lines are skipped, which lets callers pass null for optional header
            // lines.
            foreach (string line in headerLines.Where(x => !string.IsNullOrWhiteSpace(x)))
            {
                TextBlock text = ModernWorkspaceUi.Text(line, 13);
                text.Margin = new Thickness(0, 4, 0, 0);
                header.Children.Add(text);
            }
            header.Margin = new Thickness(0, 0, 0, 10);
            // Header and buttons are docked before the caller adds its body, so the body, added
            // last, takes the remaining space.
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);
            var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
            buttons.Children.Add(ReplenishmentUi.Button("Закрити", window.Close, false));
            DockPanel.SetDock(buttons, Dock.Bottom);
            root.Children.Add(buttons);
            window.Content = root;
            return root;
        }

        internal static TabItem Tab(string header, UIElement content)
        {
            return new TabItem { Header = LocalizationService.T(header), Content = content };
        }
    }

    /// <summary>Details, receipts, status history and contents of one AED as XTrace returned them.</summary>
    public sealed class EExciseDocumentWindow : Window
    {
        public EExciseDocumentWindow(EExciseDocumentInspection inspection, User user, string operatorText)
        {
            // A missing inspection and a missing document are both reported as a null argument.
            if (inspection?.Document == null) throw new ArgumentNullException(nameof(inspection));
            EExciseDocumentDetails document = inspection.Document;
            // Missing values in each header line fall back to a dash or a localized placeholder,
            // so null fields never break the text.
            DockPanel root = EExciseWindowFrame.Build(this, user, "АЕД XTrace (лише читання)", operatorText, new[]
            {
                LocalizationService.T("Номер: ") + (document.Number ?? "—") + (string.IsNullOrWhiteSpace(document.UserNumber) ? string.Empty : " · " + document.UserNumber)
                    + LocalizationService.T(" · редакція: ") + (document.DocumentIndex?.ToString() ?? LocalizationService.T("не надано")),
                LocalizationService.T("Тип: ") + (document.TypeName ?? "—") + " (" + document.TypeId + ")" + LocalizationService.T(" · статус: ") + EExciseStatusLabel(document.StatusId, inspection)
                    + LocalizationService.T(" · створено: ") + document.CreatedAtDisplay,
                LocalizationService.T("Відправник: ") + Party(document.SenderName, document.SenderTaxId, document.SenderId)
                    + LocalizationService.T(" · отримувач: ") + Party(document.RecipientName, document.RecipientTaxId, document.RecipientId)
                    + LocalizationService.T(" · зберігач: ") + Party(document.CustodianName, document.CustodianTaxId, document.CustodianId),
                LocalizationService.T("Марок за лічильником API: ") + document.StampsCount + " · " + (document.Content?.SourceSummary ?? string.Empty),
                string.IsNullOrWhiteSpace(document.DeclinedReason) ? null : LocalizationService.T("Причина відмови: ") + document.DeclinedReason,
                inspection.HasUnspecifiedTimeZone ? LocalizationService.T(EExciseDocumentTime.UnknownZoneNotice) : null
            });
            var tabs = new TabControl();
            DataGrid receipts = ReplenishmentUi.Table("EExciseReceipts", "Квитанція", "Name", "*", "Ідентифікатор", "Id", "260", "Час", "CreatedAtDisplay", "180", "Стан", "StateDisplay", "200");
            // Each null list is replaced by an empty list, so its grid simply shows no rows.
            receipts.ItemsSource = document.Receipts ?? new List<EExciseDocumentReceipt>();
            tabs.Items.Add(EExciseWindowFrame.Tab("Квитанції", receipts));
            DataGrid history = ReplenishmentUi.Table("EExciseHistory", "Статус", "StatusDisplay", "*", "Користувач", "UserName", "220", "Час", "ChangedAtDisplay", "200");
            history.ItemsSource = inspection.History ?? new List<EExciseDocumentStatusChange>();
            tabs.Items.Add(EExciseWindowFrame.Tab("Історія статусів", history));
            DataGrid stamps = ReplenishmentUi.Table("EExciseStamps", "Товар", "ProductName", "*", "Штрихкод", "Barcode", "140", "УКТ ЗЕД", "UktzedCode", "110", "Форма", "FormTypeId", "70", "Кількість", "Amount", "90", "Серії", "SerialsState", "80");
            // Content may itself be null, in which case the stamps, groups and barcodes tabs are
            // all empty.
            stamps.ItemsSource = document.Content?.DirectStamps ?? new List<EExciseDocumentStampRow>();
            tabs.Items.Add(EExciseWindowFrame.Tab("Марки", stamps));
            DataGrid groups = ReplenishmentUi.Table("EExciseGroups", "Код УГІ", "Code", "*", "Ідентифікатор", "Id", "260", "Позицій", "ProductsState", "90", "Кількість", "AmountDisplay", "100");
            groups.ItemsSource = document.Content?.Groups ?? new List<EExciseDocumentGroup>();
            tabs.Items.Add(EExciseWindowFrame.Tab("УГІ", groups));
            DataGrid barcodes = ReplenishmentUi.Table("EExciseBarcodes", "Штрихкод", "Barcode", "*", "Кількість", "Amount", "120");
            barcodes.ItemsSource = document.Content?.Barcodes ?? new List<EExciseDocumentBarcodeRow>();
            tabs.Items.Add(EExciseWindowFrame.Tab("Штрихкоди", barcodes));
            root.Children.Add(tabs);
        }

        /// <summary>
        /// Takes the status name from history: the last entry with the same id and a non-blank name
        /// wins, so entries named A then B for id 5 give "B (5)". With no match, a generic label is
        /// used, and the id is always appended.
        /// </summary>
        private static string EExciseStatusLabel(int statusId, EExciseDocumentInspection inspection)
        {
            string name = inspection.History?.LastOrDefault(x => x.StatusId == statusId && !string.IsNullOrWhiteSpace(x.StatusName))?.StatusName;
            return (name ?? LocalizationService.T("Статус")) + " (" + statusId + ")";
        }

        /// <summary>
        /// Shows the name, or the id when the name is null, plus the tax id in brackets when
        /// present. When both name and id are blank, only a dash is shown.
        /// </summary>
        private static string Party(string name, string taxId, string id)
        {
            if (string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(id)) return "—";
            return (name ?? id) + (string.IsNullOrWhiteSpace(taxId) ? string.Empty : " [" + taxId + "]");
        }
    }

    /// <summary>The saved XTrace validation report of an AED; zero errors is not a signing permit.</summary>
    public sealed class EExciseValidationWindow : Window
    {
        public EExciseValidationWindow(EExciseValidationInspection inspection, User user, string operatorText)
        {
            // Only a missing document is rejected; the report itself may be null.
            if (inspection?.Document == null) throw new ArgumentNullException(nameof(inspection));
            EExciseDocumentValidation result = inspection.Result;
            DockPanel root = EExciseWindowFrame.Build(this, user, "Збережена перевірка АЕД XTrace", operatorText, new[]
            {
                LocalizationService.T("АЕД: ") + (inspection.Document.Number ?? "—") + LocalizationService.T(" · редакція: ") + (inspection.Document.DocumentIndex?.ToString() ?? LocalizationService.T("не надано")),
                result == null
                    ? LocalizationService.T("XTrace не має збереженої перевірки цього документа (404). Це не означає нуль помилок.")
                    : result.StateDisplay + LocalizationService.T(" · помилок: ") + result.TotalErrors + LocalizationService.T(" · перевірено: ") + result.CreatedAtDisplay
                      + (result.NumberMatched ? string.Empty : LocalizationService.T(" · номер звіту не збігається з номером АЕД")),
                result != null && !result.HasCompleteDetails ? LocalizationService.T("Деталі звіту неповні: частина груп або позицій не надана.") : null,
                LocalizationService.T(EExciseDocumentValidation.ScopeNotice)
            });
            // Groups from all families are flattened into one list; null families or group lists
            // contribute nothing.
            var groups = (result?.Families ?? new List<EExciseValidationFamily>())
                .SelectMany(f => f.Groups ?? new List<EExciseValidationGroup>())
                .ToList();
            var grid = new Grid();
            // Two equal star rows split the height evenly between the group table and the item
            // table.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            DataGrid groupTable = ReplenishmentUi.Table("EExciseValidationGroups", "Розділ", "Family", "140", "Код", "ErrorCode", "80", "Тип", "ErrorTypeId", "70", "Опис XTrace", "Description", "*", "Позиції", "ItemsDisplay", "100");
            groupTable.ItemsSource = groups;
            DataGrid itemTable = ReplenishmentUi.Table("EExciseValidationItems", "Значення", "ValueDisplay", "*", "Кількість", "AmountDisplay", "120");
            itemTable.Margin = new Thickness(0, 8, 0, 0);
            // Selecting a group shows its items below. Clearing the selection sets the source to
            // null, which empties the item table.
            groupTable.SelectionChanged += (s, e) => itemTable.ItemsSource = (groupTable.SelectedItem as EExciseValidationGroup)?.Items;
            Grid.SetRow(itemTable, 1);
            grid.Children.Add(groupTable);
            grid.Children.Add(itemTable);
            root.Children.Add(grid);
        }
    }

    /// <summary>Result of the read-only pre-signing review; it never offers signing.</summary>
    public sealed class EExciseAedSigningReviewWindow : Window
    {
        public EExciseAedSigningReviewWindow(EExciseAedSigningReview review, User user, string operatorText)
        {
            // Only a null review is rejected here.
            if (review == null) throw new ArgumentNullException(nameof(review));
            DockPanel root = EExciseWindowFrame.Build(this, user, "Перевірка АЕД перед підписанням", operatorText, new[]
            {
                LocalizationService.T("АЕД: ") + (review.DocumentNumber ?? "—") + LocalizationService.T(" · редакція: ") + (review.DocumentIndex?.ToString() ?? LocalizationService.T("не надано"))
                    + LocalizationService.T(" · статус: ") + review.DocumentStatusId + LocalizationService.T(" · прочитано: ") + review.ReadAtUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"),
                LocalizationService.T(EExciseAedSigningReview.ScopeNotice)
            });
            DataGrid checks = ReplenishmentUi.Table("EExciseSigningChecks", "Перевірка", "NameDisplay", "220", "Результат", "StateDisplay", "220", "Пояснення", "ExplanationDisplay", "*");
            checks.ItemsSource = review.Checks;
            root.Children.Add(checks);
        }
    }
}
