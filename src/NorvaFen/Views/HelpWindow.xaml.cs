/*
 * Loads help topics once, sorted by category and then title, and filters them in memory by a
 * category box and a free-text search in which every space-separated word must appear in the
 * topic's search text. ApplyFilter rebuilds the list, tries to keep the previously selected topic,
 * and shows either the article or an empty-result message. Changing the list selection updates the
 * article panel. The _loadingFilters flag stops the change handlers from filtering while the
 * constructor sets the starting category and text, and the constructor then filters once itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Views
{
    public partial class HelpWindow : Window
    {
        /// <summary>
        /// This first entry in the category box means no category filter is applied.
        /// </summary>
        private const string AllCategories = "Усі теми";
        private readonly IReadOnlyList<HelpTopic> _allTopics;
        private bool _loadingFilters;

        public HelpWindow(string initialSearch = null)
        {
            InitializeComponent();
            var service = new HelpContentService();
            _allTopics = service.GetTopics().OrderBy(x => x.Category, StringComparer.CurrentCultureIgnoreCase).ThenBy(x => x.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
            _loadingFilters = true;
            // Categories are de-duplicated ignoring case, so "Каса" and "каса" appear as one
            // entry.
            CategoryBox.ItemsSource = new[] { AllCategories }.Concat(_allTopics.Select(x => x.Category).Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase)).ToList();
            CategoryBox.SelectedIndex = 0;
            SearchBox.Text = initialSearch ?? string.Empty;
            _loadingFilters = false;
            ApplyFilter();
            // Focus moves to the search box only when the window opens with search text, and that
            // text is selected so typing replaces it.
            Loaded += (s, e) =>
            {
                if (!string.IsNullOrWhiteSpace(SearchBox.Text))
                {
                    SearchBox.Focus();
                    SearchBox.SelectAll();
                }
            };
        }

        private void ApplyFilter()
        {
            var query = Normalize(SearchBox.Text);
            var category = Convert.ToString(CategoryBox.SelectedItem);
            // The query is split only on spaces, so "каса  звіт" gives two terms, while
            // tab-separated words stay as one term.
            var terms = query.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            // Terms are ANDed as substrings in any order: "receipt print" matches a topic whose
            // search text contains both words anywhere.
            var filtered = _allTopics.Where(topic =>
                (string.IsNullOrWhiteSpace(category) || category == AllCategories || string.Equals(topic.Category, category, StringComparison.CurrentCultureIgnoreCase)) &&
                (terms.Length == 0 || terms.All(term => Normalize(topic.SearchText).Contains(term)))).ToList();

            // The previous Id is read before ItemsSource is replaced, because replacing it can
            // clear the selection.
            var previousId = (TopicList.SelectedItem as HelpTopic)?.Id;
            TopicList.ItemsSource = filtered;
            ResultCountText.Text = "Знайдено тем: " + filtered.Count;
            HelpTopic selected = null;
            if (!string.IsNullOrWhiteSpace(previousId))
            {
                selected = filtered.FirstOrDefault(x => x.Id == previousId);
            }

            if (selected == null)
            {
                selected = filtered.FirstOrDefault();
            }

            TopicList.SelectedItem = selected;
            var hasSelection = selected != null;
            ArticleScrollViewer.Visibility = hasSelection ? Visibility.Visible : Visibility.Collapsed;
            EmptyResultText.Visibility = hasSelection ? Visibility.Collapsed : Visibility.Visible;
            // The context is set here as well as in the selection handler, because that handler
            // returns early on null and would leave a stale article.
            ArticlePanel.DataContext = selected;
            ArticleScrollViewer.ScrollToTop();
        }

        /// <summary>
        /// Both the query and the topic text pass through this, so matching ignores case for the
        /// current culture and surrounding spaces.
        /// </summary>
        private static string Normalize(string value)
        {
            return (value ?? string.Empty).Trim().ToLower(CultureInfo.CurrentCulture);
        }

        private void SearchBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // The TopicList check covers events raised during InitializeComponent, before that
            // field is assigned.
            if (!_loadingFilters && TopicList != null)
            {
                ApplyFilter();
            }
        }

        private void CategoryBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_loadingFilters && TopicList != null)
            {
                ApplyFilter();
            }
        }

        private void TopicList_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var topic = TopicList.SelectedItem as HelpTopic;
            if (topic == null)
            {
                return;
            }

            ArticlePanel.DataContext = topic;
            // The Important panel's visibility is updated only here, on a non-null selection.
            ImportantPanel.Visibility = topic.Important != null && topic.Important.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            ArticleScrollViewer.ScrollToTop();
        }

        private void ClearSearchButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Clearing the text and resetting the category each fire their change handler, so the
            // filter may run twice.
            SearchBox.Clear();
            CategoryBox.SelectedIndex = 0;
            SearchBox.Focus();
        }

        private void HelpWindow_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Handled in the preview phase and only for Ctrl alone, so Ctrl+F works whichever
            // child control has focus.
            if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                SearchBox.Focus();
                SearchBox.SelectAll();
            }
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
