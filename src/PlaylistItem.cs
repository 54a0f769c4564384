/*
 * Read-only data for one playlist entry: the source, title, header text, size and subtitle URLs
 * are all set once, through the constructor.
 */
using System.Collections.Generic;

namespace BrivoLio.Windows {
    /// <summary>
    /// 播放列表中的视频条目。
    /// </summary>
    public sealed class PlaylistItem {
        public PlaylistItem(string source, string title, string headers, long size, IList<string> subtitleUrls) {
            Source = source;
            Title = title;
            Headers = headers;
            Size = size;
            // A null subtitle list is replaced by an empty one, so readers can enumerate
            // SubtitleUrls without a null check.
            SubtitleUrls = subtitleUrls ?? new List<string>();
        }
        public string Source { get; private set; }
        public string Title { get; private set; }
        public string Headers { get; private set; }
        public long Size { get; private set; }
        public IList<string> SubtitleUrls { get; private set; }
    }
}
