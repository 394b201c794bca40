/*
 * Shows a progress window that the user cannot close. The Closing handler cancels every close
 * until CloseFromOwner sets the flag, and SetStage updates the two text lines from any thread.
 */
using System.ComponentModel;
using System.Windows;

namespace NorvaFen.Views;

public partial class ShutdownProgressWindow : Window
{
    private bool _allowClose;

    public ShutdownProgressWindow()
    {
        InitializeComponent();
        Closing += ShutdownProgressWindow_OnClosing;
    }

    private void ShutdownProgressWindow_OnClosing(object? sender, CancelEventArgs e)
    {
        if (!_allowClose)
        {
            e.Cancel = true;
        }
    }

    public void SetStage(string title, string details)
    {
        // Calls from worker threads are passed to the UI thread, because the text blocks may only
        // be changed there.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => SetStage(title, details));
            return;
        }

        if (!string.IsNullOrWhiteSpace(title))
        {
            StageText.Text = title;
        }

        if (!string.IsNullOrWhiteSpace(details))
        {
            DetailText.Text = details;
        }
    }

    public void CloseFromOwner()
    {
        _allowClose = true;
        Close();
    }
}
