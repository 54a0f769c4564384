/*
 * Checks how the app lists a WebDAV share and classifies what it finds, against the folder that
 * MediaFixture serves. The first two tests run the listing the way the browser window does: they
 * list the normalized root, then follow the URL of each listed folder, so every URL under test
 * comes from an earlier listing. The other two tests call MediaTypes and DavEntry directly on
 * names, sizes and content types made up in the test, with no server involved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace BrivoLio.Windows.Tests
{
    /// <summary>
    /// Joins the collection that shares one MediaFixture, so the rclone server and media files are
    /// created once for these tests.
    /// </summary>
    [Collection("Media")]
    public class BrowseTests
    {
        private readonly MediaFixture _media;

        public BrowseTests(MediaFixture media)
        {
            _media = media;
        }

        [Fact]
        public async Task ListsRootAndSpacedFolderAsTheBrowserShowsThem()
        {
            // As BrowserWindow lists: the server's normalized root, then the URL of the folder clicked.
            using (var client = new WebDavClient(MediaFixture.User, MediaFixture.Password))
            {
                // The root URL passes through NormalizeBaseUrl first, so the listing starts from
                // the same address the browser would store.
                List<DavEntry> root = await client.ListAsync(ServerStore.NormalizeBaseUrl(_media.BaseUrl), CancellationToken.None);

                // The names are compared in exact order, so this pins how the listing sorts its
                // entries, and index 1 below is "My Videos".
                Assert.Equal(new[] { "Music", "My Videos", "about.txt", "movie.iso" }, root.Select(e => e.Name));
                DavEntry folder = root[1];
                Assert.True(folder.IsDirectory);
                Assert.Equal("目录", folder.Kind);
                Assert.False(folder.IsPlayable);
                // The space in the folder name must come back escaped as %20 in the URL, because
                // that URL is passed straight to the next ListAsync.
                Assert.Equal(_media.BaseUrl + "My%20Videos/", folder.Url);
                Assert.Equal("文件", root[2].Kind);
                // about.txt holds "test media\n": ten characters plus the newline give 11 bytes.
                Assert.Equal(11, root[2].Size);
                Assert.Equal("ISO", root[3].Kind);
                Assert.True(root[3].IsPlayable);

                // Lists the folder through the URL the listing produced, not through one built by
                // hand.
                List<DavEntry> videos = await client.ListAsync(folder.Url, CancellationToken.None);

                Assert.Equal(new[] { "clip.en.srt", "clip.mp4", "notes.txt" }, videos.Select(e => e.Name));
                DavEntry subtitle = videos[0], video = videos[1], notes = videos[2];
                Assert.Equal(_media.BaseUrl + "My%20Videos/clip.mp4", video.Url);
                Assert.Equal(new FileInfo(_media.VideoPath).Length, video.Size);
                Assert.Equal("视频", video.Kind);
                Assert.True(video.IsPlayable);
                Assert.False(video.IsSubtitle);
                Assert.True(subtitle.IsSubtitle);
                Assert.False(subtitle.IsPlayable);
                Assert.Equal("文件", notes.Kind);
                Assert.False(notes.IsPlayable);

                DavEntry audio = (await client.ListAsync(root[0].Url, CancellationToken.None)).Single();
                Assert.Equal("tone.mp3", audio.Name);
                Assert.Equal("音频", audio.Kind);
                Assert.True(audio.IsPlayable);
            }
        }

        [Fact]
        public async Task WrongPasswordGives401AndAnAddressThatIsNoUrlGivesMinusOne()
        {
            using (var client = new WebDavClient(MediaFixture.User, "wrong"))
            {
                // rclone refuses the wrong password, and its 401 surfaces on the exception as
                // StatusCode.
                var denied = await Assert.ThrowsAsync<WebDavClient.DavException>(() => client.ListAsync(_media.BaseUrl, CancellationToken.None));
                Assert.Equal(401, denied.StatusCode);

                // "nas share" is not a URL, so no HTTP exchange takes place and StatusCode is -1
                // rather than an HTTP status.
                var invalid = await Assert.ThrowsAsync<WebDavClient.DavException>(() => client.ListAsync("nas share", CancellationToken.None));
                Assert.Equal(-1, invalid.StatusCode);
            }
        }

        [Fact]
        public void MediaTypeRules()
        {
            // Extensions match without regard to case, and anything after "?" or "#" is ignored,
            // so the second path still counts as video.
            Assert.True(MediaTypes.IsVideo("Movie.MKV"));
            Assert.True(MediaTypes.IsVideo("/dav/movie.mp4?token=1#t=10"));
            // A bare extension with no dot before it is not taken as a file type.
            Assert.False(MediaTypes.IsVideo("mkv"));
            Assert.False(MediaTypes.IsVideo("movie.iso"));
            Assert.True(MediaTypes.IsAudio("Song.FLAC"));
            Assert.False(MediaTypes.IsAudio("song"));
            Assert.True(MediaTypes.IsIso("Disc.ISO?x=1"));
            Assert.True(MediaTypes.IsSubtitle("Movie.zh.ASS"));
            Assert.False(MediaTypes.IsSubtitle("subtitle"));
            Assert.False(MediaTypes.IsSubtitle(null));
            Assert.Equal("视频", MediaTypes.Label("a.mp4", null));
            // "stream" has no extension, so the content type decides the label here.
            Assert.Equal("音频", MediaTypes.Label("stream", "audio/mpeg"));
            Assert.Equal("ISO 影碟", MediaTypes.Label("d.iso", null));
            Assert.Equal("文件", MediaTypes.Label("notes.txt", "text/plain"));
        }

        [Fact]
        public void DavEntryStemAndMetaRules()
        {
            // A name whose only dot is the leading one keeps the whole name as its stem; otherwise
            // only the last extension is removed.
            Assert.Equal(".hidden", Entry(".hidden", 0).Stem);
            Assert.Equal("a.b", Entry("a.b.c", 0).Stem);
            // A size of -1 gives the "unknown size" text; 1536 bytes is 1536 / 1024 = 1.5 KB.
            Assert.Equal("大小未知", Entry("x.bin", -1).Meta);
            Assert.Equal("1.5 KB", Entry("x.bin", 1536).Meta);
            // A directory gets the folder label for its meta text, whatever size it is given.
            Assert.Equal("文件夹", new DavEntry("dir", "http://h/dir/", true, -1, DateTimeOffset.MinValue, null).Meta);
        }

        private static DavEntry Entry(string name, long size)
        {
            return new DavEntry(name, "http://h/" + name, false, size, DateTimeOffset.MinValue, null);
        }
    }
}
