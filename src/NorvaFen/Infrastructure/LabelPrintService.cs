using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public sealed class LabelPrintService
    {
        /// <summary>
        /// WPF units are 1/96 inch, so one millimetre is about 3.78 units: the 48 × 25 mm label is
        /// about 181.4 × 94.5 units.
        /// </summary>
        private const double Mm = 96.0 / 25.4;
        private const double LabelWidth = 48 * Mm;
        private const double LabelHeight = 25 * Mm;
        private const string Code39Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. $/+%*";
        /// <summary>
        /// Each pattern has 9 elements that alternate bar and space, starting with a bar; '1' draws
        /// an element three narrow units wide and '0' one unit. The index matches the character's
        /// position in Code39Alphabet.
        /// </summary>
        private static readonly string[] Code39Patterns =
        {
            "000110100", "100100001", "001100001", "101100000", "000110001", "100110000", "001110000", "000100101", "100100100", "001100100",
            "100001001", "001001001", "101001000", "000011001", "100011000", "001011000", "000001101", "100001100", "001001100", "000011100",
            "100000011", "001000011", "101000010", "000010011", "100010010", "001010010", "000000111", "100000110", "001000110", "000010110",
            "110000001", "011000001", "111000000", "010010001", "110010000", "011010000", "010000101", "110000100", "011000100", "010101000",
            "010100010", "010001010", "000101010", "010010100"
        };

        public bool Print(List<Product> products, int copies, Window owner)
        {
            var dialog = new PrintDialog();
            if (dialog.ShowDialog() != true)
            {
                return false;
            }

            var document = new FixedDocument();
            document.DocumentPaginator.PageSize = new Size(LabelWidth, LabelHeight);
            foreach (var product in products)
            {
                // A copies value of zero or less adds no pages for that product.
                for (var i = 0; i < copies; i++)
                {
                    // A new FixedPage is built for every copy because a WPF element can have only
                    // one parent, so one page cannot go into several PageContent objects.
                    var page = BuildLabel(product);
                    var content = new PageContent();
                    ((System.Windows.Markup.IAddChild)content).AddChild(page);
                    document.Pages.Add(content);
                }
            }

            dialog.PrintDocument(document.DocumentPaginator, "NorvaFen · етикетки (" + products.Count + " тов.)");
            return true;
        }

        private static FixedPage BuildLabel(Product product)
        {
            var page = new FixedPage { Width = LabelWidth, Height = LabelHeight, Background = Brushes.White };
            // The width is the label minus the 1.5 mm margin on each side: 48 − 3 = 45 mm, about
            // 170.1 units.
            var panel = new StackPanel { Width = LabelWidth - 3 * Mm, Margin = new Thickness(1.5 * Mm) };
            panel.Children.Add(new TextBlock
            {
                Text = product.Name ?? "Товар",
                FontSize = 8,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                MaxHeight = 22,
                Foreground = Brushes.Black
            });
            panel.Children.Add(new TextBlock
            {
                Text = product.RetailPrice.ToString("N2") + " грн" + (string.IsNullOrWhiteSpace(product.UnitName) ? string.Empty : " / " + product.UnitName.Trim()),
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.Black
            });

            // PrimaryBarcode is preferred. Otherwise InternalCode is used whenever it is non-null,
            // even if it is blank, and Sku only when InternalCode is null.
            var code = !string.IsNullOrWhiteSpace(product.PrimaryBarcode)
                ? product.PrimaryBarcode.Trim()
                : (product.InternalCode ?? product.Sku ?? string.Empty).Trim();
            // Bars are 28 units high. A code that cannot be encoded gives no bars, but the caption
            // below still shows the text.
            var bars = Code39(code, 28, panel.Width);
            if (bars != null)
            {
                panel.Children.Add(bars);
            }
            panel.Children.Add(new TextBlock { Text = code, FontSize = 7, FontFamily = new FontFamily("Consolas"), HorizontalAlignment = HorizontalAlignment.Center, Foreground = Brushes.Black });
            page.Children.Add(panel);
            return page;
        }

        private static Canvas Code39(string value, double height, double maxWidth)
        {
            var text = "*" + (value ?? string.Empty).ToUpperInvariant() + "*";
            // An empty value, a '*' inside the value, or any character outside the alphabet after
            // upper-casing returns null. '*' is reserved for the start and stop characters.
            if (text.Length == 2 || text.Substring(1, text.Length - 2).Any(ch => ch == '*' || Code39Alphabet.IndexOf(ch) < 0))
            {
                return null;
            }

            // Кожен символ: 5 штрихів і 4 проміжки (широкий = 3 вузьким) плюс вузький проміжок між символами.
            var modules = text.Length * 16 - 1;
            // Example: "12" becomes "*12*", which is 4 × 16 − 1 = 63 modules, so over 170.1 units
            // each narrow module is about 2.70 units.
            var narrow = maxWidth / modules;
            var canvas = new Canvas { Width = maxWidth, Height = height, Margin = new Thickness(0, 2, 0, 0) };
            var x = 0.0;
            foreach (var ch in text)
            {
                var pattern = Code39Patterns[Code39Alphabet.IndexOf(ch)];
                for (var i = 0; i < pattern.Length; i++)
                {
                    var width = (pattern[i] == '1' ? 3 : 1) * narrow;
                    // Even indexes are bars and are drawn. Odd indexes are spaces and only move x.
                    if (i % 2 == 0)
                    {
                        var bar = new Rectangle { Width = width, Height = height, Fill = Brushes.Black };
                        Canvas.SetLeft(bar, x);
                        canvas.Children.Add(bar);
                    }

                    x += width;
                }

                // This is the one-module gap between characters. It is left out of the module
                // count after the last character, so the stop character ends exactly at maxWidth.
                x += narrow;
            }

            return canvas;
        }
    }
}
