/*
 * Shows the activation dialog that App opens when the startup license check does not allow a
 * start. It fills the key and machine-id boxes from LicenseService, then either sends a normalized
 * key to LicenseService.ActivateAsync or lets the user continue on trial. The window closes only
 * through DialogResult: true after a successful activation or a trial choice, false on exit, and
 * App reads that value from ShowDialog.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;

namespace BrivoLio.Windows
{
    /// <summary>授权激活窗口：输入授权码、试用或退出。</summary>
    public partial class ActivationWindow : Window
    {
        private readonly LicenseCheckResult _status;

        public ActivationWindow(LicenseCheckResult status)
        {
            InitializeComponent();
            // A null status is replaced by a default LicenseCheckResult, so the later reads of
            // TrialDaysLeft and Message need no null checks.
            _status = status ?? new LicenseCheckResult();

            KeyBox.Text = LicenseService.GetStoredKey();
            MachineBox.Text = LicenseService.MachineId;

            // The trial button appears only while trial days remain. A stored Message takes
            // priority over the computed trial-days line, and with neither the status text keeps
            // its XAML value.
            TrialButton.Visibility = _status.TrialDaysLeft > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (!string.IsNullOrEmpty(_status.Message))
            {
                StatusText.Text = _status.Message;
            }
            else if (_status.TrialDaysLeft > 0)
            {
                StatusText.Text = "试用中，剩余 " + _status.TrialDaysLeft + " 天。";
            }

            // Focus is set on Loaded, once the window is shown. Selecting all lets a typed key
            // replace the stored one.
            Loaded += (_, __) =>
            {
                KeyBox.Focus();
                KeyBox.SelectAll();
            };
        }

        private async void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            // NormalizeKey returns null for input it rejects. Otherwise the normalized form is
            // written back, so the user sees exactly what is sent.
            string key = LicenseService.NormalizeKey(KeyBox.Text);
            if (key == null)
            {
                ShowError("授权码格式不正确，应为 QL-XXXX-XXXX-XXXX-XXXX。");
                return;
            }
            KeyBox.Text = key;

            // Both buttons stay disabled during the await, so a second click cannot start another
            // activation or close the dialog mid-request. They are restored only on failure.
            ActivateButton.IsEnabled = false;
            ActivateButton.Content = "激活中...";
            TrialButton.IsEnabled = false;
            StatusText.Foreground = (Brush)FindResource("TextMuted");
            StatusText.Text = "正在连接授权服务器...";

            ActivationResult result = await LicenseService.ActivateAsync(key);
            if (result.Ok)
            {
                StatusText.Foreground = (Brush)FindResource("Success");
                StatusText.Text = "激活成功。";
                // Setting DialogResult closes the modal window and makes ShowDialog return true.
                DialogResult = true;
            }
            else
            {
                ActivateButton.IsEnabled = true;
                ActivateButton.Content = "激活";
                TrialButton.IsEnabled = true;
                ShowError(result.Message);
            }
        }

        private void ShowError(string message)
        {
            StatusText.Foreground = (Brush)FindResource("Danger");
            StatusText.Text = message;
        }

        private void TrialButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void ExitButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void BuyButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute lets the shell open the purchase address in the default handler
                // rather than treating it as an executable.
                Process.Start(new ProcessStartInfo { FileName = LicenseService.PurchaseUrl, UseShellExecute = true });
            }
            catch (Exception) { }
        }

        private void CopyMachineButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clipboard access can throw when another process holds the clipboard, so a
                // failure is reported in the status line instead of leaving the handler.
                Clipboard.SetText(LicenseService.MachineId);
                StatusText.Foreground = (Brush)FindResource("Success");
                StatusText.Text = "机器码已复制。";
            }
            catch (Exception)
            {
                ShowError("复制失败，请手动选择机器码复制。");
            }
        }
    }
}
