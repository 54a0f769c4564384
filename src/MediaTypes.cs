/*
 * Classifies a file name or URL as video, audio, ISO or subtitle by its extension. Every check
 * first passes the name through LowerName, which cuts off any query or fragment and lower-cases
 * the rest, so a URL such as "x.mkv?t=1" still matches. Video and audio extensions sit in
 * case-insensitive sets; ISO and subtitles are tested by direct string comparison.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BrivoLio.Windows
{
    /// <summary>按文件名识别媒体类型。</summary>
    public static class MediaTypes
    {
        /// <summary>
        /// These lists feed the hash sets below; a new entry must include the leading dot, because
        /// Path.GetExtension returns extensions that way.
        /// </summary>
        private static readonly string[] VideoExtensions =
        {
            ".mkv", ".mp4", ".m4v", ".mov", ".ts", ".m2ts", ".mts", ".webm", ".flv", ".avi",
            ".mpg", ".mpeg", ".3gp", ".ogv", ".vob", ".rmvb", ".rm"
        };

        private static readonly string[] AudioExtensions =
        {
            ".mp3", ".mp2", ".m4a", ".m4b", ".m4r", ".3ga", ".aac", ".flac", ".wav", ".wave", ".w64",
            ".ogg", ".oga", ".opus", ".spx", ".mka", ".ac3", ".eac3", ".ac4", ".dts", ".dtshd",
            ".aiff", ".aif", ".alac", ".amr", ".ape", ".wma", ".wv", ".tta", ".dsf", ".dff", ".caf",
            ".au", ".snd", ".mpc", ".mpp", ".mus", ".ra", ".voc", ".thd", ".mlp", ".truehd", ".mid", ".midi",
            ".xm", ".mod", ".it", ".s3m"
        };

        /// <summary>
        /// Built once at type initialization; ordinal ignore-case comparison makes the lookups
        /// case-insensitive on their own.
        /// </summary>
        private static readonly HashSet<string> VideoSet = new HashSet<string>(VideoExtensions, StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> AudioSet = new HashSet<string>(AudioExtensions, StringComparer.OrdinalIgnoreCase);

        public static bool IsVideo(string name)
        {
            return HasExtension(name, VideoSet);
        }

        public static bool IsAudio(string name)
        {
            return HasExtension(name, AudioSet);
        }

        public static bool IsIso(string name)
        {
            string n = LowerName(name);
            // An ordinal EndsWith is enough because LowerName has already lower-cased the name;
            // null input gives false.
            return n != null && n.EndsWith(".iso", StringComparison.Ordinal);
        }

        public static bool IsPlayable(string name)
        {
            // ISO counts as playable even though it is in neither set.
            return IsVideo(name) || IsAudio(name) || IsIso(name);
        }

        /// <summary>字幕文件（可外挂加载到 mpv）。</summary>
        public static bool IsSubtitle(string name)
        {
            // A null name becomes empty, whose extension is empty, so the result is false.
            string n = LowerName(name) ?? string.Empty;
            string ext = Path.GetExtension(n);
            return ext == ".srt" || ext == ".ass" || ext == ".ssa" || ext == ".vtt";
        }

        /// <summary>给一条文件一个简短的类型标签。</summary>
        public static string Label(string name, string contentType)
        {
            // Check order settles overlaps: the video list wins first. The MIME type only helps
            // with audio; for example, name "stream" with "audio/mpeg" gets the audio label, while
            // an unknown name with "video/mp4" falls through to the generic label.
            if (IsVideo(name)) return "视频";
            if (IsAudio(name) || (!string.IsNullOrEmpty(contentType) && contentType.StartsWith("audio/", StringComparison.OrdinalIgnoreCase))) return "音频";
            if (IsIso(name)) return "ISO 影碟";
            return "文件";
        }

        private static bool HasExtension(string name, HashSet<string> extensions)
        {
            string n = LowerName(name);
            if (n == null) return false;
            // Path.GetExtension gives only the last extension ("a.tar.gz" gives ".gz") and empty
            // for a name with no dot, which the length check rejects.
            string ext = Path.GetExtension(n);
            return ext.Length > 0 && extensions.Contains(ext);
        }

        /// <summary>去掉 URL 的 query/fragment 并转小写，便于按扩展名匹配。</summary>
        private static string LowerName(string name)
        {
            if (name == null) return null;
            // '?' is cut first, then '#'. For example, "Song.FLAC#t=10?x" becomes
            // "Song.FLAC#t=10", then "Song.FLAC", then "song.flac".
            int q = name.IndexOf('?');
            if (q >= 0) name = name.Substring(0, q);
            int f = name.IndexOf('#');
            if (f >= 0) name = name.Substring(0, f);
            return name.ToLowerInvariant();
        }
    }
}
