using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;

namespace OutPOSt.Views
{
    /// <summary>
    /// Creates or edits one batch: product and warehouse (new batches only), number, expiry date
    /// (or unknown), quantity, cost, supplier, comment and the reason of the change. The group
    /// revision seen here guards the save.
    /// </summary>
    public sealed class BatchEditWindow : Window
    {
        private readonly User _user;
        private readonly BatchEntry _entry;
        private readonly long? _sessionId;
        private readonly ComboBox _group = new ComboBox { MinHeight = 30, DisplayMemberPath = "Value", SelectedValuePath = "Key" };
        private readonly ComboBox _supplier = new ComboBox { MinHeight = 30, DisplayMemberPath = "Value", SelectedValuePath = "Key" };
        private readonly TextBox _number, _quantity, _cost, _comment, _reason;
        private readonly DatePicker _expiry = new DatePicker { MinHeight = 30 };
        private readonly CheckBox _unknown = new CheckBox { Content = LocalizationService.T("Термін невідомий"), Margin = new Thickness(0, 4, 0, 8) };
        private readonly Dictionary<string, BatchGroup> _groups;

        public BatchEditWindow(User user, BatchSnapshot snapshot, BatchEntry entry, BatchGroup preset, long? sessionId)
        {
            _user = user ?? throw new ArgumentNullException(nameof(user));
            _entry = entry;
            _sessionId = sessionId;
            var groups = (snapshot ?? new BatchSnapshot()).Groups;
            _groups = groups.ToDictionary(g => BatchExpiryRepository.Key(g.ProductId, g.WarehouseId));
            _group.ItemsSource = groups.Where(g => g.ProductActive && g.WarehouseActive || (entry != null && g == entry.Group))
                .Select(g => new KeyValuePair<string, string>(BatchExpiryRepository.Key(g.ProductId, g.WarehouseId), g.InternalCode + " · " + g.ProductName + " · " + g.WarehouseName))
                .ToList();
            var current = entry?.Group ?? preset;
            if (current != null) _group.SelectedValue = BatchExpiryRepository.Key(current.ProductId, current.WarehouseId);
            _group.IsEnabled = entry == null;

            var suppliers = new List<KeyValuePair<long?, string>> { new KeyValuePair<long?, string>(null, LocalizationService.T("Без постачальника")) };
            suppliers.AddRange(new SupplierRepository().GetAll(true).Select(s => new KeyValuePair<long?, string>(s.Id, s.Name)));
            _supplier.ItemsSource = suppliers;
            _supplier.SelectedValue = entry?.SupplierId;
            if (_supplier.SelectedIndex < 0) _supplier.SelectedIndex = 0;

            _number = ReplenishmentUi.Input(entry?.BatchNumber ?? string.Empty);
            _quantity = ReplenishmentUi.Input((entry?.Quantity ?? 0m).ToString("0.###", CultureInfo.InvariantCulture));
            _cost = ReplenishmentUi.Input((entry?.UnitCost ?? 0m).ToString("0.####", CultureInfo.InvariantCulture));
            _comment = ReplenishmentUi.Input(entry?.Comment ?? string.Empty);
            _reason = ReplenishmentUi.Input(string.Empty);
            _expiry.SelectedDate = entry?.ExpiryDate;
            _unknown.IsChecked = entry != null && !entry.ExpiryDate.HasValue;
            _unknown.Checked += (s, e) => _expiry.IsEnabled = false;
            _unknown.Unchecked += (s, e) => _expiry.IsEnabled = true;
            _expiry.IsEnabled = _unknown.IsChecked != true;

            var body = new StackPanel();
            ReplenishmentUi.Field(body, LocalizationService.T("Товар і склад"), _group);
            ReplenishmentUi.Field(body, LocalizationService.T("Номер партії"), _number);
            ReplenishmentUi.Field(body, LocalizationService.T("Придатний до"), _expiry);
            body.Children.Add(_unknown);
            ReplenishmentUi.Field(body, LocalizationService.T("Кількість"), _quantity);
            ReplenishmentUi.Field(body, LocalizationService.T("Собівартість одиниці"), _cost);
            ReplenishmentUi.Field(body, LocalizationService.T("Постачальник"), _supplier);
            ReplenishmentUi.Field(body, LocalizationService.T("Коментар"), _comment);
            ReplenishmentUi.Field(body, LocalizationService.T("Причина зміни *"), _reason);
            body.Children.Add(ModernWorkspaceUi.Text(LocalizationService.T("Нова партія або зміна кількості потребує звірки всіх партій товару зі складом."), 12, false, "MutedBrush"));
            var ok = ReplenishmentUi.Button(LocalizationService.T("Зберегти"), Save, true);
            var cancel = ReplenishmentUi.Button(LocalizationService.T("Скасувати"), () => DialogResult = false);
            cancel.IsCancel = true;
            CatalogDialog.Setup(this, entry == null ? "Нова партія" : "Редагування партії", ModernWorkspaceUi.Scroll(body), 560, 720, cancel, ok);
        }

