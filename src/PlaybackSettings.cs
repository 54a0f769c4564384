/*
 * Holds the chosen playback mode in a static property and stores it as its integer value in a
 * small text file under the roaming AppData folder. The file is read once when the class is first
 * used, and each change of Mode writes it back. Read and write errors are swallowed: a missing or
 * bad file means Sequential, and a failed save leaves the mode only in memory.
 */
using System;
using System.Globalization;
using System.IO;

namespace BrivoLio.Windows
{
    /// <summary>播放模式。</summary>
    internal enum PlaybackMode
    {
        /// <summary>
        /// These numbers are what gets written to disk and what LoadMode range-checks, so
        /// renumbering or inserting values changes how saved files are read.
        /// </summary>
        Sequential = 0,
        RepeatAll = 1,
        RepeatOne = 2,
        PlayOnce = 3
    }

    /// <summary>持久化播放模式到 %AppData%\BrivoLioTV。</summary>
    internal static class PlaybackSettings
    {
        /// <summary>
        /// Declared before _mode so its initializer runs first, because LoadMode reads FilePath
        /// during static initialization.
        /// </summary>
        private static readonly string FilePath = BuildFilePath();
        private static PlaybackMode _mode = LoadMode();

        public static PlaybackMode Mode
        {
            get { return _mode; }
            set
            {
                // Assigning the current value does not touch the file.
                if (_mode == value) return;
                _mode = value;
                SaveMode();
            }
        }

        public static string ShortLabel(PlaybackMode mode)
        {
            switch (mode)
            {
                case PlaybackMode.RepeatAll: return "列表循环";
                case PlaybackMode.RepeatOne: return "单片循环";
                case PlaybackMode.PlayOnce: return "单次播放";
                // Default also covers any out-of-range integer cast to the enum.
                default: return "顺序播放";
            }
        }

        public static string Label(PlaybackMode mode)
        {
            switch (mode)
            {
                case PlaybackMode.RepeatAll: return "列表循环播放";
                case PlaybackMode.RepeatOne: return "单片循环播放";
                case PlaybackMode.PlayOnce: return "单次播放（当前文件播完就停止）";
                default: return "列表顺序播放（继续下一项，末尾停止）";
            }
        }

        /// <summary>
        /// The file sits under "JalveZa" in the roaming AppData folder, whatever the summary
        /// names.
        /// </summary>
        private static string BuildFilePath()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(appData, "JalveZa", "playback.mode");
        }

        private static PlaybackMode LoadMode()
        {
            try
            {
                if (!File.Exists(FilePath)) return PlaybackMode.Sequential;
                int value;
                // Trim lets "2\n" load as RepeatOne; "7" or "x" fall back to Sequential.
                string raw = File.ReadAllText(FilePath).Trim();
                if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
                    && value >= (int)PlaybackMode.Sequential && value <= (int)PlaybackMode.PlayOnce)
                {
                    return (PlaybackMode)value;
                }
            }
            catch
            {
            }

            return PlaybackMode.Sequential;
        }

        private static void SaveMode()
        {
            try
            {
                string dir = Path.GetDirectoryName(FilePath);
                // Creates the folder on the first save if it does not exist yet.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(FilePath, ((int)_mode).ToString(CultureInfo.InvariantCulture));
            }
            catch
            {
            }
        }
    }
}
