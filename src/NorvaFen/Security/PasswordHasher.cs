/*
 * PIN hashing with PBKDF2 through Rfc2898DeriveBytes. Hash makes a random 16-byte salt and a
 * 32-byte key and stores both in the "pbkdf2$iterations$salt$hash" text. Verify reads the
 * iteration count and salt back from that text, so stored hashes still verify after the Iterations
 * constant changes. Malformed text makes Verify return false instead of throwing.
 */
using System;
using System.Security.Cryptography;

namespace NorvaFen.Security
{
    /// <summary>
    /// PIN-коди зберігаються лише як PBKDF2-хеш із сіллю: "pbkdf2$ітерації$сіль$хеш".
    /// </summary>
    public static class PasswordHasher
    {
        /// <summary>
        /// Applies only to new hashes; verification uses the count saved in each stored string.
        /// </summary>
        private const int Iterations = 20000;

        public static string Hash(string pin)
        {
            // A new random salt for every call, so the same PIN hashes to different strings.
            var salt = new byte[16];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(salt);
            return "pbkdf2$" + Iterations + "$" + Convert.ToBase64String(salt) + "$" + Convert.ToBase64String(Derive(pin, salt, Iterations));
        }

        public static bool Verify(string pin, string storedHash)
        {
            var parts = (storedHash ?? string.Empty).Split('$');
            // Anything other than exactly four parts with the "pbkdf2" prefix and an integer count
            // is rejected before any derivation runs.
            if (parts.Length != 4 || parts[0] != "pbkdf2" || !int.TryParse(parts[1], out var iterations))
                return false;
            try
            {
                var expected = Convert.FromBase64String(parts[3]);
                var actual = Derive(pin, Convert.FromBase64String(parts[2]), iterations);
                // Folds a length mismatch into diff, then ORs the XOR of every byte pair with no
                // early exit, so comparison time does not reveal where the first mismatch is.
                var diff = expected.Length ^ actual.Length;
                for (var i = 0; i < expected.Length && i < actual.Length; i++)
                    diff |= expected[i] ^ actual[i];
                return diff == 0;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        private static byte[] Derive(string pin, byte[] salt, int iterations)
        {
            // A null PIN is hashed as the empty string; the 32-byte length matches what Hash
            // stores.
            using (var pbkdf2 = new Rfc2898DeriveBytes(pin ?? string.Empty, salt, iterations))
                return pbkdf2.GetBytes(32);
        }
    }
}
