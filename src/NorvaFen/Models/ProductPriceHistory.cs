/*
 * One recorded pair of purchase and retail prices for a product, with source type, optional
 * reference id, user and change time.
 */
using System;

namespace NorvaFen.Models
{
    public sealed class ProductPriceHistoryEntry
    {
        public long Id { get; set; }

        public decimal PurchasePrice { get; set; }

        public decimal RetailPrice { get; set; }

        public string SourceType { get; set; }

        public string SourceDisplay
        {
            get
            {
                // Known source codes map to fixed labels that bypass localization; an unknown code
                // is shown as is, and null becomes an empty string.
                switch (SourceType)
                {
                    case "ProductCreated": return "Створення товару";
                    case "ProductEdited": return "Ручна зміна";
                    case "PurchaseSession": return "Сесія приходу";
                    case "Initial": return "Початковий стан";
                    case "MiniT400Sync": return "Синхронізація MINI-T400ME";
                    default: return SourceType ?? string.Empty;
                }
            }
        }

        public long? ReferenceId { get; set; }

        public string UserName { get; set; }

        public DateTime ChangedAt { get; set; }
    }
}
