/*
 * Wraps one libmpv context bound to a native window handle and exposes playback control, status
 * reads and track selection. The constructor sets all options, initialises mpv, and starts a
 * background thread that polls events and raises FileLoaded and EndFile from that thread. Control
 * methods set properties or send text commands; reads go through GetString, GetDouble and parsing
 * helpers that yield empty or 0 when mpv has no value. Dispose stops the thread before destroying
 * the context, after which calls into mpv are skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;

namespace BrivoLio.Windows
{
    /// <summary>libmpv 播放器：wid 渲染到 MpvHost，命令/属性走 mpv_command_string。</summary>
    public sealed class MpvPlayer : IDisposable
    {
        /// <summary>
        /// Zero until creation succeeds and again after Dispose; every helper checks it before
        /// calling into mpv.
        /// </summary>
        private IntPtr _ctx = IntPtr.Zero;
        private Thread _eventThread;
        /// <summary>
        /// Volatile, so the event thread sees Dispose clearing it.
        /// </summary>
        private volatile bool _running;

        /// <summary>
        /// Both events are raised on the event thread, not the UI thread, so handlers must go
        /// through the dispatcher before touching WPF objects.
        /// </summary>
        public event Action<string> FileLoaded;
        public event Action EndFile;

        public MpvPlayer(IntPtr windowHandle)
        {
            _ctx = MpvInterop.mpv_create();
            if (_ctx == IntPtr.Zero) throw new InvalidOperationException("无法创建 libmpv 实例。");

            // mpv renders into this handle, so the host window must already exist; the handle is
            // passed as a decimal integer string.
            SetOption("wid", windowHandle.ToInt64().ToString(CultureInfo.InvariantCulture));
            SetOption("vo", "gpu");
            SetOption("hwdec", "auto-safe");
            // Keeps the file open at its end instead of unloading it, which is the state that
            // eof-reached reports.
            SetOption("keep-open", "yes");
            SetOption("osc", "no");                 // 自绘控制器，关掉 mpv 自带 OSD 控制器
            // With mpv's own key bindings and window keyboard input off, all input handling is
            // left to the app.
            SetOption("input-default-bindings", "no");
            SetOption("input-vo-keyboard", "no");
            SetOption("terminal", "no");
            SetOption("msg-level", "all=warn");
            // 纯音频时也保持视频输出窗口（渲染到宿主子窗口）。
            SetOption("force-window", "yes");
            SetOption("audio-client-name", "JalveZa");
            SetOption("title", "JalveZa");
            // Buffering reads up to 300 s ahead, within a limit of 512 MiB forward and 128 MiB
            // back.
            SetOption("cache", "yes");
            SetOption("cache-secs", "300");
            SetOption("demuxer-max-bytes", "512MiB");
            SetOption("demuxer-max-back-bytes", "128MiB");
            SetOption("demuxer-readahead-secs", "300");
            // Seeks land on keyframes rather than exact times, paired with the fastseek flag
            // passed to the lavf demuxer.
            SetOption("hr-seek", "no");
            SetOption("demuxer-lavf-o", "fflags=+fastseek");
            SetOption("network-timeout", "30");
            SetOption("user-agent", "JalveZa/0.1");
            // Starts with no proxy; Load sets the value for each source.
            SetOption("http-proxy", string.Empty);

            // All options above are set before this call; a negative result is an mpv error code.
            int rc = MpvInterop.mpv_initialize(_ctx);
            if (rc < 0)
            {
                // On failure, the half-made context is destroyed and zeroed before the throw, and
                // no event thread is started.
                MpvInterop.mpv_terminate_destroy(_ctx);
                _ctx = IntPtr.Zero;
                throw new InvalidOperationException("libmpv 初始化失败，错误码：" + rc);
            }

            _running = true;
            // A background thread, so it does not keep the process alive if Dispose is never
            // called.
            _eventThread = new Thread(EventLoop);
            _eventThread.IsBackground = true;
            _eventThread.Name = "JalveZa mpv events";
            _eventThread.Start();
        }

        public bool IsPaused
        {
            // mpv reports flags as "yes"/"no" strings; anything else, including empty when
            // unavailable, counts as false.
            get { return string.Equals(GetString("pause"), "yes", StringComparison.OrdinalIgnoreCase); }
        }

        public bool IsEofReached
        {
            get { return string.Equals(GetString("eof-reached"), "yes", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// GetDouble gives 0 when nothing is loaded or the property is unavailable, so 0 cannot be
        /// told apart from the start of the file.
        /// </summary>
        public double TimePosition { get { return GetDouble("time-pos"); } }

        public double Duration { get { return GetDouble("duration"); } }

        /// <summary>当前倍速（没有有效值时返回 1）。</summary>
        public double Speed
        {
            get
            {
                double v = GetDouble("speed");
                // An unreadable speed comes back as 0 and is reported as 1.
                return v > 0 ? v : 1;
            }
        }

        public double Fps
        {
            get
            {
                double fps = GetDouble("estimated-vf-fps");
                // Falls back to the container frame rate when the estimate is not positive; if
                // both fail, the result is 0.
                if (fps <= 0) fps = GetDouble("container-fps");
                return fps;
            }
        }

        public double Bitrate
        {
            // Read as a string and parsed; empty or unparsable text gives 0.
            get { return GetNumberString("video-bitrate"); }
        }

        public string MediaTitle
        {
            get { return GetString("media-title"); }
        }

        public string VideoCodec
        {
            get { return GetString("video-codec"); }
        }

        public string AudioCodec
        {
            get { return GetString("audio-codec-name"); }
        }

        public string HardwareDecoder
        {
            get { return GetString("hwdec-current"); }
        }

        /// <summary>当前文件是否带有画面（纯音频没有）。</summary>
        public bool HasVideo
        {
            // Needs both a codec name and a positive width; either one missing counts as audio
            // only.
            get { return !string.IsNullOrWhiteSpace(GetString("video-codec")) && GetDouble("width") > 0; }
        }

        /// <summary>音频 metadata 里的“艺人/专辑”，没有就返回空。</summary>
        public string MetadataArtist { get { return GetString("metadata/by-key/Artist"); } }

        public string MetadataAlbum { get { return GetString("metadata/by-key/Album"); } }

        public double AudioBitrate { get { return GetNumberString("audio-bitrate"); } }

        public string Width { get { return GetString("width"); } }

        public string Height { get { return GetString("height"); } }

        public void Load(string source, string httpHeaders)
        {
            // 代理统一由 ProxySettings 解析。
            string proxy = ProxySettings.ResolveHttpProxy(source);
            // Set before loadfile so it applies to this file; an empty value clears the proxy left
            // by the previous source.
            SetProperty("http-proxy", proxy);
            // ffmpeg 网络协议直接读环境变量 http_proxy/HTTP_PROXY（解析、ISO 拉取都吃这个），必须同步。
            Environment.SetEnvironmentVariable("http_proxy", string.IsNullOrEmpty(proxy) ? null : proxy);
            // Null removes the variable from the process environment instead of setting it to an
            // empty string.
            Environment.SetEnvironmentVariable("HTTP_PROXY", string.IsNullOrEmpty(proxy) ? null : proxy);
            // Set on every load too, so a source with no headers does not send the previous file's.
            SetProperty("http-header-fields", httpHeaders ?? string.Empty);
            // Unpauses so the new file starts playing even if the previous one was paused.
            SetProperty("pause", "no");
            // Example: C:\Media\a "b".mkv is sent as loadfile "C:/Media/a \"b\".mkv".
            Command("loadfile \"" + EscapePath(source) + "\"");
        }

        public void PlayPause()
        {
            // 在暂停与播放之间切换。
            SetProperty("pause", IsPaused ? "no" : "yes");
        }

        /// <summary>确保处于播放状态（文件加载后强制取消停顿）。</summary>
        public void EnsurePlaying()
        {
            SetProperty("pause", "no");
        }

        public void SeekAbsolute(double seconds)
        {
            // Negative values are clamped to 0; 12.34567 is sent as "seek 12.346 absolute", and
            // the invariant culture keeps a dot as the decimal separator.
            if (seconds < 0) seconds = 0;
            Command("seek " + seconds.ToString("0.###", CultureInfo.InvariantCulture) + " absolute");
        }

        public void SeekRelative(double seconds)
        {
            // Negative values seek backward; -10 is sent as "seek -10 relative".
            Command("seek " + seconds.ToString("0.###", CultureInfo.InvariantCulture) + " relative");
        }

        public void SetSpeed(double speed)
        {
            // At most two decimals; 1.5 is sent as "1.5".
            SetProperty("speed", speed.ToString("0.##", CultureInfo.InvariantCulture));
        }

        public void SetVolume(double volume)
        {
            // Rounded to a whole number; 72.6 is sent as "73".
            SetProperty("volume", volume.ToString("0", CultureInfo.InvariantCulture));
        }

        /// <summary>加载外挂字幕并自动选中。</summary>
        public void AddSubtitle(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return;
            // The select flag makes mpv switch to the added track straight away.
            Command("sub-add \"" + EscapePath(url) + "\" select");
        }

        /// <summary>读取所有内嵌/外挂轨道（视频、音轨、字幕）。</summary>
        public IList<MpvTrack> GetTracks()
        {
            List<MpvTrack> tracks = new List<MpvTrack>();
            // GetInt returns 0 when the count is unreadable, which yields an empty list.
            int count = GetInt("track-list/count");
            for (int i = 0; i < count; i++)
            {
                string baseName = "track-list/" + i.ToString(CultureInfo.InvariantCulture) + "/";
                string type = GetString(baseName + "type");
                // Entries whose type cannot be read are skipped; Index keeps mpv's list position,
                // so it can differ from the position in the returned list.
                if (string.IsNullOrWhiteSpace(type)) continue;
                MpvTrack t = new MpvTrack();
                t.Type = type;
                t.Index = i;
                // Id is the value that aid and sid expect; Index is only for display.
                t.Id = GetInt(baseName + "id");
                t.Title = GetString(baseName + "title");
                t.Language = GetString(baseName + "lang");
                t.Codec = GetString(baseName + "codec");
                t.Selected = string.Equals(GetString(baseName + "selected"), "yes", StringComparison.OrdinalIgnoreCase);
                t.External = string.Equals(GetString(baseName + "external"), "yes", StringComparison.OrdinalIgnoreCase);
                tracks.Add(t);
            }
            return tracks;
        }

        /// <summary>
        /// Takes MpvTrack.Id, not Index.
        /// </summary>
        public void SetAudioTrack(long id) { SetProperty("aid", id.ToString(CultureInfo.InvariantCulture)); }

        public void SetAudioAuto() { SetProperty("aid", "auto"); }

        public void SetSubtitleTrack(long id) { SetProperty("sid", id.ToString(CultureInfo.InvariantCulture)); }

        public void SetSubtitleAuto() { SetProperty("sid", "auto"); }

        /// <summary>
        /// "no" turns subtitles off; the auto variants above let mpv choose the track.
        /// </summary>
        public void SetSubtitleOff() { SetProperty("sid", "no"); }

        /// <summary>画面比例：传 mpv 的 video-aspect-override，如 "16:9"、"4:3"、"不覆盖"（空串）。</summary>
        public void SetVideoAspect(string value)
        {
            // Blank input becomes "no", which turns the override off.
            SetProperty("video-aspect-override", string.IsNullOrWhiteSpace(value) ? "no" : value);
        }

        /// <summary>keepaspect：是否保持画面比例（不拉伸）。</summary>
        public void SetKeepAspect(bool keep)
        {
            SetProperty("keepaspect", keep ? "yes" : "no");
        }

        /// <summary>画面裁剪填充 0~1（1 = 完全裁满屏幕，不留黑边）。</summary>
        public void SetPanscan(double value)
        {
            // Clamped into 0..1; 1.4 becomes 1 and -0.2 becomes 0.
            if (value < 0) value = 0;
            if (value > 1) value = 1;
            SetProperty("panscan", value.ToString("0.##", CultureInfo.InvariantCulture));
        }

        private void EventLoop()
        {
            while (_running)
            {
                // Waits at most 0.2 s, so _running is re-checked at least that often and Dispose's
                // join can finish.
                IntPtr evPtr = MpvInterop.mpv_wait_event(_ctx, 0.2d);
                if (evPtr == IntPtr.Zero) continue;
                // Copied into a managed struct at once; the native event stays owned by mpv.
                MpvInterop.MpvEvent ev = (MpvInterop.MpvEvent)Marshal.PtrToStructure(evPtr, typeof(MpvInterop.MpvEvent));
                if (ev.event_id == MpvInterop.EventFileLoaded)
                {
                    Action<string> fl = FileLoaded;
                    // MediaTitle is read on this thread at the moment the event arrives.
                    if (fl != null) fl(MediaTitle);
                }
                else if (ev.event_id == MpvInterop.EventEndFile)
                {
                    Action ef = EndFile;
                    if (ef != null) ef();
                }
                else if (ev.event_id == MpvInterop.EventShutdown)
                {
                    // Shutdown ends the loop even while _running is true; None and other ids
                    // simply go round again.
                    break;
                }
            }
        }

        /// <summary>
        /// The return code is ignored, so an unknown option or a bad value is dropped without
        /// notice.
        /// </summary>
        private void SetOption(string name, string value)
        {
            if (_ctx == IntPtr.Zero) return;
            MpvInterop.mpv_set_option_string(_ctx, name, value);
        }

        private void SetProperty(string name, string value)
        {
            if (_ctx == IntPtr.Zero) return;
            MpvInterop.mpv_set_property_string(_ctx, name, value);
        }

        /// <summary>
        /// A dead context, an unavailable property and a truly empty value all come back as empty.
        /// </summary>
        private string GetString(string name)
        {
            if (_ctx == IntPtr.Zero) return string.Empty;
            IntPtr ptr = MpvInterop.mpv_get_property_string(_ctx, name);
            if (ptr == IntPtr.Zero) return string.Empty;
            try
            {
                return MpvInterop.Utf8PtrToString(ptr);
            }
            finally
            {
                // Freed in finally, so the native string is released even if decoding throws.
                MpvInterop.mpv_free(ptr);
            }
        }

        private int GetInt(string name)
        {
            int v;
            // "3" gives 3; empty or non-numeric text gives 0.
            return int.TryParse(GetString(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        private double GetDouble(string name)
        {
            if (_ctx == IntPtr.Zero) return 0;
            double v;
            // A negative error code from mpv is turned into 0.
            return MpvInterop.mpv_get_property(_ctx, name, MpvInterop.FormatDouble, out v) < 0 ? 0 : v;
        }

        private double GetNumberString(string name)
        {
            double v;
            return double.TryParse(GetString(name), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        private void Command(string command)
        {
            if (_ctx == IntPtr.Zero) return;
            MpvInterop.mpv_command_string(_ctx, command);
        }

        private static string EscapePath(string source)
        {
            // Backslashes become forward slashes because a backslash starts an escape inside the
            // quoted command string, the same escape used here for quotes.
            return source.Replace("\\", "/").Replace("\"", "\\\"");
        }

        public void Dispose()
        {
            if (_ctx == IntPtr.Zero) return;
            // The flag is cleared first so the loop exits at its next 0.2 s timeout; the join
            // waits up to 1.2 s before the context is destroyed.
            _running = false;
            if (_eventThread != null && _eventThread.IsAlive) _eventThread.Join(1200);
            MpvInterop.mpv_terminate_destroy(_ctx);
            // Zeroed so that a second Dispose returns early and later calls are skipped.
            _ctx = IntPtr.Zero;
            _eventThread = null;
        }
    }

    /// <summary>libmpv 的一条轨道描述。</summary>
    public sealed class MpvTrack
    {
        public string Type { get; set; }
        /// <summary>
        /// mpv's track id, the value SetAudioTrack and SetSubtitleTrack take.
        /// </summary>
        public long Id { get; set; }
        /// <summary>轨道索引，用于显示序号。</summary>
        public int Index { get; set; }
        public string Title { get; set; }
        public string Language { get; set; }
        public string Codec { get; set; }
        public bool Selected { get; set; }
        public bool External { get; set; }

        /// <summary>人类可读的显示文本，如「音轨 1  [zh]  FLAC」。</summary>
        public string DisplayName
        {
            get
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                // A title wins; otherwise a numbered label uses Index + 1, and any type other than
                // "sub", video included, gets the audio-track prefix. Example: an external sub at
                // Index 2 with no title and codec "subrip" gives the subtitle prefix with 3, then
                // "  SUBRIP", then the external marker.
                if (!string.IsNullOrWhiteSpace(Title)) sb.Append(Title);else
                {
                    sb.Append(Type == "sub" ? "字幕 " : "音轨 ");
                    sb.Append((Index + 1).ToString());
                }
                if (!string.IsNullOrWhiteSpace(Language)) { sb.Append("  ["); sb.Append(Language); sb.Append("]"); }
                if (!string.IsNullOrWhiteSpace(Codec)) { sb.Append("  "); sb.Append(Codec.ToUpperInvariant()); }
                if (External) sb.Append("  (外挂)");
                return sb.ToString();
            }
        }
    }
}
