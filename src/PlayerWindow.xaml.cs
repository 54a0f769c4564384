/*
 * Runs a media player window around an MpvPlayer that renders into a native child window handle.
 * It adds a popup control bar that hides on idle, an audio-only view with an animated equalizer,
 * playlist advance with repeat modes, and ISO playback through a local stream server object.
 * StartPlayer runs once the window has loaded and the host handle exists. It creates the player
 * and two polling timers, then loads the source directly or through StartIsoPlayback. Player
 * callbacks are posted to the dispatcher. End of file is detected both from the EndFile event and
 * by polling IsEofReached, with _switching and _endHandled allowing one advance per item.
 * _isoGeneration lets a slow ISO start notice that a newer load or window close has replaced it.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace BrivoLio.Windows {
    public partial class PlayerWindow : Window {
        /// <summary>
        /// Native layout for the Win32 POINT filled by GetCursorPos; sequential layout keeps X
        /// before Y as the native call expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct POINT {
            public int X;
            public int Y;
        }

        /// <summary>
        /// Reads the cursor in screen coordinates, so the controls timer can detect movement
        /// without relying on WPF mouse events.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT lpPoint);

        /// <summary>
        /// Per-item source data; LoadPlaylistItem overwrites these four fields when the playlist
        /// advances.
        /// </summary>
        private string _source;
        private string _headers;
        private long _sourceSize;
        private IList<string> _subtitleUrls;
        /// <summary>
        /// May be null; _playlistIndex is -1 when the window was opened without a playlist.
        /// </summary>
        private readonly IList<PlaylistItem> _playlist;
        private int _playlistIndex;
        /// <summary>
        /// Null until StartPlayer succeeds and again after Closing, which is why nearly every
        /// handler checks it first.
        /// </summary>
        private MpvPlayer _player;
        private IsoStreamServer _isoServer;
        /// <summary>
        /// Incremented by each ISO start, item switch and close; an ISO start whose captured value
        /// no longer matches has been superseded.
        /// </summary>
        private int _isoGeneration;
        /// <summary>
        /// Ensures the subtitle URLs are added once per item; cleared whenever a new Load is
        /// issued.
        /// </summary>
        private bool _subtitlesLoaded;
        /// <summary>
        /// True from issuing a Load until FileLoaded; suppresses end handling triggered by the file
        /// being replaced.
        /// </summary>
        private bool _switching;
        /// <summary>
        /// Set once the current item's end has been acted on, so the EndFile event and the EOF poll
        /// cannot both advance the playlist.
        /// </summary>
        private bool _endHandled;
        private DispatcherTimer _timer;
        private DispatcherTimer _audioUiTimer;
        private DispatcherTimer _controlsTimer;
        private PlaybackMode _playbackMode;
        /// <summary>
        /// Number of context menus opened through TrackMenu that have not closed yet; while above
        /// zero the controls stay visible.
        /// </summary>
        private int _openMenuCount;
        private Point _lastCursorPoint;
        private bool _cursorPointKnown;
        /// <summary>
        /// MinValue means the one-second EOF grace check in Timer_Tick passes immediately until a
        /// file has loaded.
        /// </summary>
        private DateTime _loadedAt = DateTime.MinValue;
        private DateTime _lastMouseActivity = DateTime.UtcNow;
        private long _audioTick;
        private bool _controlsVisible = true;
        private readonly List<System.Windows.Shapes.Rectangle> _audioBars = new List<System.Windows.Shapes.Rectangle>();
        private readonly Random _audioRandom = new Random();
        private bool _audioMode;
        /// <summary>
        /// Cycle order for SpeedButton; index 0 is 1.0, so the first click gives 1.25 and the click
        /// after 0.5 wraps back to 1.0.
        /// </summary>
        private readonly double[] _speeds = new double[] { 1.0, 1.25, 1.5, 2.0, 0.75, 0.5 };
        private int _speedIndex;
        /// <summary>
        /// True while Timer_Tick writes the slider, so PositionSlider_ValueChanged can ignore
        /// programmatic changes.
        /// </summary>
        private bool _updating;
        /// <summary>
        /// True while the left button is held on the slider; Timer_Tick stops moving the thumb so
        /// the drag is not overwritten.
        /// </summary>
        private bool _seeking;
        private bool _infoVisible;
        private bool _fullscreen;
        /// <summary>
        /// Window state and style saved on entering fullscreen and restored on leaving it.
        /// </summary>
        private WindowState _previousState;
        private WindowStyle _previousStyle;
        /// <summary>
        /// Current aspect and scale labels; menu items compare these strings with their own labels
        /// to set check marks, so they must match the labels passed to AddAspectItem and
        /// AddScaleItem.
        /// </summary>
        private string _currentAspect = "自动（原始比例）";
        private string _currentScale = "适应窗口";

        public PlayerWindow(string source, string title) : this(source, title, null, -1, null) { }
        public PlayerWindow(string source, string title, string headers) : this(source, title, headers, -1, null) { }
        public PlayerWindow(string source, string title, string headers, long sourceSize) : this(source, title, headers, sourceSize, null) { }
        public PlayerWindow(string source, string title, string headers, long sourceSize, IList<string> subtitleUrls) : this(source, title, headers, sourceSize, subtitleUrls, null, -1) { }
        /// <summary>
        /// The shorter overloads forward here with null subtitles and playlist, -1 for size and -1
        /// for index.
        /// </summary>
        public PlayerWindow(string source, string title, string headers, long sourceSize, IList<string> subtitleUrls, IList<PlaylistItem> playlist, int playlistIndex) {
            // Must run before any named element such as TitleText or VideoHost is touched.
            this.InitializeComponent();
            _source = source;
            _headers = headers;
            _sourceSize = sourceSize;
            _subtitleUrls = subtitleUrls;
            _playlist = playlist;
            _playlistIndex = playlistIndex;
            _playbackMode = PlaybackSettings.Mode;
            this.Title = title;
            TitleText.Text = title;
            // HandleReady and Loaded can arrive in either order; both queue StartPlayer, which
            // starts only when the handle exists and no player has been created.
            VideoHost.HandleReady += VideoHost_HandleReady;
            InitializeEqualizer();
            UpdatePlaybackModeButton();
            // The controls timer starts before the player exists; its tick still polls the cursor
            // but skips the hide logic while _player is null.
            _controlsTimer = new DispatcherTimer();
            _controlsTimer.Interval = TimeSpan.FromMilliseconds(400);
            _controlsTimer.Tick += ControlsTimer_Tick;
            _controlsTimer.Start();
        }

        /// <summary>
        /// Builds 30 equalizer bars whose colours repeat through the four-colour palette; bar 5,
        /// for example, gets colors[1].
        /// </summary>
        private void InitializeEqualizer()
        {
            Color[] colors = new Color[]
            {
                Color.FromRgb(0x4c, 0xc9, 0xf0),
                Color.FromRgb(0x7b, 0x61, 0xff),
                Color.FromRgb(0xf7, 0x25, 0x85),
                Color.FromRgb(0xff, 0xbe, 0x50)
            };

            for (int i = 0; i < 30; i++)
            {
                SolidColorBrush brush = new SolidColorBrush(colors[i % colors.Length]);
                // A frozen brush is immutable, so WPF need not track changes on it.
                brush.Freeze();
                System.Windows.Shapes.Rectangle bar = new System.Windows.Shapes.Rectangle();
                bar.Width = 6;
                bar.Height = 8;
                bar.Margin = new Thickness(2, 0, 2, 0);
                bar.RadiusX = 3;
                bar.RadiusY = 3;
                bar.VerticalAlignment = VerticalAlignment.Bottom;
                bar.Fill = brush;
                bar.Opacity = 0.9;
                EqualizerPanel.Children.Add(bar);
                _audioBars.Add(bar);
            }
        }

        /// <summary>
        /// Deferred at Loaded priority so StartPlayer runs after pending layout work rather than
        /// inside the handle callback.
        /// </summary>
        private void VideoHost_HandleReady(object sender, EventArgs e) {
            Dispatcher.BeginInvoke(new Action(StartPlayer), DispatcherPriority.Loaded);
        }

        private void PlayerWindow_Loaded(object sender, RoutedEventArgs e) {
            UpdateControlBarWidth();
            ShowControls(true);
            Dispatcher.BeginInvoke(new Action(StartPlayer), DispatcherPriority.Loaded);
            Focus();
        }

        private void PlayerWindow_SizeChanged(object sender, SizeChangedEventArgs e) {
            UpdateControlBarWidth();
        }
        /// <summary>
        /// Minimizing closes the popups, which would otherwise stay on screen; restoring shows the
        /// controls and restarts the idle countdown.
        /// </summary>
        private void PlayerWindow_StateChanged(object sender, EventArgs e) {
            if (WindowState == WindowState.Minimized) {
                HideControls();
                if (InfoPopup != null) InfoPopup.IsOpen = false;
            } else {
                ShowControls(true);
            }
        }

        private void PlayerWindow_Deactivated(object sender, EventArgs e) {
            HideControls();
            if (InfoPopup != null) InfoPopup.IsOpen = false;
        }

        /// <summary>
        /// The control bar's width is set explicitly from PlayerRoot; skipped while PlayerRoot has
        /// no width yet before layout.
        /// </summary>
        private void UpdateControlBarWidth() {
            if (ControlBar != null && PlayerRoot != null && PlayerRoot.ActualWidth > 0) {
                ControlBar.Width = PlayerRoot.ActualWidth;
            }
        }

        /// <summary>
        /// Returns early on a second call or before the native handle exists, so at most one player
        /// is created.
        /// </summary>
        private void StartPlayer() {
            if (_player != null || VideoHost.WindowHandle == IntPtr.Zero) return;
            try {
                _player = new MpvPlayer(VideoHost.WindowHandle);
                _player.FileLoaded += Player_FileLoaded;
                _player.EndFile += Player_EndFile;
                // The 500 ms timer drives position, stats, info and the EOF poll; the 75 ms timer
                // only animates the equalizer.
                _timer = new DispatcherTimer();
                _timer.Interval = TimeSpan.FromMilliseconds(500);
                _timer.Tick += Timer_Tick;
                _timer.Start();
                _audioUiTimer = new DispatcherTimer();
                _audioUiTimer.Interval = TimeSpan.FromMilliseconds(75);
                _audioUiTimer.Tick += AudioUiTimer_Tick;
                _audioUiTimer.Start();
                // Audio mode is chosen from the source type before anything loads;
                // Player_FileLoaded re-evaluates it once HasVideo is known.
                if (MediaTypes.IsAudio(_source)) {
                    EnterAudioMode();
                }
                if (MediaTypes.IsIso(_source)) {
                    StartIsoPlayback();
                } else {
                    _player.Load(_source, _headers);
                }
            } catch (Exception error) {
                MessageBox.Show(this, "无法启动播放核心：\n" + error.Message, "JalveZa Windows", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Fire-and-forget ISO start; the generation captured here tells it, after the await,
        /// whether the window closed or another item started meanwhile.
        /// </summary>
        private async void StartIsoPlayback() {
            int generation = ++_isoGeneration;
            IsoStreamServer server = null;
            TitleText.Text = "正在解析 ISO...";
            StatsText.Text = "正在解析 ISO...";
            try {
                server = new IsoStreamServer(_source, _headers, _sourceSize);
                // Stored before the await so LoadPlaylistItem or Closing can dispose a server that
                // is still starting.
                _isoServer = server;
                await server.StartAsync();
                // Example: this start captured 3, the user picked another item (generation 4), so
                // this server is discarded when StartAsync returns. The field is cleared only if
                // it still points at this server, because a newer one may already be there.
                if (_player == null || generation != _isoGeneration) {
                    server.Dispose();
                    if (ReferenceEquals(_isoServer, server)) _isoServer = null;
                    return;
                }
                string videoName = server.VideoName;
                if (!String.IsNullOrWhiteSpace(videoName)) {
                    Title = videoName;
                    TitleText.Text = videoName;
                }
                StatsText.Text = String.Empty;
                _player.Load(server.StreamUrl, null);
            } catch (Exception error) {
                // On failure the server is disposed. A superseded start stops here without a
                // message, so errors from abandoned loads are not shown.
                if (server != null) {
                    server.Dispose();
                    if (ReferenceEquals(_isoServer, server)) _isoServer = null;
                }
                if (generation != _isoGeneration) return;
                // Replaces the parsing placeholder in the title bar text with the window title.
                TitleText.Text = Title;
                StatsText.Text = String.Empty;
                string log = server == null ? String.Empty : server.DebugLog;
                // Keeps only the last 1200 characters of the debug log so the message box stays
                // readable.
                if (log.Length > 1200) log = log.Substring(log.Length - 1200);
                MessageBox.Show(this, "ISO 解析失败：\n" + error.Message + (String.IsNullOrWhiteSpace(log) ? String.Empty : "\n\n" + log), "JalveZa Windows", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Posted to the dispatcher so UI elements and fields are only changed on the UI thread. It
        /// clears the switch and end flags and stamps _loadedAt for the EOF grace period.
        /// </summary>
        private void Player_FileLoaded(string title) {
            Dispatcher.BeginInvoke(new Action(delegate {
                _switching = false;
                _endHandled = false;
                _loadedAt = DateTime.UtcNow;
				if (_player != null) _player.EnsurePlaying();
                if (!String.IsNullOrWhiteSpace(title)) { this.Title = title; TitleText.Text = title; }
                // Subtitles are attached once per item, after its file has loaded.
                if (!_subtitlesLoaded && _player != null && _subtitleUrls != null) {
                    _subtitlesLoaded = true;
                    foreach (string subtitle in _subtitleUrls) _player.AddSubtitle(subtitle);
                }
                // Switches to the audio view for audio sources and for any file that turns out to
                // have no video stream; otherwise returns to the video view.
                if (MediaTypes.IsAudio(_source) || (_player != null && !_player.HasVideo)) {
                    EnterAudioMode();
                } else {
                    ExitAudioMode();
                }
            }));
        }

        /// <summary>
        /// Ignored while switching, because that end belongs to the outgoing file, and after
        /// Timer_Tick has already handled this item's end.
        /// </summary>
        private void Player_EndFile() {
            Dispatcher.BeginInvoke(new Action(delegate {
                if (_switching) return;
                if (_endHandled) return;
                PlayPauseButton.Content = "播放";
                _endHandled = true;
                HandlePlaybackEnded();
            }));
        }

        /// <summary>
        /// RepeatOne replays, PlayOnce stops, and the remaining modes advance. Past the last item
        /// only RepeatAll wraps: with three items at index 2, RepeatAll loads index 0 and
        /// Sequential stops.
        /// </summary>
        private void HandlePlaybackEnded() {
            if (_player == null) return;
            if (_playbackMode == PlaybackMode.RepeatOne) {
                ReplayCurrent();
                return;
            }
            if (_playbackMode == PlaybackMode.PlayOnce) return;
            if (_playlist == null || _playlist.Count == 0) return;
            int nextIndex = _playlistIndex + 1;
            if (nextIndex >= _playlist.Count) {
                if (_playbackMode != PlaybackMode.RepeatAll) return;
                nextIndex = 0;
            }
            LoadPlaylistItem(nextIndex);
        }

        /// <summary>
        /// Reuses the running ISO server's stream when one exists and starts a new ISO parse
        /// otherwise. _switching keeps the reload from being taken as another end.
        /// </summary>
        private void ReplayCurrent() {
            if (_player == null || String.IsNullOrEmpty(_source)) return;
            _switching = true;
            _subtitlesLoaded = false;
            if (MediaTypes.IsIso(_source)) {
                if (_isoServer == null) {
                    StartIsoPlayback();
                } else {
                    _player.Load(_isoServer.StreamUrl, null);
                }
            } else {
                _player.Load(_source, _headers);
            }
        }

        /// <summary>
        /// Out-of-range indexes are ignored. Bumping the generation and disposing the server
        /// abandons any ISO start still in progress for the previous item.
        /// </summary>
        private void LoadPlaylistItem(int index) {
            if (_player == null || _playlist == null || index < 0 || index >= _playlist.Count) return;
            PlaylistItem item = _playlist[index];
            _playlistIndex = index;
            _switching = true;
            _subtitlesLoaded = false;
            _source = item.Source;
            _headers = item.Headers;
            _sourceSize = item.Size;
            _subtitleUrls = item.SubtitleUrls;
            _isoGeneration++;
            if (_isoServer != null) {
                _isoServer.Dispose();
                _isoServer = null;
            }
            Title = item.Title;
            TitleText.Text = item.Title;
            StatsText.Text = String.Empty;
            // The view is set from the source type before loading, so the UI matches the new item
            // right away; FileLoaded may still change it.
            if (MediaTypes.IsAudio(_source)) {
                EnterAudioMode();
                UpdateAudioText();
            } else {
                ExitAudioMode();
            }
            if (MediaTypes.IsIso(_source)) {
                StartIsoPlayback();
            } else {
                _player.Load(_source, _headers);
            }
        }

        /// <summary>
        /// Polls every 500 ms. The slider range is set only once the duration is positive, and the
        /// position is clamped to it.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e) {
            if (_player == null) return;
            double duration = _player.Duration;
            double position = _player.TimePosition;
            _updating = true;
            if (duration > 0) {
                PositionSlider.Maximum = duration;
                if (!_seeking) PositionSlider.Value = Math.Min(position, duration);
            }
            TimeText.Text = FormatTime(position) + " / " + FormatTime(duration);
            StatsText.Text = FormatStats();
            PlayPauseButton.Content = _player.IsPaused ? "播放" : "暂停";
            _updating = false;
            if (_audioMode) {
                UpdateAudioText();
            }
            if (_infoVisible) UpdateInfo();
            // Backup end detection for when no EndFile arrives. An EOF state reported within one
            // second of FileLoaded is not acted on, so a new file is not skipped straight away.
            if (!_switching && !_endHandled && _player.IsEofReached) {
                if ((DateTime.UtcNow - _loadedAt).TotalSeconds >= 1.0) {
                    _endHandled = true;
                    PlayPauseButton.Content = "播放";
                    HandlePlaybackEnded();
                }
            }
        }

        /// <summary>
        /// Any mouse movement records activity and reopens the control popup without restarting the
        /// countdown twice.
        /// </summary>
        private void PlayerWindow_PreviewMouseMove(object sender, MouseEventArgs e) {
            _lastMouseActivity = DateTime.UtcNow;
            ShowControls(false);
        }

        /// <summary>
        /// Runs every 400 ms. In audio mode or while paused the controls always show. Seeking, the
        /// info popup, an open menu or hovering the bar keep refreshing the activity time;
        /// otherwise the controls hide 2.5 s after the last activity. Example: activity at 0 s and
        /// ticks at 2.4 s and 2.8 s hide them at 2.8 s.
        /// </summary>
        private void ControlsTimer_Tick(object sender, EventArgs e) {
            UpdateCursorActivity();
            if (!_controlsVisible || _player == null) return;
            if (_audioMode || _player.IsPaused) {
                ShowControls(false);
                return;
            }
            if (_seeking || _infoVisible || _openMenuCount > 0 || ControlBar.IsMouseOver) {
                _lastMouseActivity = DateTime.UtcNow;
                return;
            }
            if ((DateTime.UtcNow - _lastMouseActivity).TotalMilliseconds >= 2500) HideControls();
        }

        /// <summary>
        /// Converts the screen position to window coordinates and counts a move of 1 unit or more
        /// on either axis as activity.
        /// </summary>
        private void UpdateCursorActivity() {
            POINT screenPoint;
            // When the window is inactive or the cursor is outside it, the known flag is cleared,
            // so the next in-window sample counts as movement and shows the controls.
            if (!GetCursorPos(out screenPoint) || !IsActive) { _cursorPointKnown = false; return; }
            Point point;
            // PointFromScreen throws when the window has no presentation source, so that case is
            // treated like an unknown position.
            try { point = PointFromScreen(new Point(screenPoint.X, screenPoint.Y)); }
            catch { _cursorPointKnown = false; return; }
            if (point.X < 0 || point.Y < 0 || point.X > ActualWidth || point.Y > ActualHeight) {
                _cursorPointKnown = false;
                return;
            }
            if (!_cursorPointKnown || Math.Abs(point.X - _lastCursorPoint.X) >= 1 || Math.Abs(point.Y - _lastCursorPoint.Y) >= 1) {
                _lastCursorPoint = point;
                _cursorPointKnown = true;
                _lastMouseActivity = DateTime.UtcNow;
                ShowControls(false);
            }
        }

        /// <summary>
        /// Reopens the popup whenever the flag or the popup's own state says it is closed, which
        /// covers a popup that closed by itself. resetTimer restarts the idle countdown.
        /// </summary>
        private void ShowControls(bool resetTimer) {
            if (!_controlsVisible || !ControlPopup.IsOpen) {
                _controlsVisible = true;
                ControlPopup.IsOpen = true;
            }
            if (resetTimer) _lastMouseActivity = DateTime.UtcNow;
        }

        private void HideControls() {
            if (!_controlsVisible) return;
            _controlsVisible = false;
            ControlPopup.IsOpen = false;
        }

        /// <summary>
        /// Each tracked menu holds the controls open until it closes; closing also restarts the 2.5
        /// s countdown.
        /// </summary>
        private void TrackMenu(ContextMenu menu) {
            _openMenuCount++;
            menu.Closed += delegate {
                _openMenuCount--;
                _lastMouseActivity = DateTime.UtcNow;
            };
        }

        /// <summary>
        /// Audio shows codec and bitrate divided by 1000 (192000 gives "192 kbps"). Video shows fps
        /// and bitrate divided by a million (8500000 gives "8.50 Mbps"). Empty parts are trimmed
        /// away.
        /// </summary>
        private string FormatStats() {
            if (_player == null) return String.Empty;
            if (_audioMode) {
                string audio = _player.AudioCodec;
                string abitrate = _player.AudioBitrate > 0 ? (_player.AudioBitrate / 1000.0).ToString("0", CultureInfo.InvariantCulture) + " kbps" : String.Empty;
                return (audio + "  " + abitrate).Trim();
            }
            string fps = _player.Fps > 0 ? _player.Fps.ToString("0.00", CultureInfo.InvariantCulture) + " fps" : "";
            string bitrate = _player.Bitrate > 0 ? (_player.Bitrate / 1000000.0).ToString("0.00", CultureInfo.InvariantCulture) + " Mbps" : "";
            return (fps + "  " + bitrate).Trim();
        }

        /// <summary>
        /// Rebuilt on every timer tick while the info popup is open. Unknown bitrates show a
        /// placeholder instead of a zero value.
        /// </summary>
        private void UpdateInfo() {
            if (_player == null) {
                InfoText.Text = "播放核心尚未启动。";
                return;
            }
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("播放信息");
            builder.AppendLine();
            builder.AppendLine("标题：" + (_player.MediaTitle ?? Title));
            builder.AppendLine("播放模式：" + PlaybackSettings.ShortLabel(_playbackMode));
            if (_audioMode) {
                builder.AppendLine("类型：纯音频");
                builder.AppendLine("音频：" + _player.AudioCodec);
                builder.AppendLine("音频码率：" + (_player.AudioBitrate > 0 ? (_player.AudioBitrate / 1000.0).ToString("0", CultureInfo.InvariantCulture) + " kbps" : "未知"));
                builder.AppendLine("速度：" + _player.Speed.ToString("0.##", CultureInfo.InvariantCulture) + "x");
                InfoText.Text = builder.ToString();
                return;
            }
            builder.AppendLine("视频：" + _player.VideoCodec + "  " + _player.Width + "×" + _player.Height);
            builder.AppendLine("帧率：" + _player.Fps.ToString("0.00", CultureInfo.InvariantCulture) + " fps");
            builder.AppendLine("平均码率：" + (_player.Bitrate > 0 ? (_player.Bitrate / 1000000.0).ToString("0.00", CultureInfo.InvariantCulture) + " Mbps" : "未知"));
            builder.AppendLine("音频：" + _player.AudioCodec);
            builder.AppendLine("硬解：" + _player.HardwareDecoder);
            builder.AppendLine("速度：" + _player.Speed.ToString("0.##", CultureInfo.InvariantCulture) + "x");
            InfoText.Text = builder.ToString();
        }

        /// <summary>
        /// Bar heights come only from playback position, the tick counter and random jitter, not
        /// from audio samples.
        /// </summary>
        private void AudioUiTimer_Tick(object sender, EventArgs e) {
            if (!_audioMode) return;
            _audioTick++;
            double position = _player == null ? 0 : _player.TimePosition;
            if (double.IsNaN(position) || double.IsInfinity(position)) position = 0;
            bool paused = _player == null || _player.IsPaused;
            // Heights are fractions of the panel height less 10, never below 20. Playing bars
            // range from 0.12 to 1.0 of that; paused bars use 0.04, so with maxHeight 100 they sit
            // at the 5-pixel floor.
            double maxHeight = Math.Max(20, EqualizerPanel.ActualHeight - 10);
            double phase = _audioTick * 0.08;
            for (int i = 0; i < _audioBars.Count; i++) {
                double wave = Math.Abs(Math.Sin(position * (1.6 + i * 0.07) + phase * 0.35 + i * 0.55));
                double pulse = 0.72 + 0.28 * Math.Abs(Math.Sin(position * 3.2 + i * 0.22));
                double height = paused ? 0.04 : Math.Min(1.0, 0.12 + wave * pulse * 0.78 + _audioRandom.NextDouble() * 0.12);
                _audioBars[i].Height = Math.Max(5, height * maxHeight);
            }
        }

        /// <summary>
        /// Can be called repeatedly. The texts are refreshed only on the switch into audio mode;
        /// Timer_Tick keeps them current afterwards.
        /// </summary>
        private void EnterAudioMode() {
            bool changed = !_audioMode;
            _audioMode = true;
            AudioView.Visibility = Visibility.Visible;
            VideoHost.Visibility = Visibility.Collapsed;
            TitlePanel.Visibility = Visibility.Collapsed;
            AspectButton.Visibility = Visibility.Collapsed;
            SubtitleButton.Visibility = Visibility.Collapsed;
            if (changed) {
                UpdateAudioText();
            }
        }

        private void ExitAudioMode() {
            if (!_audioMode) return;
            _audioMode = false;
            AudioView.Visibility = Visibility.Collapsed;
            VideoHost.Visibility = Visibility.Visible;
            TitlePanel.Visibility = Visibility.Visible;
            AspectButton.Visibility = Visibility.Visible;
            SubtitleButton.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The title falls back from media metadata to the title text, then to the source file
        /// name, then to a fixed placeholder. The album is appended to the artist when present.
        /// </summary>
        private void UpdateAudioText() {
            if (!_audioMode) return;
            string title = _player == null ? String.Empty : _player.MediaTitle;
            if (String.IsNullOrWhiteSpace(title)) title = TitleText.Text;
            if (String.IsNullOrWhiteSpace(title)) title = SourceFileName(_source);
            if (String.IsNullOrWhiteSpace(title)) title = "未知音频";
            string artist = _player == null ? String.Empty : _player.MetadataArtist;
            string album = _player == null ? String.Empty : _player.MetadataAlbum;
            if (String.IsNullOrWhiteSpace(artist)) artist = "未知艺术家";
            if (!String.IsNullOrWhiteSpace(album)) artist += "  ·  " + album;
            AudioTitleText.Text = title;
            AudioArtistText.Text = artist;
            StringBuilder meta = new StringBuilder();
            string codec = _player == null ? String.Empty : _player.AudioCodec;
            if (!String.IsNullOrWhiteSpace(codec)) {
                meta.Append("音频 ");
                meta.Append(codec.ToUpperInvariant());
            }
            if (_player != null && _player.AudioBitrate > 0) {
                if (meta.Length > 0) meta.Append("  ·  ");
                meta.Append((_player.AudioBitrate / 1000.0).ToString("0", CultureInfo.InvariantCulture));
                meta.Append(" kbps");
            }
            // Shows a fixed fallback line when neither codec nor bitrate is known.
            if (meta.Length == 0) meta.Append("纯音频播放");
            AudioMetaText.Text = meta.ToString();
        }

        /// <summary>
        /// Unescapes the URI path and drops the extension; "C:\Music\Track 01.flac" gives "Track
        /// 01". Strings that are not absolute URIs throw and fall back to the plain name.
        /// </summary>
        private static string SourceFileName(string source) {
            if (String.IsNullOrWhiteSpace(source)) return String.Empty;
            try {
                Uri uri = new Uri(source);
                return System.IO.Path.GetFileNameWithoutExtension(System.IO.Path.GetFileName(Uri.UnescapeDataString(uri.IsFile ? uri.LocalPath : uri.AbsolutePath)));
            }
            catch {
                return System.IO.Path.GetFileNameWithoutExtension(source);
            }
        }

        /// <summary>
        /// Lists every playback mode with the current one checked; tracked so the controls stay
        /// visible while it is open.
        /// </summary>
        private void PlaybackModeButton_Click(object sender, RoutedEventArgs e) {
            ContextMenu menu = new ContextMenu();
            AddPlaybackModeItem(menu, PlaybackMode.Sequential);
            AddPlaybackModeItem(menu, PlaybackMode.RepeatAll);
            AddPlaybackModeItem(menu, PlaybackMode.RepeatOne);
            AddPlaybackModeItem(menu, PlaybackMode.PlayOnce);
            TrackMenu(menu);
            menu.PlacementTarget = PlaybackModeButton;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
            menu.IsOpen = true;
            e.Handled = true;
        }

        private void AddPlaybackModeItem(ContextMenu menu, PlaybackMode mode) {
            menu.Items.Add(BuildMenuItem(PlaybackSettings.Label(mode), _playbackMode == mode, delegate { SetPlaybackMode(mode); }, true));
        }

        /// <summary>
        /// Also stored in PlaybackSettings.Mode, where later windows pick it up; it affects only
        /// the next end-of-file decision here.
        /// </summary>
        private void SetPlaybackMode(PlaybackMode mode) {
            _playbackMode = mode;
            PlaybackSettings.Mode = mode;
            UpdatePlaybackModeButton();
        }

        private void UpdatePlaybackModeButton() {
            if (PlaybackModeButton == null) return;
            PlaybackModeButton.Content = PlaybackSettings.ShortLabel(_playbackMode);
            PlaybackModeButton.ToolTip = "播放模式：" + PlaybackSettings.Label(_playbackMode);
        }

        /// <summary>
        /// The button's Tag selects the track type, defaulting to audio. If reading tracks fails,
        /// the menu shows an empty list instead of throwing.
        /// </summary>
        private void TrackButton_Click(object sender, RoutedEventArgs e) {
            Button button = sender as Button;
            if (button == null || _player == null) return;
            string type = button.Tag as string;
            if (String.IsNullOrEmpty(type)) type = "audio";
            IList<MpvTrack> tracks;
            try { tracks = _player.GetTracks(); } catch { tracks = new List<MpvTrack>(); }
            ContextMenu menu = new ContextMenu();
            bool hasAny = false;
            bool anySelected = false;
            for (int i = 0; i < tracks.Count; i++) {
                if (tracks[i].Type == type && tracks[i].Selected) { anySelected = true; break; }
            }
            // Subtitle auto and off entries are not checkable. The audio auto entry is checked
            // only when no audio track is selected.
            if (type == "sub") {
                menu.Items.Add(BuildMenuItem("自动选择", null, delegate { if (_player != null) _player.SetSubtitleAuto(); }, true));
                menu.Items.Add(BuildMenuItem("关闭字幕", null, delegate { if (_player != null) _player.SetSubtitleOff(); }, true));
                menu.Items.Add(new Separator());
            } else {
                menu.Items.Add(BuildMenuItem("自动选择", !anySelected, delegate { if (_player != null) _player.SetAudioAuto(); }, true));
                menu.Items.Add(new Separator());
            }
            for (int i = 0; i < tracks.Count; i++) {
                MpvTrack track = tracks[i];
                if (track.Type != type) continue;
                hasAny = true;
                // Copied per iteration so each menu item's handler keeps its own track id.
                long trackId = track.Id;
                menu.Items.Add(BuildMenuItem(track.DisplayName, track.Selected, delegate {
                    if (_player == null) return;
                    if (type == "sub") _player.SetSubtitleTrack(trackId); else _player.SetAudioTrack(trackId);
                }, true));
            }
            if (!hasAny) menu.Items.Add(BuildMenuItem(type == "sub" ? "没有可用字幕" : "没有可用音轨", null, null, false));
            menu.PlacementTarget = button;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
            TrackMenu(menu);
            menu.IsOpen = true;
            e.Handled = true;
        }

        /// <summary>
        /// Builds two submenus whose labels double as the stored selection state, plus a reset
        /// entry.
        /// </summary>
        private void AspectButton_Click(object sender, RoutedEventArgs e) {
            if (_player == null) return;
            ContextMenu menu = new ContextMenu();
            MenuItem ratioMenu = new MenuItem();
            ratioMenu.Header = "画面比例";
            AddAspectItem(ratioMenu, "自动（原始比例）", "no");
            AddAspectItem(ratioMenu, "16:9", "16:9");
            AddAspectItem(ratioMenu, "4:3", "4:3");
            AddAspectItem(ratioMenu, "21:9", "21:9");
            AddAspectItem(ratioMenu, "1:1", "1:1");
            menu.Items.Add(ratioMenu);
            MenuItem scaleMenu = new MenuItem();
            scaleMenu.Header = "缩放模式";
            // Fit keeps aspect with panscan 0. Stretch drops aspect keeping. Crop keeps aspect
            // with panscan 1.0.
            AddScaleItem(scaleMenu, "适应窗口", true, 0);
            AddScaleItem(scaleMenu, "拉伸铺满", false, 0);
            AddScaleItem(scaleMenu, "裁剪铺满", true, 1.0);
            menu.Items.Add(scaleMenu);
            menu.Items.Add(new Separator());
            // Reset restores both stored labels and the matching player settings, so check marks
            // and picture agree.
            menu.Items.Add(BuildMenuItem("重置画面", null, delegate {
                _currentAspect = "自动（原始比例）"; _currentScale = "适应窗口";
                if (_player != null) { _player.SetVideoAspect("no"); _player.SetKeepAspect(true); _player.SetPanscan(0); }
                UpdateAspectTooltip();
            }, true));
            menu.PlacementTarget = AspectButton;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
            TrackMenu(menu);
            menu.IsOpen = true;
            e.Handled = true;
        }

        private void AddAspectItem(MenuItem parent, string label, string value) {
            parent.Items.Add(BuildMenuItem(label, _currentAspect == label, delegate {
                _currentAspect = label;
                if (_player != null) _player.SetVideoAspect(value);
                UpdateAspectTooltip();
            }, true));
        }

        private void AddScaleItem(MenuItem parent, string label, bool keepAspect, double panscan) {
            parent.Items.Add(BuildMenuItem(label, _currentScale == label, delegate {
                _currentScale = label;
                if (_player != null) { _player.SetKeepAspect(keepAspect); _player.SetPanscan(panscan); }
                UpdateAspectTooltip();
            }, true));
        }

        private void UpdateAspectTooltip() {
            if (AspectButton != null) AspectButton.ToolTip = "画面比例：" + _currentAspect + "  /  缩放：" + _currentScale;
        }

        /// <summary>
        /// A null isChecked leaves the item non-checkable, and a null action attaches no handler. A
        /// disabled item with neither serves as an informational entry.
        /// </summary>
        private static MenuItem BuildMenuItem(string header, bool? isChecked, Action action, bool enabled) {
            MenuItem item = new MenuItem();
            item.Header = header;
            item.IsEnabled = enabled;
            if (isChecked != null) { item.IsCheckable = true; item.IsChecked = isChecked.Value; }
            if (action != null) {
                item.Click += delegate { action(); };
            }
            return item;
        }

        /// <summary>
        /// The label is read back from the player rather than toggled locally, so it reflects the
        /// actual paused state.
        /// </summary>
        private void PlayPauseButton_Click(object sender, RoutedEventArgs e) {
            if (_player == null) return;
            _player.PlayPause();
            PlayPauseButton.Content = _player.IsPaused ? "播放" : "暂停";
        }
        private void BackButton_Click(object sender, RoutedEventArgs e) { if (_player != null) _player.SeekRelative(-10); }
        private void ForwardButton_Click(object sender, RoutedEventArgs e) { if (_player != null) _player.SeekRelative(10); }
        /// <summary>
        /// Example: at index 5 (0.5x) the next click wraps to index 0 and 1.0x.
        /// </summary>
        private void SpeedButton_Click(object sender, RoutedEventArgs e) {
            if (_player == null) return;
            _speedIndex = (_speedIndex + 1) % _speeds.Length;
            double speed = _speeds[_speedIndex];
            _player.SetSpeed(speed);
            SpeedButton.Content = speed.ToString("0.##", CultureInfo.InvariantCulture) + "x";
        }

        /// <summary>
        /// Fills the text before opening so the popup never shows stale content.
        /// </summary>
        private void InfoButton_Click(object sender, RoutedEventArgs e) {
            _infoVisible = !_infoVisible;
            if (_infoVisible) { UpdateInfo(); InfoPopup.IsOpen = true; } else { InfoPopup.IsOpen = false; }
        }

        /// <summary>
        /// Keeps the flag in sync when the popup closes on its own, for instance on deactivation.
        /// </summary>
        private void InfoPopup_Closed(object sender, EventArgs e) { _infoVisible = false; }
        private void FullscreenButton_Click(object sender, RoutedEventArgs e) { ToggleFullscreen(); }
        private void PositionSlider_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) { _seeking = true; }
        /// <summary>
        /// Seeks once, on release, to wherever the thumb was dragged.
        /// </summary>
        private void PositionSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            _seeking = false;
            if (_player != null) _player.SeekAbsolute(PositionSlider.Value);
        }
        /// <summary>
        /// While the user drags, the time text previews the thumb position; timer-driven changes
        /// are skipped through _updating.
        /// </summary>
        private void PositionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            if (_updating || _player == null) return;
            double duration = _player.Duration;
            if (duration > 0) TimeText.Text = FormatTime(e.NewValue) + " / " + FormatTime(duration);
        }
        /// <summary>
        /// Any click shows the controls; a double click toggles fullscreen.
        /// </summary>
        private void VideoArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            ShowControls(true);
            if (e.ClickCount == 2) { ToggleFullscreen(); e.Handled = true; }
        }

        private void PlayerWindow_KeyDown(object sender, KeyEventArgs e) {
            ShowControls(true);
            if (e.Key == Key.Space) { PlayPauseButton_Click(sender, e); e.Handled = true; return; }
            if (e.Key == Key.Left) { if (_player != null) _player.SeekRelative(-10); e.Handled = true; return; }
            if (e.Key == Key.Right) { if (_player != null) _player.SeekRelative(10); e.Handled = true; return; }
            // Escape leaves fullscreen first and closes the window only when not fullscreen.
            if (e.Key == Key.Escape) { if (_fullscreen) ToggleFullscreen(); else Close(); e.Handled = true; return; }
            if (e.Key == Key.F11) { ToggleFullscreen(); e.Handled = true; }
        }

        /// <summary>
        /// Style and state are saved only on entry, so leaving restores exactly what was there
        /// before.
        /// </summary>
        private void ToggleFullscreen() {
            if (!_fullscreen) {
                _previousState = WindowState;
                _previousStyle = WindowStyle;
                WindowStyle = WindowStyle.None;
                WindowState = WindowState.Maximized;
                _fullscreen = true;
            } else {
                WindowStyle = _previousStyle;
                WindowState = _previousState;
                _fullscreen = false;
            }
            ShowControls(true);
        }

        /// <summary>
        /// Timers stop before the player is disposed so no tick runs against it afterwards. Bumping
        /// the generation makes an ISO start still in progress dispose its server when it resumes.
        /// </summary>
        private void PlayerWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            if (ControlPopup != null) ControlPopup.IsOpen = false;
            if (_timer != null) { _timer.Stop(); _timer = null; }
            if (_audioUiTimer != null) { _audioUiTimer.Stop(); _audioUiTimer = null; }
            if (_controlsTimer != null) { _controlsTimer.Stop(); _controlsTimer = null; }
            if (_player != null) { _player.Dispose(); _player = null; }
            _isoGeneration++;
            if (_isoServer != null) { _isoServer.Dispose(); _isoServer = null; }
        }

        /// <summary>
        /// Negative, NaN and infinite values show as zero. 125 s gives "02:05" and 3725 s gives
        /// "01:02:05"; hours are not capped at two digits.
        /// </summary>
        private static string FormatTime(double seconds) {
            if (seconds < 0 || double.IsNaN(seconds) || double.IsInfinity(seconds)) seconds = 0;
            TimeSpan span = TimeSpan.FromSeconds(seconds);
            if (span.TotalHours >= 1) return ((int)span.TotalHours).ToString("00", CultureInfo.InvariantCulture) + ":" + span.Minutes.ToString("00", CultureInfo.InvariantCulture) + ":" + span.Seconds.ToString("00", CultureInfo.InvariantCulture);
            return span.Minutes.ToString("00", CultureInfo.InvariantCulture) + ":" + span.Seconds.ToString("00", CultureInfo.InvariantCulture);
        }
    }
}
