/*
 * Runs a modal dialog that collects the fields for a new reward and validates them. On success it
 * exposes them as Request and closes with DialogResult true. Create checks title, cost, cooldown
 * and color in that order and stops at the first failure with a warning box. The color text box
 * drives a live preview swatch through TryNormalizeColor. Clicking the swatch opens a picker whose
 * choice is written back into the text box, which refreshes the preview in turn.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using TwitchBotApp.Services;

namespace TwitchBotApp
{
    public partial class CreateRewardWindow : Window
    {
        public CreateRewardWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Stays null after Cancel or a failed check, so callers should read it only when
        /// ShowDialog returned true.
        /// </summary>
        public CreateRewardRequest? Request { get; private set; }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // When the window is shown with ShowDialog, assigning DialogResult closes it and
            // becomes the ShowDialog return value.
            DialogResult = false;
        }

        private void CreateButton_Click(object sender, RoutedEventArgs e)
        {
            var title = TitleTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(title))
            {
                MessageBox.Show("Enter a title for the redeem.", "Create Redeem", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Zero, negative and non-numeric text are all rejected, so "0", "-5" or "abc" show the
            // warning and keep the dialog open.
            if (!int.TryParse(CostTextBox.Text, out var cost) || cost <= 0)
            {
                MessageBox.Show("Enter a positive number for the cost.", "Create Redeem", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A blank box and "0" both leave cooldown null, so zero means no cooldown rather than
            // being sent as 0.
            int? cooldown = null;
            if (!string.IsNullOrWhiteSpace(CooldownTextBox.Text))
            {
                if (!int.TryParse(CooldownTextBox.Text, out var parsed) || parsed < 0)
                {
                    MessageBox.Show("Cooldown must be zero or greater.", "Create Redeem", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (parsed > 0)
                {
                    cooldown = parsed;
                }
            }

            // Only non-blank, malformed text fails here; a blank box passes with a null color.
            if (!TryParseColorInput(out var normalizedColor))
            {
                MessageBox.Show("Enter a background color in #RRGGBB format.", "Create Redeem", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Blank prompt text becomes null, the reward always starts enabled and unpaused, and
            // the checkbox states pass through as nullable values.
            Request = new CreateRewardRequest
            {
                Title = title,
                Cost = cost,
                Prompt = string.IsNullOrWhiteSpace(PromptTextBox.Text) ? null : PromptTextBox.Text,
                IsEnabled = true,
                IsPaused = false,
                IsUserInputRequired = RequireInputCheckBox.IsChecked,
                ShouldRedemptionsSkipRequestQueue = SkipQueueCheckBox.IsChecked,
                GlobalCooldownSeconds = cooldown,
                BackgroundColor = normalizedColor
            };

            DialogResult = true;
        }

        private void BackgroundColorTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            UpdateColorPreview();
        }

        private void UpdateColorPreview()
        {
            if (TryNormalizeColor(BackgroundColorTextBox.Text, out var normalized))
            {
                var color = (Color)ColorConverter.ConvertFromString(normalized)!;
                ColorPreviewBorder.Background = new SolidColorBrush(color);
                ColorValidationTextBlock.Visibility = Visibility.Collapsed;
            }
            else
            {
                ColorPreviewBorder.Background = Brushes.Transparent;
                // The validation text appears only for non-blank invalid input, so an empty box
                // shows neither the message nor a swatch.
                ColorValidationTextBlock.Visibility = string.IsNullOrWhiteSpace(BackgroundColorTextBox.Text)
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            }
        }

        /// <summary>
        /// Trims the input, adds a missing "#", requires exactly six hex digits and uppercases the
        /// result. For example, "18c3f8" becomes "#18C3F8", while "#FFF" or an eight-digit value
        /// with alpha fails the length check.
        /// </summary>
        private static bool TryNormalizeColor(string? input, out string normalized)
        {
            normalized = string.Empty;
            if (string.IsNullOrWhiteSpace(input))
            {
                return false;
            }

            var candidate = input.Trim();
            if (!candidate.StartsWith("#", StringComparison.Ordinal))
            {
                candidate = "#" + candidate;
            }

            if (candidate.Length != 7)
            {
                return false;
            }

            // AllowHexSpecifier permits no sign or space, so "#-12345" and "# 12345" fail, and
            // TryParse rejects any non-hex digit, so "#12G456" fails too.
            var hex = candidate[1..];
            // Six hex digits reach at most 0xFFFFFF, so the parse cannot overflow an int; the
            // value itself is discarded.
            if (!int.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out _))
            {
                return false;
            }

            normalized = candidate.ToUpperInvariant();
            return true;
        }

        /// <summary>
        /// Unlike TryNormalizeColor, this returns true for blank input, which means no background
        /// color was given.
        /// </summary>
        private bool TryParseColorInput(out string? normalizedColor)
        {
            normalizedColor = null;
            var raw = BackgroundColorTextBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(raw))
            {
                return true;
            }

            if (TryNormalizeColor(raw, out var normalized))
            {
                normalizedColor = normalized;
                return true;
            }

            return false;
        }

        private void ColorPreviewBorder_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Pre-select current color
            System.Windows.Media.Color initialColor;
            if (TryNormalizeColor(BackgroundColorTextBox.Text, out var normalized))
            {
                initialColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(normalized)!;
            }
            else
            {
                // Used as the picker's starting color when the text box is blank or invalid.
                initialColor = System.Windows.Media.Color.FromRgb(0x18, 0xC3, 0xF8);
            }

            var picker = new TwitchBotApp.Windows.ColorPickerWindow(initialColor)
            {
                Owner = System.Windows.Window.GetWindow(this)
            };

            var result = picker.ShowDialog();
            if (result == true)
            {
                var selected = picker.SelectedColor;
                // Only RGB is written, so any alpha from the picker is dropped. Setting Text
                // raises TextChanged, which updates the preview.
                BackgroundColorTextBox.Text = $"#{selected.R:X2}{selected.G:X2}{selected.B:X2}";
            }
        }
    }
}
