/*
 * Edits login settings in a modal dialog and hands them back through Settings only after they pass
 * validation. Password text moves between a masked box and a plain-text box when the reveal toggle
 * changes, and the save path reads whichever box is showing. The certificate ID field appears only
 * while AP／APH group login is checked.
 */
using System.Windows;
using System.Windows.Controls;

namespace CapitalFutures.PriceProvider;

public partial class CapitalFuturesApiLoginSettingsWindow : Window
{
    public CapitalFuturesApiLoginSettingsWindow(CapitalFuturesLoginSettings settings)
    {
        InitializeComponent();
        // Settings starts as the clone, so Cancel leaves the caller's instance unused, and Save
        // swaps in a newly built object.
        Settings = settings.Clone();
        UserIdBox.Text = Settings.UserId;
        PasswordBox.Password = Settings.Password;
        ApAphCheckBox.IsChecked = Settings.UseApAphGroupLogin;
        CertificateUserIdBox.Text = Settings.CertificateUserId;
        // Applies the loaded checkbox state to the certificate fields once at start-up.
        UpdateGroupLoginFields();
    }

    public CapitalFuturesLoginSettings Settings { get; private set; }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        var settings = new CapitalFuturesLoginSettings
        {
            UserId = UserIdBox.Text,
            Password = GetPasswordValue(),
            UseApAphGroupLogin = ApAphCheckBox.IsChecked == true,
            CertificateUserId = CertificateUserIdBox.Text
        };
        // Normalizing first means the completeness check and the message choice both see
        // normalized values.
        settings.Normalize();

        if (!settings.HasCompleteLoginSettings())
        {
            // Group login with a blank certificate ID gets its own message, and every other
            // incomplete case gets the generic ID and password prompt.
            var message = settings.UseApAphGroupLogin && string.IsNullOrWhiteSpace(settings.CertificateUserId)
                ? "AP／APH 群組帳號請填入群組底下已安裝憑證的附屬 ID。"
                : "請填入登入 ID 與登入密碼。";
            MessageBox.Show(this,
                message,
                "群益 API", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        Settings = settings;
        // Setting DialogResult closes the dialog, so Settings is assigned first.
        DialogResult = true;
    }

    private void PasswordVisibilityToggle_Checked(object sender, RoutedEventArgs e)
    {
        // The two boxes are synced only here and on uncheck, so edits carry across each switch.
        PasswordRevealTextBox.Text = PasswordBox.Password;
        PasswordBox.Visibility = Visibility.Collapsed;
        PasswordRevealTextBox.Visibility = Visibility.Visible;
        PasswordVisibilityToggle.ToolTip = "隱藏密碼";
        PasswordRevealTextBox.Focus();
        PasswordRevealTextBox.CaretIndex = PasswordRevealTextBox.Text.Length;
    }

    private void PasswordVisibilityToggle_Unchecked(object sender, RoutedEventArgs e)
    {
        PasswordBox.Password = PasswordRevealTextBox.Text;
        PasswordRevealTextBox.Visibility = Visibility.Collapsed;
        PasswordBox.Visibility = Visibility.Visible;
        // Clearing keeps plain text out of the hidden box.
        PasswordRevealTextBox.Clear();
        PasswordVisibilityToggle.ToolTip = "顯示密碼";
        PasswordBox.Focus();
    }

    private string GetPasswordValue()
    {
        // Only the visible box holds current edits.
        return PasswordVisibilityToggle.IsChecked == true
            ? PasswordRevealTextBox.Text
            : PasswordBox.Password;
    }

    private void ApAphCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        UpdateGroupLoginFields();
    }

    private void UpdateGroupLoginFields()
    {
        // A null IsChecked counts as unchecked and hides the fields.
        var visibility = ApAphCheckBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        CertificateUserIdLabel.Visibility = visibility;
        CertificateUserIdBox.Visibility = visibility;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
