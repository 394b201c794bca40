using System;
using Microsoft.Data.Sqlite;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Data;

public sealed class AuthRepository
{
    /// <summary>Вхід: активний користувач із правами або null, якщо логін чи PIN невірні.</summary>
    public User? Authenticate(string login, string pin)
    {
        using var c = Database.OpenConnection();
        return FindActiveUser(c, login, pin);
    }

    /// <summary>Перевірка PIN іншого користувача (підтвердження дії) без входу в програму.</summary>
    public User? VerifyPin(string login, string pin)
    {
        using var c = Database.OpenConnection();
        return FindActiveUser(c, login, pin);
    }

    private static User? FindActiveUser(SqliteConnection c, string login, string pin)
    {
        var wanted = (login ?? string.Empty).Trim();
        if (wanted.Length == 0 || string.IsNullOrEmpty(pin)) return null;
        long? id = null;
        string hash = null;
        using (var cmd = c.CreateCommand())
        {
            // Логін порівнюється без урахування регістру і для кирилиці (COLLATE NOCASE враховує лише ASCII).
            cmd.CommandText = "SELECT id,login,password_hash FROM users WHERE is_active=1;";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                if (!string.Equals(reader.GetString(1), wanted, StringComparison.OrdinalIgnoreCase)) continue;
                id = reader.GetInt64(0);
                hash = reader.GetString(2);
                break;
            }
        }
        if (id == null || !PasswordHasher.Verify(pin, hash)) return null;
        return new UserRepository().GetById(c, id.Value);
    }
}
