/*
 * Manages application users, their roles, their per-user permissions and their PIN hashes in
 * SQLite. Reads join users to roles. Only the single-user reads load effective permissions, and
 * they do so through LoadPermissions: Admin and the super admin get every key, Guest gets a fixed
 * set, and Custom gets its stored rows. Save and SetActive first check that the acting user is the
 * super admin, using the same connection they later write on. All of their writes, including an
 * audit_log entry, then run in one transaction, so a failure leaves neither the change nor its
 * audit record behind.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Data;

public sealed class UserRepository
{
    /// <summary>
    /// Lists users for display: the super admin first, then active users, then by name without
    /// regard to case, with id breaking ties. Permissions are not loaded here.
    /// </summary>
    public List<User> GetAll()
    {
        var result = new List<User>();
        using var c = Database.OpenConnection(); using var cmd = c.CreateCommand();
        cmd.CommandText = @"
SELECT u.id,u.login,u.display_name,r.name,COALESCE(r.code,''),u.is_active,COALESCE(u.is_super_admin,0),u.last_login_at
FROM users u JOIN roles r ON r.id=u.role_id
ORDER BY u.is_super_admin DESC,u.is_active DESC,u.display_name COLLATE NOCASE,u.id;";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // The stored UTC last-login time is shown as local "dd.MM.yyyy HH:mm", and "—" is
            // shown when it is absent or cannot be parsed.
            var lastText = reader.IsDBNull(7) ? string.Empty : reader.GetString(7);
            var last = DateTime.TryParse(lastText, null, DateTimeStyles.RoundtripKind, out var parsed)
                ? parsed.ToLocalTime().ToString("dd.MM.yyyy HH:mm") : "—";
            result.Add(new User
            {
                Id = reader.GetInt64(0),
                Login = reader.GetString(1),
                DisplayName = reader.GetString(2),
                RoleName = reader.GetString(3),
                RoleCode = reader.GetString(4),
                IsActive = reader.GetInt64(5) != 0,
                IsSuperAdmin = reader.GetInt64(6) != 0,
                LastLoginAtText = last
            });
        }
        return result;
    }

    public User? GetById(long id)
    {
        using var c = Database.OpenConnection();
        return GetById(c, id);
    }

    /// <summary>
    /// This overload takes the caller's connection so that Save and SetActive can run their lookups
    /// on the connection they later open a transaction on. It returns null when no user has the
    /// given id.
    /// </summary>
    internal User? GetById(SqliteConnection c, long id)
    {
        User? user = null;
        using var cmd = c.CreateCommand();
        cmd.CommandText = @"SELECT u.id,u.login,u.display_name,r.name,COALESCE(r.code,''),u.is_active,COALESCE(u.is_super_admin,0)
FROM users u JOIN roles r ON r.id=u.role_id WHERE u.id=@id LIMIT 1;";
        cmd.Parameters.AddWithValue("@id", id);
        using var reader = cmd.ExecuteReader();
        if (!reader.Read()) return null;
        user = new User
        {
            Id = reader.GetInt64(0),
            Login = reader.GetString(1),
            DisplayName = reader.GetString(2),
            RoleName = reader.GetString(3),
            RoleCode = reader.GetString(4),
            IsActive = reader.GetInt64(5) != 0,
            IsSuperAdmin = reader.GetInt64(6) != 0
        };
        LoadPermissions(c, user);
        return user;
    }

    /// <summary>
    /// Lists every known permission key, each marked allowed only if the user has a stored allowed
    /// row. With a null userId every item comes back unallowed. The role is not consulted, so an
    /// Admin with no rows also shows everything unallowed.
    /// </summary>
    public List<UserPermissionItem> GetPermissionItems(long? userId)
    {
        var allowed = new HashSet<string>();
        if (userId != null)
        {
            using var c = Database.OpenConnection(); using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT permission_key FROM user_permissions WHERE user_id=@id AND is_allowed=1;";
            cmd.Parameters.AddWithValue("@id", userId.Value);
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) allowed.Add(reader.GetString(0));
        }
        return PermissionKeys.All.Select(x => new UserPermissionItem { Key = x.Key, Group = x.Group, Title = x.Title, IsAllowed = allowed.Contains(x.Key) }).ToList();
    }

    /// <summary>
    /// Creates a user when user.Id is 0 and updates one otherwise, and returns the id. A new user's
    /// Id is written back into the passed object. Input checks run before any database access.
    /// </summary>
    public long Save(User user, string? newPin, IEnumerable<string> customPermissions, long actorUserId)
    {
        if (user == null) throw new ArgumentNullException(nameof(user));
        var login = (user.Login ?? string.Empty).Trim();
        if (login.Length < 1) throw new InvalidOperationException("Вкажіть логін користувача.");
        if (login.Length > 40) throw new InvalidOperationException("Логін занадто довгий.");
        if (string.IsNullOrWhiteSpace(user.DisplayName)) user.DisplayName = login;
        var role = NormalizeRole(user.RoleCode);
        // A new user must get a valid PIN. On an update the PIN is optional, and an empty one
        // keeps the existing hash, but a non-empty PIN must still be exactly 4 ASCII digits.
        if (user.Id == 0 && !IsValidPin(newPin)) throw new InvalidOperationException("PIN має складатися рівно з 4 цифр.");
        if (!string.IsNullOrEmpty(newPin) && !IsValidPin(newPin)) throw new InvalidOperationException("PIN має складатися рівно з 4 цифр.");

        using var c = Database.OpenConnection();
        var actor = GetById(c, actorUserId);
        if (actor == null || !actor.IsSuperAdmin) throw new UnauthorizedAccessException("Користувачами може керувати лише головний Адмін.");
        // On a create exceptId is 0, so the login is compared against every user. On an update the
        // user's own row is excluded, so keeping the same login or changing only its case is
        // allowed.
        if (LoginExists(c, login, user.Id)) throw new InvalidOperationException("Користувач з таким логіном уже існує.");
        var existing = user.Id == 0 ? null : GetById(c, user.Id);
        if (user.Id != 0 && existing == null) throw new InvalidOperationException("Користувача не знайдено.");
        var isCreate = user.Id == 0;
        var roleId = RoleId(c, role);
        var now = DateTime.UtcNow.ToString("o");
        // All the checks above run before the transaction begins, so the transaction covers only
        // the writes.
        using var tx = c.BeginTransaction();
        if (user.Id == 0)
        {
            using var ins = c.CreateCommand();
            ins.Transaction = tx;
            // New users are always created with is_super_admin 0, so this method cannot create
            // another super admin.
            ins.CommandText = @"INSERT INTO users(login,password_hash,display_name,role_id,is_active,is_super_admin,created_at)
VALUES(@login,@hash,@name,@role,@active,0,@now); SELECT last_insert_rowid();";
            ins.Parameters.AddWithValue("@login", login);
            ins.Parameters.AddWithValue("@hash", PasswordHasher.Hash(newPin!));
            ins.Parameters.AddWithValue("@name", user.DisplayName.Trim());
            ins.Parameters.AddWithValue("@role", roleId);
            ins.Parameters.AddWithValue("@active", user.IsActive ? 1 : 0);
            ins.Parameters.AddWithValue("@now", now);
            user.Id = Convert.ToInt64(ins.ExecuteScalar());
        }
        else
        {
            // The super admin is always kept an active Admin, whatever role and active flag the
            // caller sent.
            if (existing!.IsSuperAdmin) { role = "Admin"; roleId = RoleId(c, role); user.IsActive = true; }
            using var upd = c.CreateCommand();
            upd.Transaction = tx;
            upd.CommandText = "UPDATE users SET login=@login,display_name=@name,role_id=@role,is_active=@active WHERE id=@id;";
            upd.Parameters.AddWithValue("@login", login);
            upd.Parameters.AddWithValue("@name", user.DisplayName.Trim());
            upd.Parameters.AddWithValue("@role", roleId);
            upd.Parameters.AddWithValue("@active", user.IsActive ? 1 : 0);
            upd.Parameters.AddWithValue("@id", user.Id);
            upd.ExecuteNonQuery();
        }
        if (!isCreate && !string.IsNullOrEmpty(newPin))
        {
            using var pin = c.CreateCommand();
            pin.Transaction = tx;
            pin.CommandText = "UPDATE users SET password_hash=@hash WHERE id=@id;";
            pin.Parameters.AddWithValue("@hash", PasswordHasher.Hash(newPin));
            pin.Parameters.AddWithValue("@id", user.Id);
            pin.ExecuteNonQuery();
        }
        // Stored permission rows are always cleared first and rebuilt only for the Custom role, so
        // switching a user to Admin or Guest leaves no stale rows behind.
        using (var del = c.CreateCommand())
        {
            del.Transaction = tx;
            del.CommandText = "DELETE FROM user_permissions WHERE user_id=@id;";
            del.Parameters.AddWithValue("@id", user.Id);
            del.ExecuteNonQuery();
        }
        if (role == "Custom")
        {
            var valid = PermissionKeys.AllKeys();
            // Keys that are not in the known list are dropped and duplicates are inserted once. A
            // null list is treated as empty.
            foreach (var key in (customPermissions ?? Enumerable.Empty<string>()).Where(valid.Contains).Distinct())
            {
                using var ins = c.CreateCommand();
                ins.Transaction = tx;
                ins.CommandText = "INSERT INTO user_permissions(user_id,permission_key,is_allowed) VALUES(@id,@key,1);";
                ins.Parameters.AddWithValue("@id", user.Id);
                ins.Parameters.AddWithValue("@key", key);
                ins.ExecuteNonQuery();
            }
        }
        // The audit details record whether the PIN changed, never the PIN itself.
        AddAudit(c, tx, actorUserId, user.Id, isCreate ? "UserCreate" : "UserSave", "Логін=" + login + "; роль=" + role + "; активний=" + user.IsActive + (string.IsNullOrEmpty(newPin) ? "" : "; PIN змінено"), now);
        tx.Commit();
        return user.Id;
    }

    /// <summary>
    /// The super admin cannot be deactivated. The actor and target checks run before the
    /// transaction, and the update and its audit row commit together.
    /// </summary>
    public void SetActive(long userId, bool active, long actorUserId)
    {
        using var c = Database.OpenConnection();
        var actor = GetById(c, actorUserId);
        if (actor == null || !actor.IsSuperAdmin) throw new UnauthorizedAccessException("Користувачами може керувати лише головний Адмін.");
        var target = GetById(c, userId);
        if (target == null) throw new InvalidOperationException("Користувача не знайдено.");
        if (target.IsSuperAdmin) throw new InvalidOperationException("Головного Адміна не можна вимкнути.");
        using var tx = c.BeginTransaction();
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "UPDATE users SET is_active=@a WHERE id=@id;";
        cmd.Parameters.AddWithValue("@a", active ? 1 : 0);
        cmd.Parameters.AddWithValue("@id", userId);
        cmd.ExecuteNonQuery();
        AddAudit(c, tx, actorUserId, userId, "UserActive", active ? "Користувача увімкнено" : "Користувача вимкнено", DateTime.UtcNow.ToString("o"));
        tx.Commit();
    }

    /// <summary>
    /// Only the ASCII digits '0' to '9' count, so "0123" passes while "12a4" and "12345" fail.
    /// </summary>
    public static bool IsValidPin(string? pin) => !string.IsNullOrEmpty(pin) && pin.Length == 4 && pin.All(ch => ch >= '0' && ch <= '9');
    /// <summary>
    /// Matches without regard to case and returns a canonical code. Anything that is not Guest or
    /// Custom, including null, becomes "Admin": "custom" gives "Custom" and "Manager" gives
    /// "Admin".
    /// </summary>
    private static string NormalizeRole(string? role) => string.Equals(role, "Guest", StringComparison.OrdinalIgnoreCase) ? "Guest" : string.Equals(role, "Custom", StringComparison.OrdinalIgnoreCase) ? "Custom" : "Admin";
    private static long RoleId(SqliteConnection c, string code)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT id FROM roles WHERE code=@code LIMIT 1;";
        cmd.Parameters.AddWithValue("@code", code);
        return Convert.ToInt64(cmd.ExecuteScalar());
    }
    /// <summary>
    /// Compares logins in C# with an ordinal case-insensitive match, so "Admin" and "admin" count
    /// as the same login.
    /// </summary>
    private static bool LoginExists(SqliteConnection c, string login, long exceptId)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT id,login FROM users WHERE id<>@id;";
        cmd.Parameters.AddWithValue("@id", exceptId);
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) if (string.Equals(reader.GetString(1), login, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
    /// <summary>
    /// The Admin role code and the super admin flag both short-circuit to the full key set, and
    /// Guest gets the fixed guest set. Only other roles read the user_permissions rows.
    /// </summary>
    private static void LoadPermissions(SqliteConnection c, User? user)
    {
        if (user == null) return;
        if (user.IsSuperAdmin || string.Equals(user.RoleCode, "Admin", StringComparison.OrdinalIgnoreCase)) { user.Permissions = PermissionKeys.AllKeys(); return; }
        if (string.Equals(user.RoleCode, "Guest", StringComparison.OrdinalIgnoreCase)) { user.Permissions = PermissionKeys.GuestPermissions(); return; }
        user.Permissions = new HashSet<string>();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT permission_key FROM user_permissions WHERE user_id=@id AND is_allowed=1;";
        cmd.Parameters.AddWithValue("@id", user.Id);
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) user.Permissions.Add(reader.GetString(0));
    }
    /// <summary>
    /// Runs on the caller's transaction, so the audit row commits or rolls back together with the
    /// change it describes.
    /// </summary>
    private static void AddAudit(SqliteConnection c, SqliteTransaction tx, long actor, long target, string action, string details, string now)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at) VALUES(@u,@a,'User',@id,@d,@now);";
        cmd.Parameters.AddWithValue("@u", actor);
        cmd.Parameters.AddWithValue("@a", action);
        cmd.Parameters.AddWithValue("@id", target);
        cmd.Parameters.AddWithValue("@d", details);
        cmd.Parameters.AddWithValue("@now", now);
        cmd.ExecuteNonQuery();
    }
}
