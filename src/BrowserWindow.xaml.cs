/*
 * Browses one server's WebDAV folders and opens playable files in a player window. LoadAsync lists
 * a URL through the window's WebDavClient and swaps the result into _entries, which the list view
 * shows directly. Each new load cancels the previous one, so only the latest listing lands.
 * Entering a folder pushes the current URL onto _backStack and Back pops it, closing the window
 * when the stack is empty. Opening a media file builds a playlist of the playable entries in the
 * current listing, each with stem-matched subtitles, and hides this window until the player
 * closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace BrivoLio.Windows
{
    public partial class BrowserWindow : Window
    {
        /// <summary>
        /// Picked from the sort menu. In both modes directories stay ahead of files.
        /// </summary>
        private enum SortMode
        {
            Name,
            Date
        }

        private readonly Server _server;
        private readonly List<DavEntry> _entries = new List<DavEntry>();
        private readonly Stack<string> _backStack = new Stack<string>();
        private readonly WebDavClient _client;
        private readonly string _rootUrl;
        private CancellationTokenSource _loadCancellation;
        private string _currentUrl;
        /// <summary>
        /// Used to drop clicks that arrive within 600 ms of the last open.
        /// </summary>
        private DateTime _lastOpenTime = DateTime.MinValue;
        /// <summary>
        /// Set in Closing, so loads that finish late and the player's Closed handler leave the
        /// window alone.
        /// </summary>
        private bool _closing;
        private SortMode _sortMode = SortMode.Name;
        private bool _sortDescending;

        public BrowserWindow(Server server)
        {
            InitializeComponent();
            _server = server;
            // The check for a null root URL happens in Loaded, before any request is made.
            _rootUrl = ServerStore.NormalizeBaseUrl(server.Url);
            _currentUrl = _rootUrl;
            _client = new WebDavClient(server.Username, server.Password);
            ServerBadge.Text = server.DisplayName.ToUpperInvariant();
            // The list binds to this same List instance, which raises no change notifications.
            // Every change to _entries is therefore followed by Items.Refresh.
            FileList.ItemsSource = _entries;
        }

        private void BrowserWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (_rootUrl == null)
            {
                ShowError("服务器地址无效，请编辑服务器地址。");
                return;
            }
            LoadAsync(_currentUrl);
        }

        /// <summary>
        /// Declared async void because it is started from event handlers. Each call replaces the
        /// previous CancellationTokenSource, which cancels any request still in flight.
        /// </summary>
        private async void LoadAsync(string target)
        {
            _loadCancellation?.Cancel();
            _loadCancellation?.Dispose();
            // _currentUrl is updated before the request, so the header and Refresh refer to the
            // target even if loading fails.
            _currentUrl = target;
            _loadCancellation = new CancellationTokenSource();
            CancellationToken token = _loadCancellation.Token;

            ShowLoading();
            try
            {
                List<DavEntry> entries = await _client.ListAsync(target, token);
                // A superseded or closing load returns without touching the UI. This stops an
                // older, slower response from overwriting a newer listing.
                if (token.IsCancellationRequested || _closing)
                {
                    return;
                }
                _entries.Clear();
                _entries.AddRange(entries);
                ApplySort();
                FileList.Items.Refresh();
                ShowContent();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Errors from a cancelled load, or one finishing while the window closes, are not
                // shown, for the same reason.
                if (!token.IsCancellationRequested && !_closing)
                {
                    ShowError(Describe(ex));
                }
            }
        }

        private void ShowLoading()
        {
            LoadingPanel.Visibility = Visibility.Visible;
            EmptyPanel.Visibility = Visibility.Collapsed;
            ErrorPanel.Visibility = Visibility.Collapsed;
            FileList.Visibility = Visibility.Collapsed;
            FileList.IsEnabled = false;
            StatusText.Text = "正在读取...";
            UpdateHeader();
        }

        private void ShowContent()
        {
            LoadingPanel.Visibility = Visibility.Collapsed;
            ErrorPanel.Visibility = Visibility.Collapsed;
            FileList.Visibility = Visibility.Visible;
            FileList.IsEnabled = true;
            EmptyPanel.Visibility = _entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            StatusText.Text = "共 " + _entries.Count + " 项";
            UpdateHeader();
        }

        private void ShowError(string message)
        {
            LoadingPanel.Visibility = Visibility.Collapsed;
            EmptyPanel.Visibility = Visibility.Collapsed;
            FileList.Visibility = Visibility.Collapsed;
            FileList.IsEnabled = false;
            ErrorPanel.Visibility = Visibility.Visible;
            ErrorText.Text = message;
            StatusText.Text = "读取失败";
            UpdateHeader();
        }

        /// <summary>
        /// Builds the title from the path below the root. At the root it shows the server name.
        /// Deeper, it shows the last segment as the heading and the server name joined with the
        /// relative path, e.g. root /dav/ and /dav/Movies/2020/ give Movies / 2020.
        /// </summary>
        private void UpdateHeader()
        {
            string relative = RelativePath(_currentUrl);
            if (string.IsNullOrEmpty(relative))
            {
                Title = _server.DisplayName;
                TitleText.Text = _server.DisplayName;
                PathText.Text = "WebDAV 根目录";
            }
            else
            {
                string leaf = LeafName(_currentUrl);
                string heading = string.IsNullOrEmpty(leaf) ? _server.DisplayName : leaf;
                Title = heading;
                TitleText.Text = heading;
                PathText.Text = _server.DisplayName + "  /  " + relative;
            }
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            NavigateUp();
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            LoadAsync(_currentUrl);
        }

        private void NavigateUp()
        {
            // An empty history means this is the root view, so Back closes the browser.
            if (_backStack.Count == 0)
            {
                Close();
                return;
            }
            _currentUrl = _backStack.Pop();
            LoadAsync(_currentUrl);
        }

        private void FileList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // ContainerFromElement maps the clicked element to its row. Clicks on empty space give
            // null and are ignored.
            ListViewItem item = FileList.ContainerFromElement(e.OriginalSource as DependencyObject) as ListViewItem;
            if (item == null)
            {
                return;
            }
            // Clicks within 600 ms of the last open are ignored, so the second click of a double
            // click does not open the entry again.
            if ((DateTime.UtcNow - _lastOpenTime).TotalMilliseconds < 600)
            {
                return;
            }
            _lastOpenTime = DateTime.UtcNow;
            item.IsSelected = true;
            OpenEntry(item.DataContext as DavEntry);
        }

        private void OpenFileMenu_Click(object sender, RoutedEventArgs e)
        {
            OpenEntry(EntryFromMenu(sender));
        }

        private void DetailsFileMenu_Click(object sender, RoutedEventArgs e)
        {
            ShowDetails(EntryFromMenu(sender));
        }

        private void DetailsButton_Click(object sender, RoutedEventArgs e)
        {
            DavEntry entry = FileList.SelectedItem as DavEntry;
            if (entry == null)
            {
                MessageBox.Show(this, "请先选择一个文件或文件夹。", "JalveZa Windows", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            ShowDetails(entry);
        }

        private void ShowDetails(DavEntry entry)
        {
            if (entry == null)
            {
                return;
            }
            // Unknown values show as a dash: directories have no size, and DateTimeOffset.MinValue
            // marks a missing modification time.
            string kind = entry.IsDirectory ? "文件夹" : MediaTypes.Label(entry.Name, entry.ContentType);
            string size = entry.IsDirectory ? "-" : FormatBytes(entry.Size);
            string modified = entry.LastModified == DateTimeOffset.MinValue ? "-" : entry.LastModified.LocalDateTime.ToString("yyyy-MM-dd HH:mm");
            MessageBox.Show(this, "类型：" + kind + "\n大小：" + size + "\n修改时间：" + modified + "\n\n" + entry.Url, entry.Name, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void SortButton_Click(object sender, RoutedEventArgs e)
        {
            if (SortButton.ContextMenu != null)
            {
                SortButton.ContextMenu.PlacementTarget = SortButton;
                SortButton.ContextMenu.Placement = PlacementMode.Bottom;
                SortButton.ContextMenu.IsOpen = true;
            }
        }

        private void SortOption_Click(object sender, RoutedEventArgs e)
        {
            MenuItem item = sender as MenuItem;
            // The menu item's Tag picks the mode. A missing or unrecognised tag falls back to name
            // ascending.
            switch (item != null ? item.Tag as string : null)
            {
                case "NameDesc":
                    _sortMode = SortMode.Name;
                    _sortDescending = true;
                    break;
                case "DateDesc":
                    _sortMode = SortMode.Date;
                    _sortDescending = true;
                    break;
                case "DateAsc":
                    _sortMode = SortMode.Date;
                    _sortDescending = false;
                    break;
                default:
                    _sortMode = SortMode.Name;
                    _sortDescending = false;
                    break;
            }
            ApplySort();
            FileList.Items.Refresh();
            UpdateSortButton();
        }

        private void ApplySort()
        {
            _entries.Sort(CompareEntries);
        }

        private int CompareEntries(DavEntry left, DavEntry right)
        {
            // Directories come first, and this return happens before the descending flag is
            // applied. Reversing the order therefore never moves files above folders.
            if (left.IsDirectory != right.IsDirectory)
            {
                return left.IsDirectory ? -1 : 1;
            }

            int result;
            if (_sortMode == SortMode.Date)
            {
                // Equal timestamps fall back to a case-insensitive name compare, which gives a
                // defined order for entries with the same time.
                result = left.LastModified.CompareTo(right.LastModified);
                if (result == 0)
                {
                    result = string.Compare(left.Name, right.Name, StringComparison.CurrentCultureIgnoreCase);
                }
            }
            else
            {
                result = string.Compare(left.Name, right.Name, StringComparison.CurrentCultureIgnoreCase);
            }
            return _sortDescending ? -result : result;
        }

        private void UpdateSortButton()
        {
            string direction = _sortDescending ? "↓" : "↑";
            string label = _sortMode == SortMode.Date ? "时间" : "名称";
            SortButton.Content = "排序：" + label + " " + direction;
        }

        private void FileList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The row under the pointer is selected before the context menu opens. EntryFromMenu
            // reads SelectedItem, so the menu acts on that row.
            ListViewItem item = FileList.ContainerFromElement(e.OriginalSource as DependencyObject) as ListViewItem;
            if (item != null)
            {
                item.IsSelected = true;
                item.Focus();
            }
        }

        private DavEntry EntryFromMenu(object sender)
        {
            return FileList.SelectedItem as DavEntry;
        }

        private void OpenEntry(DavEntry entry)
        {
            if (entry == null)
            {
                return;
            }
            if (entry.IsDirectory)
            {
                _backStack.Push(_currentUrl);
                LoadAsync(entry.Url);
                return;
            }
            if (!entry.IsPlayable)
            {
                MessageBox.Show(this, "这个文件不是可播放的视频或音频。", "JalveZa Windows", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The header is preformatted as a full Authorization header line for the player, or
            // null when the client has none.
            string auth = _client.AuthorizationHeader == null ? null : "Authorization: " + _client.AuthorizationHeader;
            var playlist = new List<PlaylistItem>();
            int startIndex = 0;
            // The playlist holds only playable entries, in the current sorted order. startIndex is
            // the clicked entry's position among them, matched by URL, and stays 0 if no URL
            // matches.
            foreach (DavEntry candidate in _entries)
            {
                if (!candidate.IsPlayable)
                {
                    continue;
                }
                if (candidate.Url == entry.Url)
                {
                    startIndex = playlist.Count;
                }
                playlist.Add(new PlaylistItem(candidate.Url, candidate.Name, auth, candidate.Size, FindSubtitleUrls(candidate)));
            }

            var player = new PlayerWindow(entry.Url, entry.Name, auth, entry.Size, FindSubtitleUrls(entry), playlist, startIndex)
            {
                Owner = this
            };
            // When the player closes, the browser reappears unless the browser itself is closing.
            player.Closed += (_, __) =>
            {
                if (!_closing)
                {
                    Show();
                    Activate();
                }
            };
            // Hide rather than Close keeps the listing, history and client alive for when playback
            // ends.
            Hide();
            player.Show();
        }

        private List<string> FindSubtitleUrls(DavEntry entry)
        {
            var results = new List<string>();
            // A subtitle matches when its stem equals the media stem, or starts with that stem
            // plus a dot, ignoring case. For Movie.mkv, movie.srt and Movie.en.ass match, but
            // Movie2.srt does not.
            string stem = entry.Stem.ToLowerInvariant();
            foreach (DavEntry candidate in _entries)
            {
                if (!candidate.IsSubtitle)
                {
                    continue;
                }
                string candidateStem = candidate.Stem.ToLowerInvariant();
                if (candidateStem == stem || candidateStem.StartsWith(stem + ".", StringComparison.Ordinal))
                {
                    results.Add(candidate.Url);
                }
            }
            return results;
        }

        private string Describe(Exception error)
        {
            if (error is WebDavClient.DavException dav)
            {
                // Known HTTP statuses get specific messages. -2 is reported as unreadable listing
                // data and -1 shows the exception's own message. Any other value of zero or less
                // is shown as a network error.
                switch (dav.StatusCode)
                {
                    case 401:
                        return "认证失败，请检查用户名和密码。";
                    case 403:
                        return "服务器拒绝访问这个目录。";
                    case 404:
                        return "目录不存在或已被移动。";
                    case 405:
                        return "服务器不允许 PROPFIND 请求。";
                    case -2:
                        return "无法解析 WebDAV 返回的目录数据。";
                    case -1:
                        return dav.Message;
                    default:
                        return dav.StatusCode > 0 ? "服务器返回 HTTP " + dav.StatusCode + "。" : "网络错误：" + dav.Message;
                }
            }
            if (error is OperationCanceledException)
            {
                return "请求已取消。";
            }
            // Falls back to the exception type name when the message is empty.
            return "网络错误：" + (string.IsNullOrEmpty(error.Message) ? error.GetType().Name : error.Message);
        }

        private string RelativePath(string url)
        {
            // If either URL fails to parse, the result is an empty path, which UpdateHeader treats
            // as the root.
            if (!Uri.TryCreate(_rootUrl, UriKind.Absolute, out Uri rootUri) ||
                !Uri.TryCreate(url, UriKind.Absolute, out Uri itemUri))
            {
                return string.Empty;
            }
            string[] rootParts = rootUri.AbsolutePath.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            string[] itemParts = itemUri.AbsolutePath.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            // Segments beyond the root's segment count form the relative path, each
            // percent-decoded. For example, root /dav/ and item /dav/My%20Films/ give My Films.
            int common = Math.Min(rootParts.Length, itemParts.Length);
            var relative = new List<string>();
            for (int i = common; i < itemParts.Length; i++)
            {
                relative.Add(Uri.UnescapeDataString(itemParts[i]));
            }
            return string.Join(" / ", relative.ToArray());
        }

        private static string LeafName(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
            {
                return string.Empty;
            }
            string[] parts = uri.AbsolutePath.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            // Takes the last non-empty segment, so a trailing slash on a folder URL is ignored.
            return parts.Length == 0 ? string.Empty : Uri.UnescapeDataString(parts[parts.Length - 1]);
        }

        /// <summary>
        /// Divides by 1024 until the value drops below 1024 or the unit reaches TB. For example,
        /// 1,572,864 bytes gives 1.5 MB, and negative sizes are shown as unknown.
        /// </summary>
        public static string FormatBytes(long bytes)
        {
            if (bytes < 0)
            {
                return "未知";
            }
            if (bytes < 1024)
            {
                return bytes + " B";
            }
            double value = bytes;
            string[] units = new string[] { "KB", "MB", "GB", "TB" };
            int unit = -1;
            do
            {
                value /= 1024;
                unit++;
            }
            while (value >= 1024 && unit < units.Length - 1);
            return value.ToString("0.0") + " " + units[unit];
        }

        private void BrowserWindow_Closing(object sender, CancelEventArgs e)
        {
            // _closing is set first, so a pending load or the player's Closed handler sees it.
            // Nulling the token source keeps a later LoadAsync from cancelling one that is already
            // disposed.
            _closing = true;
            _loadCancellation?.Cancel();
            _loadCancellation?.Dispose();
            _loadCancellation = null;
            _client.Dispose();
        }
    }
}
