/*
 * A user record with display helpers: role and active-state labels pass through
 * LocalizationService.T.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using NorvaFen.Infrastructure;

namespace NorvaFen.Models
{
    public sealed class User
    {
        public long Id { get; set; }
        public string Login { get; set; }
        public string DisplayName { get; set; }
        public string RoleName { get; set; }
        public string RoleCode { get; set; }
        public bool IsActive { get; set; }
        public bool IsSuperAdmin { get; set; }
        public string LastLoginAtText { get; set; }
        /// <summary>
        /// A super admin shows the super-admin label whatever RoleName holds.
        /// </summary>
        public string RoleDisplay => LocalizationService.T(IsSuperAdmin ? "Головний Адмін" : RoleName);
        public string ActiveDisplay => LocalizationService.T(IsActive ? "Активний" : "Вимкнений");
        /// <summary>
        /// Starts as an empty set, so membership checks work before any permissions are assigned.
        /// </summary>
        public HashSet<string> Permissions { get; set; } = new HashSet<string>();
    }
}
