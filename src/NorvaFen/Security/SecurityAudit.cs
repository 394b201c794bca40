/*
 * Records each login event twice: first as a line in the security log file with local time, then
 * as an audit_log row with UTC time. Each write has its own try block, so a failing file write
 * does not stop the database row. A successful login also sets the user's last_login_at in the
 * same command.
 */
using System;
using System.IO;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Security
{
    /// <summary>
    /// Записує входи та невдалі спроби в audit_log і security.log. Ніколи не зупиняє вхід через помилку журналу.
    /// </summary>
    public static class SecurityAudit
    {
        public static void LoginSuccess(User user)
        {
            if (user == null)
                return;
            Write(user.Id, "LoginSuccess", user.Id, "login=" + user.Login, "UPDATE users SET last_login_at=@now WHERE id=@id;");
        }

        public static void LoginFailure(string login, int failures, TimeSpan? lockout)
        {
            // Builds text such as login=cashier1; failures=3; lockout=90s. The login is trimmed
            // and null becomes empty. The lockout is cut to whole seconds, so 90.9 s shows as 90s,
            // and the lockout part is omitted when none is given.
            var details = "login=" + (login ?? string.Empty).Trim() + "; failures=" + failures +
                          (lockout.HasValue ? "; lockout=" + (int)lockout.Value.TotalSeconds + "s" : string.Empty);
            Write(null, "LoginFailure", null, details, null);
        }

        private static void Write(long? userId, string action, long? entityId, string details, string extraSql)
        {
            var now = DateTime.UtcNow.ToString("o");
            try { File.AppendAllText(AppPaths.SecurityLogPath, DateTime.Now.ToString("O") + " [" + action + "] " + details + Environment.NewLine); } catch { }
            try
            {
                using (var connection = Database.OpenConnection())
                using (var command = connection.CreateCommand())
                {
                    // Any extra SQL runs in the same command after the insert and shares its
                    // parameters. @id is bound to the user id so the last_login_at update targets
                    // that user, and @now gives both statements the same timestamp.
                    command.CommandText = "INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at) VALUES(@user,@action,'User',@entity,@details,@now);" + (extraSql ?? string.Empty);
                    command.Parameters.AddWithValue("@user", (object)userId ?? DBNull.Value);
                    command.Parameters.AddWithValue("@action", action);
                    command.Parameters.AddWithValue("@entity", (object)entityId ?? DBNull.Value);
                    command.Parameters.AddWithValue("@details", details);
                    command.Parameters.AddWithValue("@now", now);
                    command.Parameters.AddWithValue("@id", (object)userId ?? DBNull.Value);
                    command.ExecuteNonQuery();
                }
            }
            catch
            {
            }
        }
    }
}
