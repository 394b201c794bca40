/*
 * Carries the data for importing from a Client-Shop database: options that choose what to import,
 * a preview of counts read from the source before a run, the result counters of a run with a
 * Ukrainian summary, and a row describing a logged past run. The preview and the result each build
 * their own display text from their numbers. Nothing here performs the import itself.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Models
{
    /// <summary>
    /// Every part is imported by default except sales history, which must be switched on
    /// explicitly.
    /// </summary>
    public sealed class ClientShopImportOptions
    {
        public bool ImportCatalogs { get; set; } = true;
        public bool ImportCounterparties { get; set; } = true;
        public bool ImportCurrentStock { get; set; } = true;
        public bool ImportCurrentCustomerDebt { get; set; } = true;
        public bool ImportPurchaseHistory { get; set; } = true;
        public bool ImportPriceHistory { get; set; } = true;
        public bool ImportSalesHistory { get; set; } = false;
    }

    public sealed class ClientShopImportPreview
    {
        public string SourcePath { get; set; }
        public string SourceType { get; set; }
        public string DatabasePath { get; set; }
        public DateTime? LatestSaleAt { get; set; }
        public DateTime? LatestPurchaseAt { get; set; }
        public int ProductCount { get; set; }
        public int CategoryCount { get; set; }
        public int BarcodeCount { get; set; }
        public int SupplierCount { get; set; }
        public int CustomerCount { get; set; }
        public int PurchaseSessionCount { get; set; }
        public int SaleCount { get; set; }
        public int SaleItemCount { get; set; }
        public int ProductWithStockCount { get; set; }
        public decimal TotalPositiveCustomerDebt { get; set; }
        public string GbakPath { get; set; }
        public string FirebirdClientLibraryPath { get; set; }

        /// <summary>
        /// Counts are formatted with thousands grouping in the current culture. The latest sale is
        /// shown as day.month.year hour:minute, or as a dash when it is unknown. The barcode, stock
        /// and sale item counts are kept in the object but are not part of this line.
        /// </summary>
        public string Summary => "Товарів: " + ProductCount.ToString("N0") +
            " · груп: " + CategoryCount.ToString("N0") +
            " · постачальників: " + SupplierCount.ToString("N0") +
            " · клієнтів: " + CustomerCount.ToString("N0") +
            " · сесій приходу: " + PurchaseSessionCount.ToString("N0") +
            " · чеків: " + SaleCount.ToString("N0") +
            " · останній продаж: " + (LatestSaleAt.HasValue ? LatestSaleAt.Value.ToString("dd.MM.yyyy HH:mm") : "—");
    }

    /// <summary>
    /// Counters filled while an import runs. Warnings is created together with the object and has
    /// no setter, so it is never null and callers add to it.
    /// </summary>
    public sealed class ClientShopImportResult
    {
        public long RunId { get; set; }
        public int CategoriesCreated { get; set; }
        public int CategoriesUpdated { get; set; }
        public int ProductsCreated { get; set; }
        public int ProductsUpdated { get; set; }
        public int BarcodesAdded { get; set; }
        public int SuppliersCreated { get; set; }
        public int SuppliersUpdated { get; set; }
        public int CustomersCreated { get; set; }
        public int CustomersUpdated { get; set; }
        public int StockAdjusted { get; set; }
        public int DebtsSynchronized { get; set; }
        public int PurchasesImported { get; set; }
        public int PurchaseSessionsImported { get; set; }
        public int PurchaseItemsImported { get; set; }
        public int PriceHistoryImported { get; set; }
        public int SalesImported { get; set; }
        public int SalesUpdated { get; set; }
        public int SaleItemsImported { get; set; }
        public int SkippedRows { get; set; }
        public string BackupPath { get; set; }
        public TimeSpan Duration { get; set; }
        public List<string> Warnings { get; } = new List<string>();

        /// <summary>
        /// Builds a multi-line summary from the product, barcode, supplier, customer, stock, debt,
        /// purchase and sale counters and the elapsed time as hours:minutes:seconds. When warnings
        /// exist, only their count is appended after a blank line, not their texts.
        /// </summary>
        public string ToDisplayText()
        {
            return "Синхронізацію Client-Shop завершено." + "\n" + "\n" +
                "Товари: +" + ProductsCreated + " / оновлено " + ProductsUpdated + "\n" +
                "Штрихкоди додано: " + BarcodesAdded + "\n" +
                "Постачальники: +" + SuppliersCreated + " / оновлено " + SuppliersUpdated + "\n" +
                "Клієнти: +" + CustomersCreated + " / оновлено " + CustomersUpdated + "\n" +
                "Залишки скориговано: " + StockAdjusted + "\n" +
                "Борги синхронізовано: " + DebtsSynchronized + "\n" +
                "Сесії приходу: " + PurchaseSessionsImported + " · позицій " + PurchaseItemsImported + "\n" +
                "Чеки продажів: " + SalesImported + " нових / " + SalesUpdated + " оновлено · позицій " + SaleItemsImported + "\n" +
                "Час: " + Duration.ToString(@"hh\:mm\:ss") + (Warnings.Count == 0 ? string.Empty : "\n" + "\n" + "Попереджень: " + Warnings.Count);
        }
    }

    /// <summary>
    /// One logged import run as listed in the run history. CompletedAt is nullable for runs that
    /// have no completion time.
    /// </summary>
    public sealed class ClientShopImportRunRow
    {
        public long Id { get; set; }
        public DateTime StartedAt { get; set; }
        public DateTime? CompletedAt { get; set; }
        public string SourceFile { get; set; }
        public string Status { get; set; }
        public string Summary { get; set; }
        public string BackupPath { get; set; }
    }
}
