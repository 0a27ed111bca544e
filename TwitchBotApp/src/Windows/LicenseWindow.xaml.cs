/*
 * Prompts for a license key, prefilled with the current one, and passes it to LicenseService for
 * activation. A successful result closes the dialog with DialogResult true; anything else keeps
 * the dialog open and shows a status message.
 */
using System;
using System.Windows;
using TwitchBotApp.Services;

namespace TwitchBotApp.Windows;

/// <summary>
/// Interaction logic for LicenseWindow.xaml
/// </summary>
public partial class LicenseWindow : Window
{
    private readonly LicenseService _licenseService;

    public LicenseWindow(LicenseService licenseService, string? initialMessage = null)
    {
        InitializeComponent();
        _licenseService = licenseService;
        LicenseKeyTextBox.Text = licenseService.CurrentLicenseKey;
        StatusTextBlock.Text = initialMessage ?? string.Empty;
        // The prefilled key is selected and focused so that typing replaces it at once.
        LicenseKeyTextBox.SelectAll();
        LicenseKeyTextBox.Focus();
    }

    private async void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        await HandleActivationAsync();
    }

    private async System.Threading.Tasks.Task HandleActivationAsync()
    {
        var licenseKey = LicenseKeyTextBox.Text?.Trim();
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            StatusTextBlock.Text = "Enter a valid license key.";
            return;
        }

        // The button stays disabled while the async call runs, so repeated clicks cannot start
        // overlapping activations; the finally block re-enables it on every path.
        ActivateButton.IsEnabled = false;
        StatusTextBlock.Text = "Validating license...";

        try
        {
            var result = await _licenseService.ActivateAsync(licenseKey);
            if (result.Success)
            {
                DialogResult = true;
                Close();
            }
            else
            {
                // A failed result with a null message falls back to a generic text.
                StatusTextBlock.Text = result.Message ?? "License validation failed.";
            }
        }
        catch (Exception ex)
        {
            StatusTextBlock.Text = $"Unexpected error: {ex.Message}";
        }
        finally
        {
            ActivateButton.IsEnabled = true;
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
