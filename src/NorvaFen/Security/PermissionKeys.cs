/*
 * Defines the fixed catalogue of permission keys, each with a menu group and a display title, and
 * builds key sets from it. AllKeys and GuestPermissions create new case-insensitive sets on every
 * call, so callers can change the result without touching the catalogue. GroupOf maps a key back
 * to its group. PermissionService uses that mapping so that any granted action in a group also
 * opens the group's view key. Group strings are compared exactly, so entries of one group must
 * spell it identically for that rule to link them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorvaFen.Security
{
    /// <summary>
    /// One permission: the key checked in code, the menu group it belongs to and the title shown to
    /// users. The constructor stores its arguments as given, with no null or format checks.
    /// </summary>
    public sealed class PermissionDefinition
    {
        public PermissionDefinition(string key, string group, string title)
        {
            Key = key;
            Group = group;
            Title = title;
        }

        public string Key { get; }
        public string Group { get; }
        public string Title { get; }
    }

    /// <summary>
    /// Усі ключі прав, які перевіряє програма. Group — розділ меню; право дії в розділі відкриває і перегляд розділу.
    /// </summary>
    public static class PermissionKeys
    {
        /// <summary>
        /// Lookups scan this list in order, and GroupOf takes the first entry whose key matches
        /// ignoring case, so a repeated key would always resolve to its earlier group. Each of the
        /// ten groups here has exactly one .view key (Продаж has sales.view, for example), and the
        /// implied-view rule relies on that key.
        /// </summary>
        public static readonly List<PermissionDefinition> All = new List<PermissionDefinition>
        {
            new PermissionDefinition("sales.view", "Продаж", "Перегляд продажів"),
            new PermissionDefinition("sales.create", "Продаж", "Проведення продажу"),
            new PermissionDefinition("sales.discount", "Продаж", "Ручна знижка"),
            new PermissionDefinition("sales.debt", "Продаж", "Продаж у борг"),
            new PermissionDefinition("sales.return", "Продаж", "Повернення товару"),
            new PermissionDefinition("sales.change_payment", "Продаж", "Зміна типу оплати"),
            new PermissionDefinition("sales.negative_stock_override", "Продаж", "Підтвердження продажу понад залишок"),
            new PermissionDefinition("sales.negative_stock_configure", "Продаж", "Налаштування контролю залишків"),
            new PermissionDefinition("products.view", "Товари / Склад", "Перегляд товарів"),
            new PermissionDefinition("products.edit", "Товари / Склад", "Створення та редагування товарів"),
            new PermissionDefinition("categories.manage", "Товари / Склад", "Керування категоріями"),
            new PermissionDefinition("products.excel_export", "Товари / Склад", "Експорт товарів у Excel"),
            new PermissionDefinition("products.excel_import", "Товари / Склад", "Імпорт товарів з Excel"),
            new PermissionDefinition("purchases.view", "Закупівлі", "Перегляд закупівель"),
            new PermissionDefinition("purchases.edit", "Закупівлі", "Створення та редагування закупівель"),
            new PermissionDefinition("purchases.post", "Закупівлі", "Проведення закупівель"),
            new PermissionDefinition("purchases.unpost", "Закупівлі", "Скасування проведення закупівель"),
            new PermissionDefinition("suppliers.manage", "Закупівлі", "Керування постачальниками"),
            new PermissionDefinition("inventory.view", "Списання / Інвентаризація", "Перегляд списань та інвентаризацій"),
            new PermissionDefinition("writeoff.create", "Списання / Інвентаризація", "Створення списань"),
            new PermissionDefinition("writeoff.edit", "Списання / Інвентаризація", "Редагування списань"),
            new PermissionDefinition("inventory.count", "Списання / Інвентаризація", "Інвентаризація"),
            new PermissionDefinition("customers.view", "Клієнти та борги", "Перегляд клієнтів"),
            new PermissionDefinition("customers.edit", "Клієнти та борги", "Створення та редагування клієнтів"),
            new PermissionDefinition("debt.payment", "Клієнти та борги", "Прийом оплати боргу"),
            new PermissionDefinition("debt.adjust", "Клієнти та борги", "Списання боргу"),
            new PermissionDefinition("finance.view", "Фінанси", "Перегляд каси"),
            new PermissionDefinition("cash.shift", "Фінанси", "Відкриття та закриття зміни"),
            new PermissionDefinition("cash.movement", "Фінанси", "Внесення та вилучення готівки"),
            new PermissionDefinition("cash.movement_edit", "Фінанси", "Виправлення касових операцій"),
            new PermissionDefinition("reports.view", "Звіти", "Перегляд звітів"),
            new PermissionDefinition("reports.export", "Звіти", "Експорт звітів"),
            new PermissionDefinition("prro.view", "ПРРО / CheckBox", "Перегляд ПРРО"),
            new PermissionDefinition("prro.manage", "ПРРО / CheckBox", "Керування ПРРО"),
            new PermissionDefinition("rro.minit400.view", "РРО MINI-T400", "Перегляд РРО MINI-T400ME"),
            new PermissionDefinition("rro.minit400.sync", "РРО MINI-T400", "Синхронізація товарів з MINI-T400ME"),
            new PermissionDefinition("rro.minit400.manage", "РРО MINI-T400", "Керування MINI-T400ME"),
            new PermissionDefinition("backups.view", "Дані", "Резервні копії"),
            new PermissionDefinition("data.transfer_export", "Дані", "Створення пакета перенесення"),
            new PermissionDefinition("data.transfer_restore", "Дані", "Відновлення з пакета перенесення"),
            new PermissionDefinition("migration.clientshop", "Дані", "Імпорт з Client-Shop"),
            new PermissionDefinition("migration.log", "Дані", "Журнал міграції")
        };

        /// <summary>
        /// Returns a new set of every catalogue key; membership ignores case, so SALES.VIEW and
        /// sales.view count as the same key.
        /// </summary>
        public static HashSet<string> AllKeys()
        {
            return new HashSet<string>(All.Select(x => x.Key), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Keeps keys ending in .view, using a case-sensitive suffix test, and drops backups.view.
        /// Against the current catalogue this gives nine read-only keys and no action key such as
        /// sales.create. The resulting set compares members ignoring case.
        /// </summary>
        public static HashSet<string> GuestPermissions()
        {
            return new HashSet<string>(All.Select(x => x.Key).Where(x => x.EndsWith(".view", StringComparison.Ordinal) && x != "backups.view"), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Finds a key's group ignoring case. It returns null for an unknown, empty or null key,
        /// and callers treat null as having no group.
        /// </summary>
        internal static string GroupOf(string key)
        {
            return All.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase))?.Group;
        }
    }
}