        private void Save()
        {
            try
            {
                BatchGroup group;
                if (!(_group.SelectedValue is string key) || !_groups.TryGetValue(key, out group)) throw new InvalidOperationException(LocalizationService.T("Оберіть товар і склад."));
                if (_unknown.IsChecked != true && !_expiry.SelectedDate.HasValue) throw new InvalidOperationException(LocalizationService.T("Укажіть термін придатності або позначте, що він невідомий."));
                new BatchExpiryRepository().Save(new BatchSaveRequest
                {
                    Id = _entry?.Id ?? 0,
                    ProductId = group.ProductId,
                    WarehouseId = group.WarehouseId,
                    GroupRevision = group.Revision,
                    BatchNumber = _number.Text,
                    ExpiryDate = _unknown.IsChecked == true ? (DateTime?)null : _expiry.SelectedDate.Value.Date,
                    Quantity = ReplenishmentUi.Number(_quantity.Text, LocalizationService.T("Кількість")),
                    UnitCost = ReplenishmentUi.Number(_cost.Text, LocalizationService.T("Собівартість")),
                    SupplierId = _supplier.SelectedValue as long?,
                    PurchaseSessionId = _entry != null ? _entry.PurchaseSessionId : _sessionId,
                    Comment = _comment.Text,
                    Reason = _reason.Text
                }, _user);
                DialogResult = true;
            }
            catch (Exception ex) { ReplenishmentUi.Error(this, ex); }
        }
    }

    /// <summary>
    /// Replenishment rule of one product: supplier, method and its quantities, pack, lead and
    /// target days. Value holds the checked rule after OK.
    /// </summary>
    public sealed class ReplenishmentRuleWindow : Window
    {
        private readonly ComboBox _supplier = new ComboBox { MinHeight = 30, DisplayMemberPath = "Value", SelectedValuePath = "Key" };
        private readonly ComboBox _method = new ComboBox { MinHeight = 30, DisplayMemberPath = "Value", SelectedValuePath = "Key" };
        private readonly TextBox _code, _pack, _lead, _minimum, _maximum, _point, _batch, _target;
        private readonly CheckBox _enabled;
        private readonly long _productId;

