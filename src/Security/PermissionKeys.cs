using System;
using System.Collections.Generic;
using System.Linq;

namespace OutPOSt.Security
{
    public sealed class PermissionDefinition
    {
        public PermissionDefinition(string key, string group, string title) { Key = key; Group = group; Title = title; }
        public string Key { get; private set; }
        public string Group { get; private set; }
        public string Title { get; private set; }
    }

    /// <summary>
    /// Every permission key the program checks, with its group and title (Ukrainian texts are the
    /// localization keys).
    /// </summary>
    public static class PermissionKeys
    {
        public static readonly IReadOnlyList<PermissionDefinition> All = new List<PermissionDefinition>
        {
            new PermissionDefinition("sales.view", "Продажі", "Перегляд продажів"),
            new PermissionDefinition("sales.create", "Продажі", "Створення продажу"),
            new PermissionDefinition("sales.return", "Продажі", "Повернення товару"),
            new PermissionDefinition("sales.change_payment", "Продажі", "Зміна способу оплати"),
            new PermissionDefinition("sales.discount", "Продажі", "Ручна знижка"),
            new PermissionDefinition("sales.debt", "Продажі", "Продаж у борг"),
            new PermissionDefinition("sales.negative_stock_override", "Продажі", "Підтвердження продажу без залишку"),
            new PermissionDefinition("sales.negative_stock_configure", "Продажі", "Налаштування продажу без залишку"),
            new PermissionDefinition("cash.shift", "Каса", "Відкриття та закриття зміни"),
            new PermissionDefinition("cash.movement", "Каса", "Внесення та вилучення готівки"),
            new PermissionDefinition("cash.movement_edit", "Каса", "Редагування касових операцій"),
            new PermissionDefinition("customers.edit", "Клієнти", "Редагування клієнтів"),
            new PermissionDefinition("debt.payment", "Клієнти", "Прийом оплати боргу"),
            new PermissionDefinition("debt.adjust", "Клієнти", "Коригування боргу"),
            new PermissionDefinition("purchases.view", "Закупівлі", "Перегляд закупівель"),
            new PermissionDefinition("purchases.edit", "Закупівлі", "Редагування закупівель"),
            new PermissionDefinition("purchases.post", "Закупівлі", "Проведення закупівель"),
            new PermissionDefinition("purchases.unpost", "Закупівлі", "Скасування проведення закупівель"),
            new PermissionDefinition("suppliers.manage", "Закупівлі", "Керування постачальниками"),
            new PermissionDefinition("products.view", "Товари", "Перегляд товарів"),
            new PermissionDefinition("products.edit", "Товари", "Редагування товарів"),
            new PermissionDefinition("categories.manage", "Товари", "Керування категоріями"),
            new PermissionDefinition("products.excel_export", "Товари", "Експорт товарів у Excel"),
            new PermissionDefinition("products.excel_import", "Товари", "Імпорт товарів з Excel"),
            new PermissionDefinition("inventory.view", "Склад", "Перегляд інвентаризацій"),
            new PermissionDefinition("inventory.count", "Склад", "Проведення інвентаризації"),
            new PermissionDefinition("inventory.cancel", "Склад", "Скасування інвентаризації"),
            new PermissionDefinition("writeoff.create", "Склад", "Створення списання"),
            new PermissionDefinition("writeoff.edit", "Склад", "Редагування списань"),
            new PermissionDefinition("reports.export", "Звіти", "Експорт звітів"),
            new PermissionDefinition("prro.view", "ПРРО", "Перегляд ПРРО"),
            new PermissionDefinition("prro.manage", "ПРРО", "Керування ПРРО"),
            new PermissionDefinition("eexcise.view", "Е-акциз", "Перегляд е-акцизу"),
            new PermissionDefinition("eexcise.manage", "Е-акциз", "Керування е-акцизом"),
            new PermissionDefinition("reserve.view", "Резервна каса", "Перегляд резервної каси"),
            new PermissionDefinition("reserve.review", "Резервна каса", "Розгляд даних резервної каси"),
            new PermissionDefinition("reserve.configure", "Резервна каса", "Налаштування резервної каси"),
            new PermissionDefinition("backups.view", "Дані", "Перегляд резервних копій"),
            new PermissionDefinition("backups.manage", "Дані", "Керування резервними копіями"),
            new PermissionDefinition("data.transfer_export", "Дані", "Створення пакета перенесення"),
            new PermissionDefinition("data.transfer_restore", "Дані", "Відновлення з пакета перенесення"),
            new PermissionDefinition("migration.clientshop", "Дані", "Імпорт з ClientShop")
        };

        private static readonly string[] Guest =
        {
            "sales.view", "sales.create", "products.view", "cash.shift"
        };

        public static HashSet<string> AllKeys()
        {
            return new HashSet<string>(All.Select(x => x.Key), StringComparer.Ordinal);
        }

        public static HashSet<string> GuestPermissions()
        {
            return new HashSet<string>(Guest, StringComparer.Ordinal);
        }
    }
}
