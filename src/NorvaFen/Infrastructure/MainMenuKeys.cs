namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Ключі розділів головного меню: їх зберігає MainMenuSettingsService і читає MainWindow.ApplyMenuVisibility.
    /// Налаштування завжди видимі, тому їх тут немає.
    /// </summary>
    public static class MainMenuKeys
    {
        /// <summary>
        /// Each string is a key that saved menu settings refer to. Renaming one means previously
        /// saved entries for it no longer match.
        /// </summary>
        public static readonly string[] All =
        {
            "Dashboard",
            "Sales",
            "Purchases",
            "InventoryWriteOff",
            "Products",
            "Customers",
            "Finance",
            "Reports",
            "Modules",
            "Fiscal",
            "MiniT400"
        };
    }
}
