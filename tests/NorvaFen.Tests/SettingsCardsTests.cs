/*
 * Checks user permissions and deactivation, the database reset and the saved language, each
 * against a fresh TestData. The reset test confirms what survives ResetToCleanDatabase: its
 * backup, the saved language and the seeded admin, while documents are gone. The language test
 * needs the translation pack of the saved language, which TranslateInSavedLanguage installs in
 * LocalizationService's private static fields and puts back afterwards.
 */
using System;
using System.IO;
using System.Reflection;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;
using Xunit;

namespace NorvaFen.Tests
{
    public class SettingsCardsTests
    {
        [Fact]
        public void CustomUserHasExactlyItsPermissionsAndDeactivatedUserCannotLogIn()
        {
            using var data = new TestData();
            var auth = new AuthRepository();
            User admin = auth.Authenticate("Адмін", "0000");
            var users = new UserRepository();
            // A Custom user gets just the two listed permission keys, with PIN 4321.
            long id = users.Save(new User { Login = "Оксана", DisplayName = "Оксана", RoleCode = "Custom", IsActive = true }, "4321", new[] { "sales.create", "debt.payment" }, admin.Id);

            // Logs in with a lower-case login, so login matching ignores case.
            User cashier = auth.Authenticate("оксана", "4321");
            Assert.Equal(id, cashier.Id);
            Assert.True(PermissionService.Has(cashier, "sales.create"));
            Assert.True(PermissionService.Has(cashier, "debt.payment"));
            // sales.view is held though not in the saved list; sales.discount and purchases.view
            // are not.
            Assert.True(PermissionService.Has(cashier, "sales.view"));
            Assert.False(PermissionService.Has(cashier, "sales.discount"));
            Assert.False(PermissionService.Has(cashier, "purchases.view"));
            Assert.Throws<UnauthorizedAccessException>(() => PermissionService.Demand(cashier, "purchases.post", "проведення закупівлі"));

            // A guest built in memory with the guest permission set can view reports but not sell.
            var guest = new User { RoleCode = "Guest", IsActive = true, Permissions = PermissionKeys.GuestPermissions() };
            Assert.True(PermissionService.Has(guest, "reports.view"));
            Assert.False(PermissionService.Has(guest, "sales.create"));

            // After deactivation the same login and PIN return null.
            users.SetActive(id, false, admin.Id);
            Assert.Null(auth.Authenticate("Оксана", "4321"));
        }

        [Fact]
        public void ResetKeepsBackupAndSettingsAndLosesDocuments()
        {
            using var data = new TestData();
            User admin = new AuthRepository().Authenticate("Адмін", "0000");
            long productId = new ProductRepository().Save(new Product { InternalCode = "60001", Name = "До очистки", UnitName = "шт", RetailPrice = 3m, IsActive = true }, admin.Id, "Test");
            new LanguageSettingsService().Save(new LanguageSettings { LanguageCode = "ru" });

            // Returns the backup taken by the reset, checked below with VerifyBackup.
            BackupInfo backup = new DatabaseResetService().ResetToCleanDatabase(admin);

            Assert.Null(new ProductRepository().GetById(productId));
            Assert.Equal("ok", new BackupService().VerifyBackup(backup.FilePath));
            Assert.Equal("ru", new LanguageSettingsService().Load().LanguageCode);
            Assert.NotNull(new AuthRepository().Authenticate("Адмін", "0000"));
            // A user who is not a super admin is refused with UnauthorizedAccessException.
            Assert.Throws<UnauthorizedAccessException>(() => new DatabaseResetService().ResetToCleanDatabase(new User { Id = 2, IsSuperAdmin = false }));
        }

        [Fact]
        public void LanguageSavedAsEnglishIsLoadedAsEnglish()
        {
            // The language setting is saved and loaded without initializing the database; saved as
            // upper-case EN, the code comes back lower-cased.
            using var data = new TestData(initialize: false);
            new LanguageSettingsService().Save(new LanguageSettings { LanguageCode = "EN" });
            Assert.Equal("en", new LanguageSettingsService().Load().LanguageCode);
            Assert.Equal("Home", TranslateInSavedLanguage("Головна"));
            new LanguageSettingsService().Save(new LanguageSettings { LanguageCode = "ru" });
            Assert.Equal("Главная", TranslateInSavedLanguage("Головна"));
        }

        // App loads the saved pack with LocalizationService.Initialize, which also touches WPF's Application (not in
        // Mono): the test loads the pack with the same LoadPack and puts it where Initialize does.
        private static string TranslateInSavedLanguage(string text)
        {
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static;
            FieldInfo pack = typeof(LocalizationService).GetField("_pack", flags);
            FieldInfo code = typeof(LocalizationService).GetField("_languageCode", flags);
            // Both fields are captured first and restored in finally, so the static state other
            // tests see is unchanged even if translation throws.
            object oldPack = pack.GetValue(null), oldCode = code.GetValue(null);
            try
            {
                string language = new LanguageSettingsService().Load().LanguageCode;
                // LoadPack gets the code returned by Load, not the one passed to Save, so the
                // translation follows the stored setting.
                pack.SetValue(null, typeof(LocalizationService).GetMethod("LoadPack", flags).Invoke(null, new object[] { language }));
                code.SetValue(null, language);
                return LocalizationService.T(text);
            }
            finally
            {
                pack.SetValue(null, oldPack);
                code.SetValue(null, oldCode);
            }
        }
    }
}