        public ReplenishmentRuleWindow(ReplenishmentPlanRow row, List<Supplier> suppliers)
        {
            if (row == null) throw new InvalidOperationException(LocalizationService.T("Оберіть товар."));
            _productId = row.ProductId;
            var rule = row.Rule ?? new ReplenishmentRule { ProductId = row.ProductId };
            var items = new List<KeyValuePair<long?, string>> { new KeyValuePair<long?, string>(null, LocalizationService.T("Не вказано")) };
            items.AddRange((suppliers ?? new List<Supplier>()).Where(s => s.IsActive || s.Id == rule.SupplierId).Select(s => new KeyValuePair<long?, string>(s.Id, s.Name)));
            _supplier.ItemsSource = items;
            _supplier.SelectedValue = rule.SupplierId;
            if (_supplier.SelectedIndex < 0) _supplier.SelectedIndex = 0;
            _method.ItemsSource = new[]
            {
                new KeyValuePair<string, string>("MinMax", LocalizationService.T("Мін/Макс")),
                new KeyValuePair<string, string>("ReorderPoint", LocalizationService.T("Точка замовлення")),
                new KeyValuePair<string, string>("DaysCover", LocalizationService.T("Запас на дні"))
            };
            _method.SelectedValue = rule.Method ?? "MinMax";
            _code = ReplenishmentUi.Input(rule.SupplierCode);
            _pack = Number(rule.PackSize); _lead = ReplenishmentUi.Input(rule.LeadDays.ToString(CultureInfo.InvariantCulture));
            _minimum = Number(rule.MinimumQuantity); _maximum = Number(rule.MaximumQuantity);
            _point = Number(rule.ReorderPoint); _batch = Number(rule.ReorderQuantity);
            _target = ReplenishmentUi.Input(rule.TargetDays.ToString(CultureInfo.InvariantCulture));
            _enabled = new CheckBox { Content = LocalizationService.T("Правило діє"), IsChecked = rule.IsEnabled, Margin = new Thickness(0, 4, 0, 8) };

            var body = new StackPanel();
            body.Children.Add(ModernWorkspaceUi.Text(row.InternalCode + " · " + row.ProductName, 15, true));
            ReplenishmentUi.Field(body, LocalizationService.T("Постачальник"), _supplier);
            ReplenishmentUi.Field(body, LocalizationService.T("Код у постачальника"), _code);
            ReplenishmentUi.Field(body, LocalizationService.T("Метод"), _method);
            ReplenishmentUi.Field(body, LocalizationService.T("Мінімум (Мін/Макс)"), _minimum);
            ReplenishmentUi.Field(body, LocalizationService.T("Максимум (Мін/Макс)"), _maximum);
            ReplenishmentUi.Field(body, LocalizationService.T("Точка замовлення"), _point);
            ReplenishmentUi.Field(body, LocalizationService.T("Фіксована партія"), _batch);
            ReplenishmentUi.Field(body, LocalizationService.T("Цільовий запас, днів"), _target);
            ReplenishmentUi.Field(body, LocalizationService.T("Упаковка, ") + row.UnitName, _pack);
            ReplenishmentUi.Field(body, LocalizationService.T("Термін поставки, днів"), _lead);
            body.Children.Add(_enabled);
            var ok = ReplenishmentUi.Button(LocalizationService.T("Зберегти"), Accept, true);
            var cancel = ReplenishmentUi.Button(LocalizationService.T("Скасувати"), () => DialogResult = false);
            cancel.IsCancel = true;
            CatalogDialog.Setup(this, "Правило поповнення", ModernWorkspaceUi.Scroll(body), 520, 760, cancel, ok);
        }

        public ReplenishmentRule Value { get; private set; }

        private static TextBox Number(decimal value) => ReplenishmentUi.Input(value.ToString("0.###", CultureInfo.InvariantCulture));

        private void Accept()
        {
            try
            {
                var rule = new ReplenishmentRule
                {
                    ProductId = _productId,
                    SupplierId = _supplier.SelectedValue as long?,
                    SupplierCode = (_code.Text ?? string.Empty).Trim(),
                    Method = _method.SelectedValue as string ?? "MinMax",
                    MinimumQuantity = ReplenishmentUi.Number(_minimum.Text, LocalizationService.T("Мінімум")),
                    MaximumQuantity = ReplenishmentUi.Number(_maximum.Text, LocalizationService.T("Максимум")),
                    ReorderPoint = ReplenishmentUi.Number(_point.Text, LocalizationService.T("Точка замовлення")),
                    ReorderQuantity = ReplenishmentUi.Number(_batch.Text, LocalizationService.T("Фіксована партія")),
                    TargetDays = ReplenishmentUi.Integer(_target.Text, LocalizationService.T("Цільовий запас")),
                    PackSize = ReplenishmentUi.Number(_pack.Text, LocalizationService.T("Упаковка")),
                    LeadDays = ReplenishmentUi.Integer(_lead.Text, LocalizationService.T("Термін поставки")),
                    IsEnabled = _enabled.IsChecked == true
                };
                ReplenishmentCalculator.ValidateRule(rule);
                Value = rule;
                DialogResult = true;
            }
            catch (Exception ex) { ReplenishmentUi.Error(this, ex); }
        }
    }
}
