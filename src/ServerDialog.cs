/*
 * Dialog for adding or editing a WebDAV server record. The constructor fills the fields from an
 * existing record. Save checks the address with ServerStore.NormalizeBaseUrl, then stores the
 * record in Result and closes the dialog with a true DialogResult.
 */
using System;
using System.Windows;

namespace BrivoLio.Windows {
    /// <summary>
    /// WebDAV 服务器添加 / 编辑对话框。地址必填，名称可选（默认取域名）。
    /// </summary>
    public partial class ServerDialog : Window {
        private readonly Server _editing;

        public Server Result { get; private set; }

        public ServerDialog(Server existing) {
            InitializeComponent();
            _editing = existing;
            if (existing != null) {
                Heading.Text = "编辑 WebDAV 服务器";
                NameBox.Text = existing.Name;
                UrlBox.Text = existing.Url;
                UserBox.Text = existing.Username;
                PasswordBox.Password = existing.Password;
            }
            Loaded += (s, e) => NameBox.Focus();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e) {
            var normalized = ServerStore.NormalizeBaseUrl(UrlBox.Text);
            if (normalized == null) {
                ErrorText.Text = "请输入有效的 http:// 或 https:// WebDAV 地址。";
                UrlBox.Focus();
                return;
            }
            var name = (NameBox.Text ?? string.Empty).Trim();
            if (name.Length == 0) {
                Uri uri;
                name = Uri.TryCreate(normalized, UriKind.Absolute, out uri) ? uri.Host : "WebDAV";
            }
            // When editing, the passed-in object is changed in place and returned, so its Id stays
            // the same and Upsert replaces the stored entry.
            var value = _editing ?? new Server();
            value.Name = name;
            value.Url = normalized;
            value.Username = (UserBox.Text ?? string.Empty).Trim();
            value.Password = PasswordBox.Password ?? string.Empty;
            Result = value;
            DialogResult = true;
        }
    }
}
