/*
 * Window that shows the version and config path, shows and changes the license state through
 * LicenseService, and edits the proxy state held by ProxySettings. The constructor fills the
 * license and proxy sections once. The license section is refreshed after activation or
 * deactivation, and the proxy summary after a successful save.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;

namespace BrivoLio.Windows {
    /// <summary>
    /// 设置窗口：版本号、配置路径（只读）、授权、代理设置（直连/系统/手动）。
    /// </summary>
    public partial class SettingsWindow : Window {
        private readonly string _configPath;

        public SettingsWindow(string configPath) {
            InitializeComponent();
            _configPath = configPath ?? string.Empty;
            VersionText.Text = "JalveZa Windows  " + BuildInfo.DisplayVersion;
            ConfigPathText.Text = _configPath;
            LoadLicenseSettings();
            LoadProxySettings();
        }

        private void LoadLicenseSettings() {
            LicenseSummaryText.Text = LicenseService.StatusDescription();
            LicenseKeyText.Text = LicenseService.MaskedKey();
        }

        private void ActivateLicenseButton_Click(object sender, RoutedEventArgs e) {
            var window = new ActivationWindow(LicenseService.EvaluateAtStartup());
            window.Owner = this;
            // The license section is refreshed only when the activation dialog reports success.
            if (window.ShowDialog() == true) {
                LoadLicenseSettings();
            }
        }

        private async void DeactivateLicenseButton_Click(object sender, RoutedEventArgs e) {
            var confirm = MessageBox.Show(
                this,
                "解除后本机将失去授权，确定解除本机绑定吗？\n\n换机时请先在旧设备上解除，再在新设备激活。",
                "JalveZa Windows",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) {
                return;
            }
            // Shown while the call is pending; LoadLicenseSettings replaces it afterwards,
            // whatever the result.
            LicenseSummaryText.Text = "正在解除绑定...";
            var result = await LicenseService.DeactivateAsync();
            MessageBox.Show(this, result.Message, "JalveZa Windows", MessageBoxButton.OK,
                result.Ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
            LoadLicenseSettings();
        }

        private void LoadProxySettings() {
            ProxySettings.EnsureLoaded();
            // The combo box index serves as the ProxyMode number in both directions, so the item
            // order must match the enum's values.
            ProxyModeBox.SelectedIndex = (int)ProxySettings.Mode;
            ProxyHostBox.Text = ProxySettings.Host;
            ProxyPortBox.Text = ProxySettings.Port.ToString(CultureInfo.InvariantCulture);
            ProxyUserBox.Text = ProxySettings.Username;
            ProxyPasswordBox.Password = ProxySettings.Password;
            BypassLanBox.IsChecked = ProxySettings.BypassLan;
            UpdateManualPanel();
            ProxySummaryText.Text = "当前：" + ProxySettings.Describe();
        }

        private void UpdateManualPanel() {
            // In other modes the manual fields stay visible but are disabled and dimmed, and their
            // values are still passed to Save.
            var manual = ProxyModeBox.SelectedIndex == (int)ProxyMode.Manual;
            ManualProxyPanel.IsEnabled = manual;
            ManualProxyPanel.Opacity = manual ? 1.0 : 0.45;
        }

        private void ProxyModeBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
            // SelectionChanged can fire while InitializeComponent is still building the window,
            // before the panel field is assigned.
            if (ManualProxyPanel != null) {
                UpdateManualPanel();
            }
        }

        private void SaveProxyButton_Click(object sender, RoutedEventArgs e) {
            int port;
            if (!int.TryParse(ProxyPortBox.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out port)) {
                // An unreadable port becomes 0, which Save rejects in Manual mode; in the other
                // modes 0 is saved and becomes 7890 when the file is next loaded.
                port = 0;
            }
            var modeIndex = ProxyModeBox.SelectedIndex;
            // A selection outside the known range, such as -1 when nothing is selected, is saved
            // as Direct.
            if (modeIndex < (int)ProxyMode.Direct || modeIndex > (int)ProxyMode.Manual) {
                modeIndex = (int)ProxyMode.Direct;
            }
            var error = ProxySettings.Save(
                (ProxyMode)modeIndex,
                ProxyHostBox.Text,
                port,
                ProxyUserBox.Text,
                ProxyPasswordBox.Password,
                BypassLanBox.IsChecked == true);
            if (error != null) {
                MessageBox.Show(this, error, "JalveZa Windows", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Shown only after a successful save; a failed save returned early with its message.
            ProxySummaryText.Text = "当前：" + ProxySettings.Describe() + "（重新进入网盘或重启程序后生效）";
        }

        private void OpenFolderButton_Click(object sender, RoutedEventArgs e) {
            if (string.IsNullOrWhiteSpace(_configPath)) {
                return;
            }
            try {
                var directory = Path.GetDirectoryName(_configPath);
                if (Directory.Exists(directory)) {
                    // The folder path is quoted so that a path with spaces reaches Explorer as one
                    // argument; if the folder does not exist, nothing happens.
                    Process.Start("explorer.exe", "\"" + directory + "\"");
                }
            } catch (Exception error) {
                MessageBox.Show(this, "无法打开配置文件夹：\n" + error.Message, "JalveZa Windows",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) {
            Close();
        }
    }
}
