/*
 * Read-only dialog for one purchase-session print snapshot: it shows the session header, row count
 * and totals, and opens a print preview on request. The column list from
 * PurchasePrintService.Columns() is held once, and that same list object is both shown in
 * ColumnsList and passed to CreateDocument. Totals use the N2 number format.
 */
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using System;
using System.Collections.Generic;
using System.Windows;

namespace OutPOSt.Views
{
    public partial class PurchasePrintWindow : Window
    {
        private readonly PurchasePrintSnapshot _snapshot;
        private readonly List<PurchasePrintColumn> _columns = PurchasePrintService.Columns();

        public PurchasePrintWindow(PurchasePrintSnapshot snapshot)
        {
            InitializeComponent();
            PrintUiTheme.Apply(this);
            _snapshot = snapshot;
            TitleText.Text = "Закупівля " + snapshot.Session.Number;
            UiLocalizationBehavior.SetDataText(InfoText, snapshot.Session.SessionDate.ToString("dd.MM.yyyy") + " · " +
                                                          snapshot.Session.SupplierName + " · " +
                                                          snapshot.Session.WarehouseName);
            ColumnsList.ItemsSource = _columns;
            TotalsText.Text = "Позицій: " + snapshot.Rows.Count +
                               " · Сума рядків: " + snapshot.RowsTotal.ToString("N2") +
                               LocalizationService.T(" грн · За сесією: ") +
                               snapshot.Session.TotalCost.ToString("N2") + LocalizationService.T(" грн");
            // The warning only informs the user. Both the row sum and the session total are
            // printed as stored, and neither is changed.
            if (snapshot.RowsTotal != snapshot.Session.TotalCost)
            {
                TotalsText.Text += "\nУвага: збережені суми рядків і підсумок сесії відрізняються. Друк їх не виправляє.";
            }
        }

        private void Preview_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // The document is rebuilt on every click from the same snapshot and column list.
                // Any exception appears in a warning box, and this window stays open.
                new PrintPreviewWindow(
                    new PurchasePrintService().CreateDocument(_snapshot, _columns),
                    "Закупівля " + _snapshot.Session.Number,
                    null)
                {
                    Owner = this
                }.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Друк закупівлі", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
