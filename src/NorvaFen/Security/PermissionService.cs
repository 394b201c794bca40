/*
 * Answers whether a user may use a key. Checks run in order: null user or blank key, then the
 * full-access roles, then an exact grant, and finally the implied view through the key's group.
 * HasAny succeeds if any one key passes. Demand turns a refusal into an exception carrying the
 * action text.
 */
using System;
using System.Linq;
using NorvaFen.Models;

namespace NorvaFen.Security
{
    /// <summary>
    /// Правило, яке застосовує кожен екран: головний Адмін і роль Admin можуть усе, інші — лише ключі з User.Permissions.
    /// Право дії в розділі відкриває перегляд цього розділу (*.view).
    /// </summary>
    public static class PermissionService
    {
        public static bool Has(User user, string permission)
        {
            if (user == null || string.IsNullOrWhiteSpace(permission))
                return false;
            if (user.IsSuperAdmin || string.Equals(user.RoleCode, "Admin", StringComparison.OrdinalIgnoreCase))
                return true;
            var granted = user.Permissions;
            if (granted == null || granted.Count == 0)
                return false;
            if (granted.Any(x => string.Equals(x, permission, StringComparison.OrdinalIgnoreCase)))
                return true;
            if (!permission.EndsWith(".view", StringComparison.OrdinalIgnoreCase))
                return false;
            var group = PermissionKeys.GroupOf(permission);
            // Example: a user granted only sales.create who asks for sales.view finds group Продаж
            // on both sides and passes. Granted keys unknown to the catalogue have a null group
            // and never match.
            return group != null && granted.Any(x => PermissionKeys.GroupOf(x) == group);
        }

        public static bool HasAny(User user, params string[] permissions)
        {
            return permissions != null && permissions.Any(x => Has(user, x));
        }

        public static void Demand(User user, string permission, string action)
        {
            if (!Has(user, permission))
                throw new UnauthorizedAccessException("Недостатньо прав: " + action + ".");
        }
    }
}
