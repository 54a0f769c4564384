/*
 * Builds a temporary media folder with ffmpeg and genisoimage, then serves it over WebDAV with
 * rclone on a loopback port for all the tests in the "Media" collection. The constructor first
 * writes the files (video, subtitle, notes, audio, then the disc images) and then starts rclone on
 * the folder. It returns only once the port accepts connections. rclone's output is collected
 * under a lock for error messages. Dispose stops rclone and deletes the folder; if WaitForPort
 * fails, it calls Dispose itself.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace BrivoLio.Windows.Tests
{
    /// <summary>
    /// xUnit creates one MediaFixture for the whole "Media" collection and gives it to each test
    /// class in it.
    /// </summary>
    [CollectionDefinition("Media")]
    public class MediaCollection : ICollectionFixture<MediaFixture>
    {
    }

    /// <summary>
    /// A folder of media made by ffmpeg, served by rclone's WebDAV server on 127.0.0.1 with a user and
    /// password for as long as the tests run.
    /// </summary>
    public sealed class MediaFixture : IDisposable
    {
        /// <summary>
        /// User and Password are public so tests can build their own Authorization lines; the space
        /// in the password is passed to rclone as part of one argument.
        /// </summary>
        public const string User = "tester";
        public const string Password = "s3cret pass";

        private readonly string _folder;
        private readonly Process _rclone;
        private readonly StringBuilder _rcloneLog = new StringBuilder();

        public MediaFixture()
        {
            // A Guid in the folder name lets runs side by side each get their own media folder.
            _folder = Path.Combine(Path.GetTempPath(), "jalveza-media-" + Guid.NewGuid().ToString("N"));
            Root = Path.Combine(_folder, "served");
            string videos = Directory.CreateDirectory(Path.Combine(Root, "My Videos")).FullName;
            string music = Directory.CreateDirectory(Path.Combine(Root, "Music")).FullName;
            File.WriteAllText(Path.Combine(Root, "about.txt"), "test media\n");

            VideoPath = Path.Combine(videos, "clip.mp4");
            // This makes a 3-second, 160x120 test picture at 25 fps with a 440 Hz tone, encoded as
            // H.264 with a keyframe every 5 frames and AAC audio.
            Run("ffmpeg", "-v", "error", "-y", "-f", "lavfi", "-i", "testsrc=size=160x120:rate=25:duration=3",
                "-f", "lavfi", "-i", "sine=frequency=440:duration=3", "-c:v", "libx264", "-preset", "ultrafast",
                "-g", "5", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", VideoPath);
            SubtitlePath = Path.Combine(videos, "clip.en.srt");
            File.WriteAllText(SubtitlePath, "1\n00:00:00,000 --> 00:00:02,000\nHello\n");
            File.WriteAllText(Path.Combine(videos, "notes.txt"), "notes\n");
            AudioPath = Path.Combine(music, "tone.mp3");
            Run("ffmpeg", "-v", "error", "-y", "-f", "lavfi", "-i", "sine=frequency=440:duration=2", "-c:a", "libmp3lame", AudioPath);

            // A Blu-ray-like disc: BDMV/STREAM with two M2TS files (the larger h264 with ac3) and an
            // empty CERTIFICATE folder, packed as ISO9660/Joliet with UDF; and an image with no video.
            string disc = Path.Combine(_folder, "disc");
            // The disc folder sits outside Root, so only the packed image is served, not its loose
            // files.
            string stream = Directory.CreateDirectory(Path.Combine(disc, "BDMV", "STREAM")).FullName;
            Directory.CreateDirectory(Path.Combine(disc, "CERTIFICATE"));
            DiscVideoPath = Path.Combine(stream, "00000.m2ts");
            // -mpegts_m2ts_mode 1 writes 192-byte packets, which the disc tests strip back down to
            // 188-byte TS packets.
            Run("ffmpeg", "-v", "error", "-y", "-f", "lavfi", "-i", "testsrc=size=160x120:rate=25:duration=3",
                "-f", "lavfi", "-i", "sine=frequency=440:duration=3", "-c:v", "libx264", "-preset", "ultrafast",
                "-g", "5", "-pix_fmt", "yuv420p", "-c:a", "ac3", "-shortest", "-f", "mpegts", "-mpegts_m2ts_mode", "1", DiscVideoPath);
            // The second M2TS is 1 second long with no audio, so it is smaller and the stream
            // server must not choose it.
            Run("ffmpeg", "-v", "error", "-y", "-f", "lavfi", "-i", "testsrc=size=160x120:rate=25:duration=1",
                "-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", "yuv420p", "-f", "mpegts", "-mpegts_m2ts_mode", "1",
                Path.Combine(stream, "00001.m2ts"));
            DiscImagePath = Path.Combine(Root, "movie.iso");
            // -udf, -J and -R add UDF, Joliet and Rock Ridge to the ISO9660 image; the image is
            // written into Root, so it is also served as movie.iso.
            Run("genisoimage", "-quiet", "-udf", "-J", "-R", "-o", DiscImagePath, disc);
            string noVideo = Directory.CreateDirectory(Path.Combine(_folder, "novideo")).FullName;
            File.WriteAllText(Path.Combine(noVideo, "readme.txt"), "no video here\n");
            // The image with no video is written outside Root, so the WebDAV server never lists
            // it.
            EmptyImagePath = Path.Combine(_folder, "novideo.iso");
            Run("genisoimage", "-quiet", "-udf", "-J", "-R", "-o", EmptyImagePath, noVideo);

            int port = FreePort();
            BaseUrl = "http://127.0.0.1:" + port + "/";
            var start = new ProcessStartInfo("rclone")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // ArgumentList passes each value as a separate argument, so the root path and the
            // password with a space in them need no quoting.
            foreach (string arg in new[] { "serve", "webdav", Root, "--addr", "127.0.0.1:" + port, "--user", User, "--pass", Password })
                start.ArgumentList.Add(arg);
            _rclone = Process.Start(start);
            // The output events come in on other threads, so both handlers add to the log under
            // the same lock.
            _rclone.OutputDataReceived += (s, e) => { lock (_rcloneLog) _rcloneLog.AppendLine(e.Data); };
            _rclone.ErrorDataReceived += (s, e) => { lock (_rcloneLog) _rcloneLog.AppendLine(e.Data); };
            _rclone.BeginOutputReadLine();
            _rclone.BeginErrorReadLine();
            // The fixture is not finished until rclone answers on its port; otherwise the first
            // test could run before the server is up.
            WaitForPort(port);
        }

        /// <summary>The served folder on disk.</summary>
        public string Root { get; private set; }

        /// <summary>The WebDAV root, ending in "/".</summary>
        public string BaseUrl { get; private set; }

        public string VideoPath { get; private set; }
        public string SubtitlePath { get; private set; }
        public string AudioPath { get; private set; }

        /// <summary>The larger M2TS file as it stands inside the disc image.</summary>
        public string DiscVideoPath { get; private set; }

        /// <summary>The disc image, served as movie.iso at the WebDAV root too.</summary>
        public string DiscImagePath { get; private set; }

        /// <summary>An image with no video in it (not served).</summary>
        public string EmptyImagePath { get; private set; }

        /// <summary>Absolute, escaped WebDAV address of a file under Root, given by its relative path.</summary>
        public string UrlOf(string relativePath)
        {
            // EscapeDataString also escapes "/" as %2F, which is turned back into "/" to keep the
            // path segments. For example, "My Videos/clip.mp4" becomes BaseUrl +
            // "My%20Videos/clip.mp4".
            return new Uri(new Uri(BaseUrl), Uri.EscapeDataString(relativePath).Replace("%2F", "/")).AbsoluteUri;
        }

        /// <summary>Runs a tool to its end and fails with its output when it does not succeed.</summary>
        public static void Run(string tool, params string[] args)
        {
            var start = new ProcessStartInfo(tool) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
            foreach (string arg in args) start.ArgumentList.Add(arg);
            using (Process process = Process.Start(start))
            {
                // stdout is read in the background while stderr is read here, so neither pipe can
                // fill up and stall the tool.
                var stdout = process.StandardOutput.ReadToEndAsync();
                string stderr = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException(tool + " failed (" + process.ExitCode + "): " + stderr + stdout.Result);
            }
        }

        private static int FreePort()
        {
            // Port 0 makes the OS choose a free loopback port; the listener is stopped again so
            // rclone can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void WaitForPort(int port)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(30);
            // The wait stops early if rclone has exited, so a failed start is reported at once
            // rather than after the 30 seconds.
            while (DateTime.UtcNow < deadline && !_rclone.HasExited)
            {
                try
                {
                    using (var client = new TcpClient())
                    {
                        client.Connect(IPAddress.Loopback, port);
                        return;
                    }
                }
                catch (SocketException)
                {
                    // The connection was refused, so the port is not open yet; it is tried again
                    // after 100 ms.
                    Thread.Sleep(100);
                }
            }
            string log;
            lock (_rcloneLog) log = _rcloneLog.ToString();
            // The constructor is about to throw, so no caller will hold the fixture to dispose it;
            // rclone and the folder are cleaned up here instead.
            Dispose();
            throw new InvalidOperationException("rclone did not answer on port " + port + ": " + log);
        }

        public void Dispose()
        {
            try
            {
                if (!_rclone.HasExited) _rclone.Kill();
                // Kill does not wait for the process to exit, so the wait lets it exit before the
                // folder it serves is deleted.
                _rclone.WaitForExit(5000);
            }
            catch (InvalidOperationException)
            {
            }
            // An IOException while deleting is ignored, so a file still in use leaves the folder
            // behind and is not reported as a failure.
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }
    }
}
