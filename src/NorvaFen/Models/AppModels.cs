/*
 * Declares enumerations and string constants shared as model values, with no state or logic. Each
 * enum takes implicit int values from zero in declaration order, so inserting or reordering
 * members renumbers those after it.
 */
namespace NorvaFen.Models
{
    /// <summary>
    /// Demo is 0 and WrongComputer is 3, so an unassigned field of this type reads as Demo.
    /// </summary>
    public enum NorvafenLicenseState
    {
        Demo,
        Activated,
        Invalid,
        WrongComputer
    }

    public enum NegativeStockPolicy
    {
        Monitor,
        Warn,
        Block,
        AdminOverride
    }

    public enum BulkNameOperation
    {
        None,
        Prefix,
        Suffix,
        Replace
    }

    public enum BulkNumericOperation
    {
        None,
        Set,
        IncreasePercent,
        DecreasePercent,
        Add,
        Subtract,
        MarkupFromPurchase,
        PercentOfRetail
    }

    public enum BulkStockOperation
    {
        None,
        SetZero,
        SetExact,
        Add,
        Subtract
    }

    /// <summary>
    /// ShopTenth is 0, so it is the default for an unset field.
    /// </summary>
    public enum BulkRoundingMode
    {
        ShopTenth,
        NearestTenth,
        UpTenth,
        NearestHalf,
        UpHalf,
        UpWhole,
        NextEnding90
    }

    public enum DiagnosticSeverity
    {
        Pass,
        Warning,
        Failure
    }

    /// <summary>
    /// Const strings are copied into referencing assemblies at compile time, so changing a value
    /// requires rebuilding them.
    /// </summary>
    public static class ModuleKeys
    {
        public const string PurchaseOrders = "purchase-orders";
        public const string AutoReplenishment = "auto-replenishment";
        public const string MultiLocationTransfers = "multi-location-transfers";
        public const string PromotionsLoyalty = "promotions-loyalty";
        public const string LabelsPrinting = "labels-printing";
        public const string BatchExpiry = "batch-expiry";
        public const string AdvancedAnalytics = "advanced-analytics";
        public const string DirectorNetwork = "director-network";
    }
}
