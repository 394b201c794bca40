/*
 * Asks for a percentage discount on one product and accepts it only if the discounted price stays
 * at or above the product's minimum price. GetMaxDiscount works out that ceiling from the unit and
 * minimum prices. The ceiling is used both for the limit text shown on open and for checking the
 * value on apply. On success, DiscountPercent holds the value and the dialog returns true.
 */
using System;
using System.Globalization;
using System.Windows;

namespace NorvaFen.Views
{
    public partial class DiscountWindow : Window
    {
        private readonly decimal _unitPrice;
        private readonly decimal _minimumPrice;

        public decimal DiscountPercent { get; private set; }

        public DiscountWindow(string productName, decimal unitPrice, decimal minimumPrice, decimal currentDiscount)
        {
            _unitPrice = unitPrice;
            _minimumPrice = minimumPrice;

            InitializeComponent();

            ProductText.Text = productName;
            PriceInfoText.Text = "Роздрібна ціна: " + unitPrice.ToString("N2") + " грн";
            decimal maxDiscount = GetMaxDiscount();
            LimitText.Text = minimumPrice > 0
                ? "Мінімальна ціна: " + minimumPrice.ToString("N2") + " грн · максимальна знижка: " + maxDiscount.ToString("0.##") + "%"
                : "Мінімальна ціна для товару не задана.";
            DiscountBox.Text = currentDiscount.ToString("0.##", CultureInfo.CurrentCulture);
            Loaded += delegate
            {
                DiscountBox.Focus();
                DiscountBox.SelectAll();
            };
        }

        /// <summary>
        /// For example, a unit price of 200 with a minimum of 150 gives (1 − 0.75) × 100 = 25%.
        /// With no minimum set, up to 100% is allowed. A price of zero or less, or a minimum at or
        /// above the price, allows no discount.
        /// </summary>
        private decimal GetMaxDiscount()
        {
            if (_unitPrice <= 0)
            {
                return 0m;
            }
            if (_minimumPrice <= 0)
            {
                return 100m;
            }
            if (_minimumPrice >= _unitPrice)
            {
                return 0m;
            }
            return Decimal.Round((1m - _minimumPrice / _unitPrice) * 100m, 4);
        }

        private void ApplyButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Spaces are stripped and a comma counts as the decimal point, so "12,5" parses as
            // 12.5 whatever the current culture is.
            string text = (DiscountBox.Text ?? string.Empty).Trim().Replace(" ", string.Empty);
            text = text.Replace(',', '.');
            decimal discount;
            if (!decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out discount) || discount < 0 || discount > 100)
            {
                ErrorText.Text = "Введіть знижку від 0 до 100%.";
                DiscountBox.Focus();
                DiscountBox.SelectAll();
                return;
            }

            decimal maxDiscount = GetMaxDiscount();
            // The 0.0001 leeway covers the four-decimal rounding of the maximum. The label shows
            // it with at most two decimals, so for a 33.3333 maximum, the 33.33 shown is accepted.
            if (discount > maxDiscount + 0.0001m)
            {
                ErrorText.Text = "Ця знижка опустить ціну нижче мінімально дозволеної.";
                DiscountBox.Focus();
                DiscountBox.SelectAll();
                return;
            }

            DiscountPercent = discount;
            DialogResult = true;
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
