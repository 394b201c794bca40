/*
 * Prints a non-fiscal copy of a stored sale through the standard WPF print dialog. PrintCopy
 * validates the sale and lets the user choose a printer. It then sizes the FlowDocument produced
 * by BuildDocument to the printer's printable area before handing its paginator to the dialog.
 * BuildDocument lays the receipt out top to bottom as separate paragraphs built by the Centered,
 * Line and Rule helpers: header, sale details, items, totals, payments, references to the original
 * receipt, and a footer stamped with the time of printing.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public sealed class ReceiptPrintService
    {
        /// <summary>
        /// Returns false when the user cancels the dialog and true once the document has been sent;
        /// a null sale or one without items throws before any dialog appears.
        /// </summary>
        public bool PrintCopy(Sale sale)
        {
            if (sale == null) throw new ArgumentNullException(nameof(sale));
            if (sale.Items == null || sale.Items.Count == 0)
            {
                throw new InvalidOperationException("У продажі немає позицій для друку.");
            }

            var dialog = new PrintDialog();
            if (dialog.ShowDialog() != true)
            {
                return false;
            }

            var document = BuildDocument(sale);
            // A printable width of 80 or less falls back to 300 and a height of 120 or less falls
            // back to 800, each checked independently.
            var pageWidth = dialog.PrintableAreaWidth > 80 ? dialog.PrintableAreaWidth : 300;
            var pageHeight = dialog.PrintableAreaHeight > 120 ? dialog.PrintableAreaHeight : 800;
            document.PageWidth = pageWidth;
            document.PageHeight = pageHeight;
            // The column width is the page width minus the 12-unit padding on both sides, so the
            // receipt flows in one column; for example, a 300-wide page gives 276, and the width
            // never drops below 120.
            document.ColumnWidth = Math.Max(120, pageWidth - 24);
            document.PagePadding = new Thickness(12);

            // The paginator gets the same page size, so its pages match the size the document was
            // laid out for.
            var paginator = ((IDocumentPaginatorSource)document).DocumentPaginator;
            paginator.PageSize = new Size(pageWidth, pageHeight);
            dialog.PrintDocument(paginator, "NorvaFen · копія чека " + (sale.Number ?? sale.Id.ToString(CultureInfo.InvariantCulture)));
            return true;
        }

        private static FlowDocument BuildDocument(Sale sale)
        {
            var document = new FlowDocument
            {
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11,
                Foreground = Brushes.Black,
                LineHeight = 15
            };

            document.Blocks.Add(Centered("NORVAFEN", 17, FontWeights.Bold));
            document.Blocks.Add(Centered("КОПІЯ ЧЕКА", 15, FontWeights.Bold));
            document.Blocks.Add(Centered("Не створює нового фіскального документа", 9, FontWeights.Normal));
            document.Blocks.Add(Rule());

            document.Blocks.Add(Line("Продаж: " + (sale.Number ?? "—")));
            document.Blocks.Add(Line("Дата: " + sale.CreatedAt.ToString("dd.MM.yyyy HH:mm:ss")));
            document.Blocks.Add(Line("Продавець: " + EmptyAsDash(sale.CreatedByName)));
            if (!string.IsNullOrWhiteSpace(sale.CustomerName))
            {
                document.Blocks.Add(Line("Клієнт: " + sale.CustomerName.Trim()));
            }

            document.Blocks.Add(Rule());
            foreach (var item in sale.Items)
            {
                document.Blocks.Add(Line(item.ProductName ?? "Товар", FontWeights.SemiBold));
                var measurementUnit = string.IsNullOrWhiteSpace(item.UnitName) ? "" : " " + item.UnitName.Trim();
                // Quantities show up to three decimals without trailing zeros, so 2.500 prints as
                // 2.5, and the N2 amounts use the current culture's separators because no culture
                // is passed.
                document.Blocks.Add(Line(
                    item.Quantity.ToString("0.###") + measurementUnit + " × " + item.UnitPrice.ToString("N2") + " = " + item.LineTotal.ToString("N2") + " грн"));
                // The 0.0001 threshold omits discount, total-discount and returned-amount lines
                // whose value is effectively zero.
                if (item.DiscountAmount > 0.0001m)
                {
                    document.Blocks.Add(Line("  Знижка: " + item.DiscountAmount.ToString("N2") + " грн"));
                }
            }

            document.Blocks.Add(Rule());
            if (sale.DiscountAmount > 0.0001m)
            {
                document.Blocks.Add(Line("Знижка разом: " + sale.DiscountAmount.ToString("N2") + " грн"));
            }
            document.Blocks.Add(Line("РАЗОМ: " + sale.TotalAmount.ToString("N2") + " грн", FontWeights.Bold, 14));

            // A null Payments collection prints no payment lines instead of throwing.
            foreach (var payment in sale.Payments ?? Enumerable.Empty<Payment>())
            {
                document.Blocks.Add(Line(payment.PaymentTypeDisplay + ": " + payment.Amount.ToString("N2") + " грн"));
            }
            if (!string.IsNullOrWhiteSpace(sale.FiscalCode))
            {
                document.Blocks.Add(Line("ПРРО-код оригіналу: " + sale.FiscalCode.Trim()));
            }
            if (sale.MiniT400ReceiptNumber.HasValue)
            {
                document.Blocks.Add(Line("MINI-T400: оригінальний чек №" + sale.MiniT400ReceiptNumber.Value.ToString()));
            }
            if (sale.ReturnedAmount > 0.0001m)
            {
                document.Blocks.Add(Line("Повернено за продажем: " + sale.ReturnedAmount.ToString("N2") + " грн"));
            }

            document.Blocks.Add(Rule());
            document.Blocks.Add(Centered("Повторний друк із локальної історії NorvaFen", 9, FontWeights.Normal));
            // The footer stamps the local time of this reprint, which differs from the sale date
            // printed above.
            document.Blocks.Add(Centered(DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"), 9, FontWeights.Normal));
            return document;
        }

        private static Paragraph Centered(string value, double size, FontWeight weight)
        {
            return new Paragraph(new Run(value ?? string.Empty))
            {
                TextAlignment = TextAlignment.Center,
                FontSize = size,
                FontWeight = weight,
                Margin = new Thickness(0, 1, 0, 1)
            };
        }

        /// <summary>
        /// An unset weight and size fall back to Normal and 11, the same size as the document
        /// default.
        /// </summary>
        private static Paragraph Line(string value, FontWeight? weight = null, double? size = null)
        {
            return new Paragraph(new Run(value ?? string.Empty))
            {
                FontWeight = weight ?? FontWeights.Normal,
                FontSize = size ?? 11,
                Margin = new Thickness(0, 1, 0, 1)
            };
        }

        private static Paragraph Rule()
        {
            // A separator is 42 hyphens at size 9, drawn as an ordinary Line paragraph.
            return Line(new string('-', 42), FontWeights.Normal, 9);
        }

        private static string EmptyAsDash(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "—" : value.Trim();
        }
    }
}
