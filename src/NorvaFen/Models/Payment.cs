/*
 * Holds one payment line: a type code, an amount and a localized label for the three known codes.
 */
namespace NorvaFen.Models
{
    public sealed class Payment
    {
        public long Id { get; set; }

        public string PaymentType { get; set; }

        public decimal Amount { get; set; }

        public string PaymentTypeDisplay
        {
            get
            {
                // An unknown type passes its raw code through T, and a null PaymentType reaches T
                // as null.
                return NorvaFen.Infrastructure.LocalizationService.T(
                    PaymentType == "Cash" ? "Готівка"
                    : PaymentType == "Card" ? "Картка"
                    : PaymentType == "Debt" ? "В борг"
                    : PaymentType);
            }
        }
    }
}
