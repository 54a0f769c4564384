/*
 * Shows the saved servers from a ServerStore in a ListView and routes the user's actions to
 * dialogs and child windows. Every change goes through the store (Upsert or Delete), and then
 * RefreshServers reloads the whole list from what Load returns. Opening a server or a local file
 * hides this window and shows a BrowserWindow or PlayerWindow, whose Closed handler shows and
 * activates this window again. Context-menu commands act on the list's selected item, which the
 * right-button preview handler sets before the menu opens.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace BrivoLio.Windows
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Single store instance; every read and write of the server list goes through it, and its
        /// FilePath is handed to the settings window.
        /// </summary>
        private readonly ServerStore _store = new ServerStore();
        /// <summary>
        /// Set as ItemsSource once in the constructor; RefreshServers clears and refills this same
        /// collection, so the binding never has to be replaced.
        /// </summary>
        private readonly ObservableCollection<Server> _servers = new ObservableCollection<Server>();
        /// <summary>
        /// Compared against UtcNow; MinValue lets the very first click pass the 600 ms check.
        /// </summary>
        private DateTime _lastServerOpenTime = DateTime.MinValue;
        public MainWindow()
        {
            InitializeComponent();
            VersionBadgeText.Text = BuildInfo.DisplayVersion;
            UpdateTitle();
            ServerList.ItemsSource = _servers;
            // The list is first filled when the window has loaded, not during construction.
            Loaded += (_, __) => RefreshServers();
        }

        private void UpdateTitle()
        {
            // ShortStatus may be empty, in which case the title shows only the version, without
            // the separator.
            string license = LicenseService.ShortStatus();
            Title = "JalveZa Windows  " + BuildInfo.DisplayVersion +
                (string.IsNullOrEmpty(license) ? string.Empty : "  ·  " + license);
        }

        private void RefreshServers()
        {
            _servers.Clear();
            foreach (Server server in _store.Load()) _servers.Add(server);
            // The empty-state panel is visible only when the store returned no servers.
            EmptyState.Visibility = _servers.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void AddServerButton_Click(object sender, RoutedEventArgs e)
        {
            // Null opens the dialog for a new server; nothing is saved unless it returns true and
            // Result is set.
            ServerDialog dialog = new ServerDialog(null);
            dialog.Owner = this;
            if (dialog.ShowDialog() == true && dialog.Result != null)
            {
                // Upsert serves both new and edited servers; the list is then rebuilt from the
                // store rather than patched.
                _store.Upsert(dialog.Result);
                RefreshServers();
            }
        }

        private void OpenLocalButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "打开视频、音频或 ISO",
                Filter = "媒体文件|*.mkv;*.mp4;*.m4v;*.mov;*.m2ts;*.mts;*.ts;*.iso;*.avi;*.mpg;*.mpeg;*.webm;*.flv;*.mp3;*.flac;*.ape;*.wav;*.m4a;*.aac;*.ogg;*.opus;*.wma;*.mka;*.dts;*.ac3|所有文件|*.*",
                CheckFileExists = true
            };
            if (dialog.ShowDialog(this) == true)
            {
                // The file size goes to the player; if the file no longer exists at this point, -1
                // is passed instead.
                FileInfo info = new FileInfo(dialog.FileName);
                PlayerWindow player = new PlayerWindow(dialog.FileName, Path.GetFileName(dialog.FileName), null, info.Exists ? info.Length : -1);
                player.Owner = this;
                // Attached before Hide so that closing the player brings this window back and
                // focuses it.
                player.Closed += (_, __) => { Show(); Activate(); };
                Hide();
                player.Show();
            }
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            SettingsWindow dialog = new SettingsWindow(_store.FilePath);
            dialog.Owner = this;
            dialog.ShowDialog();
            // Runs after the modal dialog closes, so the title picks up any change in the license
            // status.
            UpdateTitle();
        }

        // 左键单击服务器列表项即打开；600 毫秒内的重复点击忽略。
        private void ServerList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // ContainerFromElement walks up from the clicked element to its ListViewItem; clicks
            // on empty space give null and are ignored.
            ListViewItem item = ItemsControl.ContainerFromElement(ServerList, e.OriginalSource as DependencyObject) as ListViewItem;
            if (item == null) return;
            if ((DateTime.UtcNow - _lastServerOpenTime).TotalMilliseconds < 600) return;
            _lastServerOpenTime = DateTime.UtcNow;
            // Keeps the selection in step with the server being opened.
            item.IsSelected = true;
            OpenServer(item.DataContext as Server);
        }

        private void OpenServerMenu_Click(object sender, RoutedEventArgs e)
        {
            Server s = ServerFromMenu(sender);
            if (s != null) OpenServer(s);
        }
        private void EditServerMenu_Click(object sender, RoutedEventArgs e)
        {
            Server s = ServerFromMenu(sender);
            if (s == null) return;
            // The existing server is passed in, and the edited Result is written back through
            // Upsert.
            ServerDialog dialog = new ServerDialog(s);
            dialog.Owner = this;
            if (dialog.ShowDialog() == true && dialog.Result != null) { _store.Upsert(dialog.Result); RefreshServers(); }
        }
        private void DeleteServerMenu_Click(object sender, RoutedEventArgs e)
        {
            Server s = ServerFromMenu(sender);
            if (s == null) return;
            if (MessageBox.Show(this, "确定删除服务器“" + s.DisplayName + "”？", "删除服务器", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // Deletes by Id, then reloads the list from the store.
                _store.Delete(s.Id);
                RefreshServers();
            }
        }

        // 右击先选中该项，上下文菜单才能取到当前选中。
        private void ServerList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Same container lookup as the left-click handler; focusing the item makes it the
            // current one for the menu.
            ListViewItem item = ItemsControl.ContainerFromElement(ServerList, e.OriginalSource as DependencyObject) as ListViewItem;
            if (item != null) { item.IsSelected = true; item.Focus(); }
        }

        private Server ServerFromMenu(object sender)
        {
            // The sender is not used; the target is whatever item is selected, which the
            // right-button preview handler has just set.
            return ServerList.SelectedItem as Server;
        }

        private void OpenServer(Server server)
        {
            // Null arrives when the item's DataContext is not a Server.
            if (server == null) return;
            BrowserWindow browser = new BrowserWindow(server);
            browser.Owner = this;
            // Same hide-and-restore pattern as local playback.
            browser.Closed += (_, __) => { Show(); Activate(); };
            Hide();
            browser.Show();
        }
    }
}
