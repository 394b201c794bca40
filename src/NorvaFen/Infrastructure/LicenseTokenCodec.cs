/*
 * Creates and verifies license tokens of the form prefix.payload.signature, with base64url payload
 * and signature parts. The payload is a canonical text block of exactly ten newline-terminated
 * key=value lines. CreateToken builds that text and signs its UTF-8 bytes with RSA and SHA-256.
 * TryValidate reverses the process: it strips whitespace, splits and decodes the parts, parses the
 * fields, resolves a public key from the parsed key ID, verifies the signature over the raw bytes,
 * and finally requires that the payload equals its own canonical rebuild.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public static class LicenseTokenCodec
    {
        public const string TokenPrefix = "NORVAFEN-LIC1";
        public const string CurrentKeyId = "norvafen-rsa-2026-01";
        public const string EmergencyKeyId = "norvafen-emergency-rsa-2026-01";
        /// <summary>
        /// The limit is 16384 characters, measured after whitespace is stripped.
        /// </summary>
        private const int MaximumTokenLength = 16 * 1024;

        public static string CreateToken(NorvafenLicensePayload license, string privateKeyXml)
        {
            if (string.IsNullOrWhiteSpace(privateKeyXml))
                throw new InvalidOperationException("Приватний ключ видавця відсутній.");
            string payload = BuildCanonicalPayload(license);
            byte[] payloadBytes = Encoding.UTF8.GetBytes(payload);
            byte[] signature;
            // FromXmlString replaces the generated key, so the signature length follows the key in
            // the XML, not the constructor size.
            using (var rsa = new RSACryptoServiceProvider(3072))
            {
                // Keeps the imported key from being saved into a machine key container.
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(privateKeyXml);
                signature = rsa.SignData(payloadBytes, CryptoConfig.MapNameToOID("SHA256"));
            }
            return TokenPrefix + "." + Base64UrlEncode(payloadBytes) + "." + Base64UrlEncode(signature);
        }

        /// <summary>
        /// Returns false with a readable error for malformed, unsigned or non-canonical tokens.
        /// Exceptions outside the filtered types still propagate to the caller.
        /// </summary>
        public static bool TryValidate(string token, Func<string, string> publicKeyResolver, out NorvafenLicensePayload license, out string error)
        {
            license = null;
            error = string.Empty;
            try
            {
                string normalized = NormalizeToken(token);
                if (normalized.Length == 0) { error = "Ключ ліцензії порожній."; return false; }
                if (normalized.Length > MaximumTokenLength) { error = "Ключ ліцензії має неприпустиму довжину."; return false; }
                // The base64url alphabet has no '.', so a valid token splits into exactly three
                // parts.
                string[] parts = normalized.Split('.');
                if (parts.Length != 3 || !string.Equals(parts[0], TokenPrefix, StringComparison.Ordinal))
                {
                    error = "Невідомий формат ключа ліцензії.";
                    return false;
                }

                byte[] payloadBytes = Base64UrlDecode(parts[1]);
                byte[] signature = Base64UrlDecode(parts[2]);
                // A signature of 128 to 1024 bytes covers RSA keys from 1024 to 8192 bits. The
                // payload size is capped before any parsing.
                if (payloadBytes.Length > 8192 || signature.Length < 128 || signature.Length > 1024)
                {
                    error = "Структура ключа ліцензії пошкоджена.";
                    return false;
                }
                // Strict UTF-8 throws DecoderFallbackException on invalid bytes instead of
                // substituting characters; the catch below handles it.
                string payload = new UTF8Encoding(false, true).GetString(payloadBytes);
                // The payload is parsed before verification because its keyId chooses the public
                // key.
                NorvafenLicensePayload parsed = ParsePayload(payload);

                string publicKey = publicKeyResolver == null ? null : publicKeyResolver(parsed.KeyId);
                if (string.IsNullOrWhiteSpace(publicKey))
                {
                    error = "Цей ключ підписаний невідомим ключем видавця. Оновіть NorvaFen або зверніться до розробника.";
                    return false;
                }
                bool verified;
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(publicKey);
                    // Verification runs over the exact received bytes, not over a rebuilt string.
                    verified = rsa.VerifyData(payloadBytes, CryptoConfig.MapNameToOID("SHA256"), signature);
                }
                if (!verified)
                {
                    error = "Цифровий підпис ключа не пройшов перевірку. Ключ змінено або пошкоджено.";
                    return false;
                }
                // Rejects signed payloads that parse but are not in canonical form. For example, a
                // lowercase computerId, reordered lines or unsorted modules would fail here even
                // with a valid signature.
                if (!string.Equals(payload, BuildCanonicalPayload(parsed), StringComparison.Ordinal))
                {
                    error = "Ключ має неканонічний або несумісний формат.";
                    return false;
                }

                license = parsed;
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException || ex is ArgumentException || ex is DecoderFallbackException)
            {
                error = "Ключ ліцензії пошкоджено: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Validates required fields, then emits the ten fields in a fixed order, each ending with
        /// "\n". CreateToken and TryValidate both rely on this exact text.
        /// </summary>
        public static string BuildCanonicalPayload(NorvafenLicensePayload license)
        {
            if (license == null) throw new ArgumentNullException("license");
            if (license.FormatVersion != 1) throw new InvalidOperationException("Підтримується лише формат ліцензії 1.");
            if (string.IsNullOrWhiteSpace(license.KeyId)) throw new InvalidOperationException("Не вказано ідентифікатор ключа видавця.");
            if (string.IsNullOrWhiteSpace(license.LicenseId)) throw new InvalidOperationException("Не вказано номер ліцензії.");
            if (string.IsNullOrWhiteSpace(license.ComputerId)) throw new InvalidOperationException("Не вказано Computer ID.");
            if (license.IssuedOn == DateTime.MinValue) throw new InvalidOperationException("Не вказано дату видачі ліцензії.");

            // Module names are trimmed, de-duplicated ignoring case (the first spelling is kept)
            // and sorted. For example, "b, a,A" becomes "a,b".
            string modules = string.Join(",", (license.Modules ?? string.Empty)
                .Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase));

            // Free text such as the customer name, edition and modules is base64url-encoded so it
            // cannot inject '\n' or '='. The IDs go through StrictValue instead. Dates keep only
            // the day.
            return "format=1" + "\n" +
                "keyId=" + StrictValue(license.KeyId, "KeyId") + "\n" +
                "licenseId=" + StrictValue(license.LicenseId, "LicenseId") + "\n" +
                "computerId=" + StrictValue(license.ComputerId.ToUpperInvariant(), "ComputerId") + "\n" +
                "customer64=" + Base64UrlEncode(Encoding.UTF8.GetBytes(license.CustomerName ?? string.Empty)) + "\n" +
                "edition64=" + Base64UrlEncode(Encoding.UTF8.GetBytes(license.Edition ?? "Full")) + "\n" +
                "issuedOn=" + license.IssuedOn.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "\n" +
                "updatesUntil=" + (license.UpdatesUntil.HasValue ? license.UpdatesUntil.Value.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : string.Empty) + "\n" +
                "perpetual=" + (license.Perpetual ? "1" : "0") + "\n" +
                "modules64=" + Base64UrlEncode(Encoding.UTF8.GetBytes(modules)) + "\n";
        }

        /// <summary>
        /// Splits on '\n' and drops empty entries, so the trailing newline is harmless. Each line
        /// splits at its first '='. A repeated key throws.
        /// </summary>
        private static NorvafenLicensePayload ParsePayload(string payload)
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string line in payload.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int separator = line.IndexOf('=');
                if (separator <= 0) throw new FormatException("Некоректний рядок даних ліцензії.");
                string key = line.Substring(0, separator);
                if (values.ContainsKey(key)) throw new FormatException("Поле ліцензії повторюється: " + key);
                values[key] = line.Substring(separator + 1);
            }
            // Exactly ten distinct keys are required. Each is then fetched through Required, so an
            // unknown key means some required key is missing and parsing throws.
            if (values.Count != 10)
                throw new FormatException("Ліцензія містить невідомі або відсутні поля.");

            string Required(string key)
            {
                string value;
                if (!values.TryGetValue(key, out value)) throw new FormatException("У ліцензії немає поля " + key + ".");
                return value;
            }
            if (Required("format") != "1") throw new FormatException("Версія формату ліцензії не підтримується.");
            // ParseExact accepts only the yyyy-MM-dd form. Other input throws FormatException,
            // which TryValidate catches.
            DateTime issued = DateTime.ParseExact(Required("issuedOn"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None);
            DateTime? until = null;
            string untilText = Required("updatesUntil");
            // An empty updatesUntil value means no end date, matching how BuildCanonicalPayload
            // writes null.
            if (untilText.Length > 0)
                until = DateTime.ParseExact(untilText, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None);
            string perpetual = Required("perpetual");
            // Only "0" or "1" are accepted, so the canonical rebuild can reproduce the value
            // exactly.
            if (perpetual != "0" && perpetual != "1") throw new FormatException("Некоректний тип ліцензії.");
            return new NorvafenLicensePayload
            {
                FormatVersion = 1,
                KeyId = Required("keyId"),
                LicenseId = Required("licenseId"),
                ComputerId = Required("computerId"),
                CustomerName = Encoding.UTF8.GetString(Base64UrlDecode(Required("customer64"))),
                Edition = Encoding.UTF8.GetString(Base64UrlDecode(Required("edition64"))),
                IssuedOn = issued,
                UpdatesUntil = until,
                Perpetual = perpetual == "1",
                Modules = Encoding.UTF8.GetString(Base64UrlDecode(Required("modules64"))),
            };
        }

        /// <summary>
        /// Trims the value and requires 1 to 160 characters with no CR, LF, '=' or control
        /// characters. For example, " X1" would be written as "X1", so a token signed with the
        /// untrimmed form fails the canonical check.
        /// </summary>
        private static string StrictValue(string value, string name)
        {
            value = (value ?? string.Empty).Trim();
            if (value.Length == 0 || value.Length > 160 || value.Any(ch => ch == '\r' || ch == '\n' || ch == '=' || char.IsControl(ch)))
                throw new InvalidOperationException(name + " має неприпустиме значення.");
            return value;
        }

        private static string NormalizeToken(string token) { return new string((token ?? string.Empty).Where(ch => !char.IsWhiteSpace(ch)).ToArray()); }

        public static string Base64UrlEncode(byte[] value)
        {
            // Standard Base64 with the '=' padding removed, '+' replaced by '-' and '/' replaced
            // by '_'.
            return Convert.ToBase64String(value ?? new byte[0]).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static byte[] Base64UrlDecode(string value)
        {
            string text = (value ?? string.Empty).Replace('-', '+').Replace('_', '/');
            // Restores the padding that encoding removed. For example, a 6-character input has 6 %
            // 4 = 2, so it gets "==" to reach 8 characters. A remainder of 1 can never come from
            // Base64, so it throws.
            if (text.Length % 4 == 2) text += "==";
            else if (text.Length % 4 == 3) text += "=";
            else if (text.Length % 4 == 1) throw new FormatException("Некоректний Base64Url.");
            return Convert.FromBase64String(text);
        }
    }
}
