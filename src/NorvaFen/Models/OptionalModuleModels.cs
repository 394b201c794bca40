/*
 * Models for optional modules: promotions with scope, discount type and validity period, and the
 * result of applying one. The file also holds customer groups, expiry-tracked inventory batches,
 * an analytics summary and per-product insight rows. Display properties build localized text on
 * each read from stored codes. Batch properties compare ExpiryDate with today's local date, so
 * their values change from day to day without any field changing.
 */
using System;

namespace NorvaFen.Models
{
    public sealed class Promotion
    {
        public long Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// With these defaults, a new promotion applies a percentage discount to all products until
        /// ScopeType or DiscountType is changed.
        /// </summary>
        public string ScopeType { get; set; } = "All";
        public long? ScopeId { get; set; }
        public string ScopeName { get; set; }
        public string DiscountType { get; set; } = "Percent";
        public decimal DiscountValue { get; set; }
        public decimal MinimumQuantity { get; set; } = 1;
        /// <summary>
        /// DateTime.Today is evaluated at construction, so the default start is the local date the
        /// object was created, with no time part.
        /// </summary>
        public DateTime StartsAt { get; set; } = DateTime.Today;
        public DateTime? EndsAt { get; set; }
        public long? CustomerGroupId { get; set; }
        public string CustomerGroupName { get; set; }
        public string PromoCode { get; set; }
        public bool IsActive { get; set; } = true;

        public string ScopeDisplay
        {
            get
            {
                // Any ScopeType other than "All" or "Category" shows as a product scope, and a
                // missing ScopeName shows as a dash. The name is joined into the text before T is
                // called, so the whole string, name included, is passed as the key.
                return NorvaFen.Infrastructure.LocalizationService.T(
                    ScopeType == "All" ? "Усі товари"
                    : ScopeType == "Category" ? "Група: " + (ScopeName ?? "—")
                    : "Товар: " + (ScopeName ?? "—"));
            }
        }

        public string DiscountDisplay
        {
            get
            {
                // "Percent" shows up to two decimals with a percent sign, so 12.5 gives "12.5%".
                // "Amount" shows a minus sign with an N2 value, and any other type is shown as a
                // fixed price. These numbers use the thread's current culture, while PeriodDisplay
                // uses LocalizationService.CurrentCulture.
                return NorvaFen.Infrastructure.LocalizationService.T(
                    DiscountType == "Percent" ? DiscountValue.ToString("0.##") + "%"
                    : DiscountType == "Amount" ? "−" + DiscountValue.ToString("N2") + " грн"
                    : "ціна " + DiscountValue.ToString("N2") + " грн");
            }
        }

        public string PeriodDisplay
        {
            get
            {
                return StartsAt.ToString("d", NorvaFen.Infrastructure.LocalizationService.CurrentCulture)
                    + " — "
                    + (EndsAt.HasValue
                        ? EndsAt.Value.ToString("d", NorvaFen.Infrastructure.LocalizationService.CurrentCulture)
                        : NorvaFen.Infrastructure.LocalizationService.T("без завершення"));
            }
        }
    }

    public sealed class PromotionResult
    {
        public long PromotionId { get; set; }
        public string PromotionName { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal FinalUnitPrice { get; set; }
    }

    public sealed class CustomerGroup
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; } = true;
        public override string ToString() { return Name; }
    }

    public sealed class InventoryBatch
    {
        public long Id { get; set; }
        public long ProductId { get; set; }
        public string InternalCode { get; set; }
        public string ProductName { get; set; }
        public long WarehouseId { get; set; }
        public string WarehouseName { get; set; }
        public string BatchNumber { get; set; }
        public DateTime ExpiryDate { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitCost { get; set; }
        public long? SupplierId { get; set; }
        public string SupplierName { get; set; }
        public string Comment { get; set; }

        /// <summary>
        /// Counts whole days between the two dates at midnight: an expiry tomorrow gives 1, today
        /// gives 0 and yesterday gives -1.
        /// </summary>
        public int DaysRemaining { get { return (ExpiryDate.Date - DateTime.Today).Days; } }
        public string StateDisplay
        {
            get
            {
                // Negative values select the expired label and zero the today label. A positive
                // count is concatenated into the key, so each distinct number becomes a separate
                // lookup.
                return NorvaFen.Infrastructure.LocalizationService.T(
                    DaysRemaining < 0 ? "Прострочено"
                    : DaysRemaining == 0 ? "Сьогодні"
                    : DaysRemaining + " дн.");
            }
        }
    }

    public sealed class AdvancedAnalyticsSummary
    {
        public decimal InventoryCost { get; set; }
        public decimal InventoryRetail { get; set; }
        public int ActiveProducts { get; set; }
        public int OutOfStockProducts { get; set; }
        public int LowStockProducts { get; set; }
        public int NoSales60Days { get; set; }
        public decimal Sales30Days { get; set; }
        public decimal GrossProfit30Days { get; set; }
        public decimal CustomerDebt { get; set; }
        public decimal SupplierDebt { get; set; }
    }

    public sealed class ProductInsightRow
    {
        public long ProductId { get; set; }
        public string InternalCode { get; set; }
        public string ProductName { get; set; }
        public string CategoryName { get; set; }
        public decimal Stock { get; set; }
        public decimal InventoryCost { get; set; }
        public decimal Sold30Days { get; set; }
        public decimal Revenue30Days { get; set; }
        public decimal GrossProfit30Days { get; set; }
        public int DaysSinceLastSale { get; set; }
        public decimal DaysCover { get; set; }
        /// <summary>
        /// AbcClass and State are plain strings set by whoever fills the row; nothing here
        /// validates them.
        /// </summary>
        public string AbcClass { get; set; }
        public string State { get; set; }
    }
}
