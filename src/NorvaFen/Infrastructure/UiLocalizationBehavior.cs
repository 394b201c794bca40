/*
 * Hooks the Loaded event of every Window and UserControl and, when the current language is not
 * Ukrainian, passes the window title and the static texts of the loaded element tree through
 * LocalizationService.T. Register installs the class handlers once, guarded by a flag. OnLoaded
 * then starts a recursive walk of the visual tree in Translate.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace NorvaFen.Infrastructure;

/// <summary>
/// Перекладає тексти вікон через LocalizationService.T, коли вікно або сторінка завантажуються.
/// Для української мови нічого не змінює.
/// </summary>
internal static class UiLocalizationBehavior
{
    private static bool _registered;

    public static void Register()
    {
        if (_registered)
        {
            return;
        }

        _registered = true;
        // The final true makes the handler run even when another handler has already marked Loaded
        // as handled.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnLoaded), true);
        EventManager.RegisterClassHandler(typeof(UserControl), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnLoaded), true);
    }

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (LocalizationService.IsUkrainian || sender is not DependencyObject root)
        {
            return;
        }

        if (root is Window window)
        {
            window.Title = LocalizationService.T(window.Title);
        }

        Translate(root);
    }

    private static void Translate(DependencyObject element)
    {
        switch (element)
        {
            // A TextBlock with more than one inline or a bound Text is skipped, since assigning
            // Text would overwrite the inlines or the binding.
            case TextBlock textBlock when textBlock.Inlines.Count <= 1 && !BindingOperations.IsDataBound(textBlock, TextBlock.TextProperty):
                textBlock.Text = LocalizationService.T(textBlock.Text);
                break;
            case ContentControl content when content.Content is string text && !BindingOperations.IsDataBound(content, ContentControl.ContentProperty):
                content.Content = LocalizationService.T(text);
                break;
            case HeaderedItemsControl headeredItems when headeredItems.Header is string itemsHeader:
                headeredItems.Header = LocalizationService.T(itemsHeader);
                break;
            // Only string headers are translated; headers that are elements or other objects are
            // kept as they are.
            case DataGrid grid:
                foreach (var column in grid.Columns)
                {
                    if (column.Header is string columnHeader)
                    {
                        column.Header = LocalizationService.T(columnHeader);
                    }
                }
                break;
        }

        // Handled outside the switch because a HeaderedContentControl also matches the
        // ContentControl case above, which only touches its Content.
        if (element is HeaderedContentControl headered && headered.Header is string header)
        {
            headered.Header = LocalizationService.T(header);
        }

        if (element is FrameworkElement framework && framework.ToolTip is string toolTip)
        {
            framework.ToolTip = LocalizationService.T(toolTip);
        }

        // VisualTreeHelper accepts only Visual and Visual3D, so any other element ends the walk at
        // this point.
        if (element is not Visual && element is not System.Windows.Media.Media3D.Visual3D)
        {
            return;
        }

        int count = VisualTreeHelper.GetChildrenCount(element);
        for (int i = 0; i < count; i++)
        {
            Translate(VisualTreeHelper.GetChild(element, i));
        }
    }
}
