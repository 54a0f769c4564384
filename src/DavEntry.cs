/*
 * Holds one WebDAV listing entry and derives display and classification values from it. Media
 * checks first trust a video/ or audio/ content type, then fall back to MediaTypes name rules.
 * IsPlayable, Kind and Meta combine these for the browser list, and Stem is used to pair subtitle
 * files with media files.
 */
using System;
using System.IO;

namespace BrivoLio.Windows
{
    public sealed class DavEntry
    {
        public string Name { get; private set; }
        public string Url { get; private set; }
        public bool IsDirectory { get; private set; }
        public long Size { get; private set; }
        public DateTimeOffset LastModified { get; private set; }
        public string ContentType { get; private set; }

        public DavEntry(string name, string url, bool directory, long size, DateTimeOffset lastModified, string contentType)
        {
            // Null name, URL and content type become empty strings, so the derived properties
            // below never see null.
            Name = name ?? string.Empty;
            Url = url ?? string.Empty;
            IsDirectory = directory;
            Size = size;
            LastModified = lastModified;
            ContentType = contentType ?? string.Empty;
        }

        public string Extension
        {
            get { return Path.GetExtension(Name) ?? string.Empty; }
        }

        public string Stem
        {
            get
            {
                string name = Name ?? string.Empty;
                // dot <= 0 keeps names with no dot, or a leading one, whole: .hidden stays
                // .hidden, while movie.en.srt gives movie.en.
                int dot = name.LastIndexOf('.');
                if (dot <= 0)
                {
                    return name;
                }
                return name.Substring(0, dot);
            }
        }

        public bool IsVideo
        {
            get
            {
                if (IsDirectory)
                {
                    return false;
                }
                // A video/ content type is enough even when the name has no known extension. ISO
                // names also count as video.
                if (!string.IsNullOrEmpty(ContentType) &&
                    ContentType.StartsWith("video/", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                return MediaTypes.IsVideo(Name) || MediaTypes.IsIso(Name);
            }
        }

        public bool IsIso
        {
            get { return !IsDirectory && MediaTypes.IsIso(Name); }
        }

        public bool IsAudio
        {
            get
            {
                if (IsDirectory)
                {
                    return false;
                }
                if (!string.IsNullOrEmpty(ContentType) &&
                    ContentType.StartsWith("audio/", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                return MediaTypes.IsAudio(Name);
            }
        }

        public bool IsPlayable
        {
            get { return !IsDirectory && (IsVideo || IsAudio || IsIso); }
        }

        public bool IsSubtitle
        {
            get { return !IsDirectory && MediaTypes.IsSubtitle(Name); }
        }

        public string Kind
        {
            get
            {
                if (IsDirectory)
                {
                    return "目录";
                }
                // IsIso is tested before IsVideo because every ISO name also makes IsVideo true,
                // so this order decides the ISO label.
                if (IsIso)
                {
                    return "ISO";
                }
                if (IsVideo)
                {
                    return "视频";
                }
                if (IsAudio)
                {
                    return "音频";
                }
                return "文件";
            }
        }

        public string ActionLabel
        {
            get { return IsDirectory ? "进入" : "播放"; }
        }

        public string Meta
        {
            get
            {
                if (IsDirectory)
                {
                    return "文件夹";
                }
                string size = FormatSize(Size);
                // DateTimeOffset.MinValue marks an unknown time, so then only the size is shown.
                // Otherwise the time is converted to local time.
                return LastModified == DateTimeOffset.MinValue ? size : size + "  ·  " + LastModified.LocalDateTime.ToString("yyyy-MM-dd HH:mm");
            }
        }

        /// <summary>
        /// Divides by 1024 at least once and stops at TB. For example, 1536 bytes gives 1.5 KB,
        /// 5,242,880 gives 5.0 MB, and a negative size means unknown.
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes < 0)
            {
                return "大小未知";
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
    }
}
