/*
 * Shows a message in a modal window with either one OK button or Yes and No buttons, and reports
 * the answer through Result. The constructor splits the text into a heading and a body, picks a
 * default answer that fits the button set, then sets up the buttons and focuses the default one
 * once loaded. Clicks and Escape set Result before setting DialogResult, which closes the window.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using NorvaFen.Infrastructure;

namespace NorvaFen.Views
{
    public partial class RetailMessageBoxWindow : Window
    {
        private readonly MessageBoxButton _buttons;
        private readonly MessageBoxResult _defaultResult;

        public MessageBoxResult Result { get; private set; }

        public RetailMessageBoxWindow(string message, string caption, MessageBoxButton buttons,
            MessageBoxImage image, MessageBoxResult defaultResult)
        {
            InitializeComponent();
            _buttons = buttons;
            _defaultResult = NormalizeDefault(buttons, defaultResult);
            Title = string.IsNullOrWhiteSpace(caption) ? "NorvaFen" : caption;
            string heading;
            string body;
            SplitMessage(message ?? string.Empty, out heading, out body);
            HeadingText.Text = heading;
            BodyText.Text = body;
            BodyText.Visibility = string.IsNullOrWhiteSpace(body) ? Visibility.Collapsed : Visibility.Visible;
            ConfigureButtons();
            Loaded += delegate { FocusDefaultButton(); };
        }

        /// <summary>
        /// Only Yes/No offers a choice of default, and there anything but Yes becomes No; every
        /// other button set is treated as a single OK.
        /// </summary>
        private static MessageBoxResult NormalizeDefault(MessageBoxButton buttons, MessageBoxResult requested)
        {
            if (buttons == MessageBoxButton.YesNo) return requested == MessageBoxResult.Yes ? MessageBoxResult.Yes : MessageBoxResult.No;
            return MessageBoxResult.OK;
        }

        /// <summary>
        /// The text before the first blank line is the heading and the rest the body, so Error
        /// followed by a blank line and details splits into those two parts. Without a blank line
        /// the first line is the heading, and empty text gives the heading NorvaFen with no body.
        /// </summary>
        private static void SplitMessage(string message, out string heading, out string body)
        {
            var text = message.Replace("\r\n", "\n").Trim();
            if (text.Length == 0) { heading = "NorvaFen"; body = string.Empty; return; }
            var parts = text.Split(new[] { "\n\n" }, 2, StringSplitOptions.None);
            if (parts.Length == 2) { heading = parts[0].Trim(); body = parts[1].Trim(); return; }
            var lines = text.Split('\n');
            heading = lines[0].Trim();
            body = string.Join("\n", lines.Skip(1)).Trim();
        }

        /// <summary>
        /// IsDefault and IsCancel tie Enter and Escape to buttons; in OK mode the single button is
        /// both, so either key closes the window.
        /// </summary>
        private void ConfigureButtons()
        {
            if (_buttons == MessageBoxButton.YesNo)
            {
                SecondaryButton.Visibility = Visibility.Visible;
                SecondaryButton.Content = LocalizationService.T("Ні");
                SecondaryButton.IsCancel = _defaultResult == MessageBoxResult.No;
                PrimaryButton.Content = LocalizationService.T("Так");
                PrimaryButton.IsDefault = _defaultResult == MessageBoxResult.Yes;
            }
            else
            {
                SecondaryButton.Visibility = Visibility.Collapsed;
                PrimaryButton.Content = LocalizationService.T("Добре");
                PrimaryButton.IsDefault = true;
                PrimaryButton.IsCancel = true;
            }
        }

        /// <summary>
        /// Runs on Loaded so focus lands on the button matching the default answer once the window
        /// is shown.
        /// </summary>
        private void FocusDefaultButton()
        {
            if (_buttons == MessageBoxButton.YesNo && _defaultResult == MessageBoxResult.No) SecondaryButton.Focus();
            else PrimaryButton.Focus();
        }

        private void PrimaryButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The primary button means Yes in Yes/No mode and OK otherwise.
            Result = _buttons == MessageBoxButton.YesNo ? MessageBoxResult.Yes : MessageBoxResult.OK;
            DialogResult = true;
        }

        private void SecondaryButton_OnClick(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.No;
            DialogResult = false;
        }

        private void Window_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Escape answers No with DialogResult false in Yes/No mode, and OK with
                // DialogResult true otherwise.
                Result = _buttons == MessageBoxButton.YesNo ? MessageBoxResult.No : MessageBoxResult.OK;
                DialogResult = _buttons != MessageBoxButton.YesNo;
                e.Handled = true;
            }
        }
    }
}
