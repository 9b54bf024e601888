/*
 * A PIN-change dialog for a PrivalixVault that checks the new PIN as the user types and, on OK,
 * verifies the current PIN against the vault's key file before calling the vault's ChangePin. The
 * dialog closes with a true result only after ChangePin returns without throwing.
 */
using System.Windows;
using Privalix.Core.Security;
using Privalix.Core.Vault;

namespace Privalix.App.Views;

/// <summary>Mevcut, yeni ve tekrar PIN ister; mevcut PIN anahtar dosyasını açabiliyorsa vault'un PIN'ini yenisiyle değiştirir.</summary>
public partial class ChangePinWindow : Window
{
    private readonly PrivalixVault _vault;

    public ChangePinWindow(PrivalixVault vault)
    {
        _vault = vault;
        InitializeComponent();
        Loaded += (_, _) => OldPinBox.Focus();
    }

    /// <summary>
    /// Shared handler for the PIN boxes. At most one message shows, in priority order: confirmation
    /// mismatch, then a length under 6, then the weak-PIN warning.
    /// </summary>
    private void Pin_Changed(object sender, RoutedEventArgs e)
    {
        ErrorText.Visibility = Visibility.Collapsed;

        bool longEnough = NewPinBox.Password.Length >= 6;
        bool matches = NewPinBox.Password == ConfirmPinBox.Password;

        if (ConfirmPinBox.Password.Length > 0 && !matches)
        {
            ShowError("Yeni PIN'ler aynı değil.");
        }
        else if (NewPinBox.Password.Length > 0 && !longEnough)
        {
            ShowError("PIN en az 6 karakter olmalı.");
        }
        else if (longEnough)
        {
            string? weak = VaultKeyManager.WeakPinWarning(NewPinBox.Password);
            if (weak is not null)
            {
                ShowError(weak);
            }
        }

        // A weak-PIN warning is shown but does not block saving; only length and the match decide.
        // Two empty new PINs match but fail the length test.
        OkButton.IsEnabled = longEnough && matches;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Eski PIN, diskteki anahtar dosyasını açabilmeli.
        if (!VaultKeyManager.UnlockWithPin(_vault.KeyFile, OldPinBox.Password).Success)
        {
            ShowError("Mevcut PIN yanlış.");
            // The wrong current PIN is cleared so it can be retyped, while the new PINs stay
            // filled in.
            OldPinBox.Clear();
            OldPinBox.Focus();
            return;
        }

        try
        {
            _vault.ChangePin(NewPinBox.Password);
            // Setting DialogResult closes the modal dialog and gives its caller a true result.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            ShowError("PIN değiştirilemedi: " + ex.Message);
        }
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
