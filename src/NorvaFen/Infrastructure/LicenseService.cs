/*
 * Decides the application's license state and gates purchase writes. GetStatus reads the stored
 * token and checks it through LicenseTokenCodec, using public keys embedded in the assembly. It
 * then compares the license's computer ID with this machine's and requires a perpetual license,
 * mapping each outcome to Demo, Invalid, WrongComputer or Activated. Activate runs the same checks
 * but throws on failure, stores the token only when all checks pass, and re-reads it through
 * GetStatus. DemandPurchaseWrite asks GetStatus before each purchase write, so the license file is
 * re-validated on every call.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public sealed class LicenseService
    {
        /// <summary>
        /// Supplies the current machine's ID, which is compared with the license and copied into
        /// every returned status.
        /// </summary>
        private readonly ComputerIdentityService _computerIdentity = new ComputerIdentityService();

        public NorvafenLicenseStatus GetStatus()
        {
            // The ID is fetched before any file check so that Demo and Invalid statuses still show
            // the ID a user needs in order to request a key.
            string computerId = _computerIdentity.GetComputerId();
            // A missing license file means Demo, not Invalid; only a present but failing file
            // yields Invalid.
            if (!File.Exists(AppPaths.LicenseFilePath))
                return Demo(computerId, "Демонстраційний режим. Продажі та перегляд доступні, запис нових закупівель заблоковано.");

            try
            {
                NorvafenLicensePayload payload;
                string failure;
                string token = File.ReadAllText(AppPaths.LicenseFilePath, Encoding.UTF8);
                // TryValidate checks format, signature and canonical form. Its failure text
                // becomes the status message.
                if (!LicenseTokenCodec.TryValidate(token, ResolvePublicKey, out payload, out failure))
                {
                    return new NorvafenLicenseStatus
                    {
                        State = NorvafenLicenseState.Invalid,
                        ComputerId = computerId,
                        Message = failure,
                    };
                }

                // The comparison ignores case, because signing upper-cases the computer ID in the
                // canonical payload.
                if (!string.Equals(payload.ComputerId, computerId, StringComparison.OrdinalIgnoreCase))
                {
                    return new NorvafenLicenseStatus
                    {
                        State = NorvafenLicenseState.WrongComputer,
                        ComputerId = computerId,
                        License = payload,
                        Message = "Ліцензію видано для іншого комп’ютера. Дані магазину не пошкоджені; надішліть розробнику новий Computer ID.",
                    };
                }

                // A validly signed but non-perpetual license is still Invalid; the payload is
                // attached so its details can be shown.
                if (!payload.Perpetual)
                {
                    return new NorvafenLicenseStatus
                    {
                        State = NorvafenLicenseState.Invalid,
                        ComputerId = computerId,
                        License = payload,
                        Message = "Ця збірка підтримує лише безстрокові ліцензії.",
                    };
                }

                return new NorvafenLicenseStatus
                {
                    State = NorvafenLicenseState.Activated,
                    ComputerId = computerId,
                    License = payload,
                    Message = "NorvaFen повністю активовано. Усі функції, модулі та майбутні оновлення доступні безстроково для цього комп’ютера.",
                };
            }
            catch (Exception ex)
            {
                return new NorvafenLicenseStatus
                {
                    State = NorvafenLicenseState.Invalid,
                    ComputerId = computerId,
                    Message = "Не вдалося прочитати ліцензію: " + ex.Message,
                };
            }
        }

        /// <summary>
        /// Applies the same three checks as GetStatus, but as exceptions. Nothing is written to
        /// disk unless every check passes.
        /// </summary>
        public NorvafenLicenseStatus Activate(string token)
        {
            string computerId = _computerIdentity.GetComputerId();
            NorvafenLicensePayload payload;
            string failure;
            if (!LicenseTokenCodec.TryValidate(token, ResolvePublicKey, out payload, out failure))
                throw new InvalidOperationException(failure);

            if (!string.Equals(payload.ComputerId, computerId, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Ключ створено для іншого Computer ID. Поточний ID: " + computerId);

            if (!payload.Perpetual)
                throw new InvalidOperationException("NorvaFen приймає лише безстрокові ліцензії.");

            // Strips whitespace the same way the codec does before validating. A key pasted across
            // several lines is therefore stored as one line, exactly as it was validated.
            string normalized = new string((token ?? string.Empty).Where(ch => !char.IsWhiteSpace(ch)).ToArray());
            string tempPath = AppPaths.LicenseFilePath + ".tmp";
            // The token is written to a temp file first, so a failed write cannot corrupt an
            // existing license file.
            File.WriteAllText(tempPath, normalized, new UTF8Encoding(false));
            if (File.Exists(AppPaths.LicenseFilePath))
            {
                // If File.Replace fails, the code overwrites by copying and then removes the temp
                // file.
                try { File.Replace(tempPath, AppPaths.LicenseFilePath, null); }
                catch { File.Copy(tempPath, AppPaths.LicenseFilePath, true); File.Delete(tempPath); }
            }
            else File.Move(tempPath, AppPaths.LicenseFilePath);
            // Re-reads from disk, so the returned status reflects the file that was actually
            // stored.
            return GetStatus();
        }

        public NorvafenLicenseStatus ActivateFromFile(string path)
        {
            // A blank path is rejected early with the same FileNotFoundException as a missing
            // file.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                throw new FileNotFoundException("Файл ліцензії не знайдено.", path);
            return Activate(File.ReadAllText(path, Encoding.UTF8));
        }

        public void RemoveLicense()
        {
            // After deletion, GetStatus reports Demo.
            if (File.Exists(AppPaths.LicenseFilePath))
                File.Delete(AppPaths.LicenseFilePath);
        }

        public void DemandPurchaseWrite()
        {
            // Automated test runs skip the license check entirely.
            if (Database.IsAutomatedTestContext)
                return;

            NorvafenLicenseStatus status = GetStatus();
            // Whether writing is allowed is decided by the status's CanWritePurchases. When it is
            // false, the status message is appended so the user sees the underlying reason.
            if (status.CanWritePurchases)
                return;

            throw new InvalidOperationException(
                "Запис закупівель недоступний у демонстраційному режимі.\n\n" +
                "Продажі, товари, пошук, звіти та перегляд наявних даних продовжують працювати. " +
                "Для активації відкрийте «Налаштування → Ліцензія», скопіюйте Computer ID та введіть отриманий ключ.\n\n" +
                status.Message);
        }

        private static NorvafenLicenseStatus Demo(string computerId, string message)
        {
            return new NorvafenLicenseStatus { State = NorvafenLicenseState.Demo, ComputerId = computerId, Message = message };
        }

        /// <summary>
        /// Maps the key ID from a token to an embedded public-key resource. Only the current and
        /// emergency IDs are known; any other ID returns null, which TryValidate reports as an
        /// unknown issuer. A known ID whose resource is absent throws.
        /// </summary>
        private static string ResolvePublicKey(string keyId)
        {
            string resourceName;
            if (string.Equals(keyId, LicenseTokenCodec.CurrentKeyId, StringComparison.Ordinal))
                resourceName = "NorvaFen.LicensePublicKey.2026-01.xml";
            else if (string.Equals(keyId, LicenseTokenCodec.EmergencyKeyId, StringComparison.Ordinal))
                resourceName = "NorvaFen.LicensePublicKey.Emergency.2026-01.xml";
            else
                return null;

            Assembly assembly = Assembly.GetExecutingAssembly();
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                    throw new InvalidOperationException("Публічний ключ ліцензування не вбудовано в програму.");
                // The reader detects byte order marks, so the XML can be read whether or not it
                // was saved with one.
                using (var reader = new StreamReader(stream, Encoding.UTF8, true))
                    return reader.ReadToEnd();
            }
        }
    }
}
