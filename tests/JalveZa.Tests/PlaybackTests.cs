/*
 * Drives MpvPlayer the way the player window does, through the Session helper. The helper
 * subscribes to FileLoaded and EndFile before any file is loaded. Each Load waits for FileLoaded,
 * and EndFile is counted so tests can see when a file was replaced or refused. The tests play the
 * fixture's local video, its WebDAV copy with and without an Authorization line, and the MP3, and
 * check tracks, subtitles, seeking, speed and end of file. WaitUntil polls player state that
 * changes on other threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace BrivoLio.Windows.Tests
{
    [Collection("Media")]
    public class PlaybackTests
    {
        private readonly MediaFixture _media;

        public PlaybackTests(MediaFixture media)
        {
            _media = media;
        }

        /// <summary>
        /// An MpvPlayer joined as PlayerWindow joins it: made on a window handle, FileLoaded and EndFile
        /// subscribed before anything is loaded.
        /// </summary>
        internal sealed class Session : IDisposable
        {
            /// <summary>
            /// Load replaces this with a new source before each load, so FileLoaded from an earlier
            /// file cannot end a later wait.
            /// </summary>
            private TaskCompletionSource<string> _loaded = NewSource();
            /// <summary>
            /// Changed only through Interlocked, because EndFile is raised from another thread.
            /// </summary>
            private int _endFiles;

            public Session()
            {
                // The player is made on handle value 1 rather than on a real window.
                Player = new MpvPlayer(new IntPtr(1));
                // TrySetResult is used so that a second FileLoaded for the same source does not
                // throw.
                Player.FileLoaded += title => _loaded.TrySetResult(title);
                Player.EndFile += () => Interlocked.Increment(ref _endFiles);
            }

            public MpvPlayer Player { get; private set; }

            public int EndFiles { get { return _endFiles; } }

            /// <summary>Loads as PlayerWindow does and waits for FileLoaded; returns the title it passed.</summary>
            public string Load(string source, string headers)
            {
                _loaded = NewSource();
                Player.Load(source, headers);
                // Waits up to 30 seconds for FileLoaded and fails the test with the source named
                // if it does not come.
                Assert.True(_loaded.Task.Wait(TimeSpan.FromSeconds(30)), "FileLoaded did not come for " + source);
                return _loaded.Task.Result;
            }

            public void Dispose()
            {
                Player.Dispose();
            }

            private static TaskCompletionSource<string> NewSource()
            {
                // RunContinuationsAsynchronously keeps anything waiting on the task from running
                // on the thread that raised FileLoaded.
                return new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            }
        }

        internal static void WaitUntil(Func<bool> condition, string what)
        {
            // Checks the condition every 50 ms for up to 20 seconds; the assertion fails the test
            // with the reason given.
            DateTime deadline = DateTime.UtcNow.AddSeconds(20);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out waiting until " + what);
                Thread.Sleep(50);
            }
        }

        [Fact]
        public void LocalVideoPlaysWithSubtitleAndControls()
        {
            using (var session = new Session())
            {
                MpvPlayer player = session.Player;

                // Load returns the title FileLoaded passed, which for a local file is its file
                // name.
                Assert.Equal("clip.mp4", session.Load(_media.VideoPath, null));
                // The clip is 3 seconds long; the range allows for rounding in the container.
                Assert.InRange(player.Duration, 2.9, 3.1);
                Assert.True(player.HasVideo);
                IList<MpvTrack> tracks = player.GetTracks();
                Assert.Contains(tracks, t => t.Type == "video");
                Assert.Contains(tracks, t => t.Type == "audio");

                // libmpv may already have picked up clip.en.srt beside the file itself; the added one comes last.
                int subtitlesBefore = tracks.Count(t => t.Type == "sub");
                // The added subtitle must become the selected track, one more than the number of
                // subtitle tracks before.
                player.AddSubtitle(_media.SubtitlePath);
                List<MpvTrack> subtitles = player.GetTracks().Where(t => t.Type == "sub").ToList();
                Assert.Equal(subtitlesBefore + 1, subtitles.Count);
                MpvTrack subtitle = subtitles.Last();
                Assert.True(subtitle.External);
                Assert.True(subtitle.Selected);
                player.SetSubtitleOff();
                Assert.DoesNotContain(player.GetTracks(), t => t.Type == "sub" && t.Selected);
                // The subtitle is selected again by the Id read from the track list.
                player.SetSubtitleTrack(subtitle.Id);
                Assert.Equal(subtitle.Id, player.GetTracks().Single(t => t.Type == "sub" && t.Selected).Id);

                // Playback has started after the load, so the first PlayPause pauses it.
                player.PlayPause();
                Assert.True(player.IsPaused);
                player.SeekAbsolute(2);
                // The check accepts 1.8 or more rather than exactly 2, since a seek may land on a
                // nearby frame; the clip has a keyframe every 5 frames.
                WaitUntil(() => player.TimePosition >= 1.8, "the seek moves the position");
                player.SetSpeed(2);
                Assert.Equal(2, player.Speed);
                // Playback resumes at double speed from about 2 s, so the last second takes about
                // half a second to play.
                player.PlayPause();
                Assert.False(player.IsPaused);
                WaitUntil(() => player.IsEofReached, "the end of the file is reached");

                // At the end the window loads the next item (or the same one again, for repeat one):
                // the kept-open file then ends and the new one loads.
                session.Load(_media.VideoPath, null);
                // Replacing the file that was held open at its end raises exactly one EndFile, and
                // the end-of-file flag is cleared for the new load.
                WaitUntil(() => session.EndFiles == 1, "EndFile comes for the file that was replaced");
                Assert.False(player.IsEofReached);
            }
        }

        [Fact]
        public void WebDavVideoPlaysWithTheBrowsersAuthorizationLine()
        {
            using (var session = new Session())
            {
                string headers = "Authorization: " + WebDavClient.BuildAuthorization(MediaFixture.User, MediaFixture.Password);

                // The URL comes from UrlOf, so the space in "My Videos" is sent as %20.
                session.Load(_media.UrlOf("My Videos/clip.mp4"), headers);

                Assert.InRange(session.Player.Duration, 2.9, 3.1);
                Assert.True(session.Player.HasVideo);

                // A source loaded with no headers must not carry the previous source's Authorization line.
                session.Player.Load(_media.UrlOf("My Videos/clip.mp4"), null);
                // Two EndFile events are expected: one for the authorized file being replaced, and
                // one for the load that rclone refuses because no Authorization line is sent.
                WaitUntil(() => session.EndFiles == 2, "the source with no headers is refused");
                Assert.False(session.Player.HasVideo);
            }
        }

        [Fact]
        public void AudioFileHasNoVideoAndNamesItsCodec()
        {
            using (var session = new Session())
            {
                // tone.mp3 is a 2-second MP3 tone with no picture.
                session.Load(_media.AudioPath, null);

                Assert.False(session.Player.HasVideo);
                Assert.Equal("mp3", session.Player.AudioCodec);
            }
        }
    }
}
