/*
 * Checks that IsoStreamServer finds the video in a disc image and serves it over local HTTP. The
 * image is either a local file or a WebDAV URL sent with an Authorization header line. The
 * expected bytes are worked out on their own from the M2TS file the fixture wrote before packing
 * the image: each 192-byte packet has its first 4 bytes removed. Served bodies and ranges are
 * compared against those bytes. The last test hands the served URL to the player, to show the
 * stream can be played.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace BrivoLio.Windows.Tests
{
    [Collection("Media")]
    public class DiscImageTests
    {
        private readonly MediaFixture _media;

        public DiscImageTests(MediaFixture media)
        {
            _media = media;
        }

        /// <summary>The disc's M2TS as TS: the 4-byte prefix of every whole 192-byte packet removed.</summary>
        private byte[] ExpectedTs()
        {
            byte[] m2ts = File.ReadAllBytes(_media.DiscVideoPath);
            var ts = new MemoryStream();
            // Only whole 192-byte packets are kept, and from each one the 188 bytes after its
            // 4-byte prefix. For example, a 3850-byte file has 20 whole packets, which give 3760
            // bytes; the last 10 bytes are dropped.
            for (int packet = 0; packet + 192 <= m2ts.Length; packet += 192) ts.Write(m2ts, packet + 4, 188);
            return ts.ToArray();
        }

        private static HttpClient Loopback()
        {
            return new HttpClient(new HttpClientHandler { UseProxy = false });
        }

        /// <summary>
        /// Started as PlayerWindow.StartIsoPlayback starts it, with the size the file dialog or the
        /// WebDAV listing gave (both are the size of the same image here).
        /// </summary>
        private async Task<IsoStreamServer> Start(string source, string headers)
        {
            // The length passed in is the size of the image file on disk; the WebDAV test passes
            // it as well, because movie.iso at the WebDAV root is this same file.
            var server = new IsoStreamServer(source, headers, new FileInfo(_media.DiscImagePath).Length);
            await server.StartAsync();
            return server;
        }

        [Fact]
        public async Task LocalImageServesTheLargestM2tsAsTs()
        {
            using (IsoStreamServer server = await Start(_media.DiscImagePath, null))
            using (HttpClient http = Loopback())
            {
                // The image holds two M2TS files; 00000.m2ts is the larger one, a 3-second clip
                // with audio, against a 1-second clip with video only.
                Assert.Equal("00000.m2ts", server.VideoName);
                Assert.Matches(new Regex("ISO9660: 目录 \\d+，视频 [1-9]"), server.DebugLog);
                // The debug log must show directory and video counts for both the ISO9660 and the
                // UDF structures, since genisoimage writes both into the image.
                Assert.Matches(new Regex("UDF: 目录 \\d+，视频 [1-9]"), server.DebugLog);
                Assert.StartsWith("http://127.0.0.1:", server.StreamUrl);

                byte[] body = await http.GetByteArrayAsync(server.StreamUrl);

                byte[] expected = ExpectedTs();
                Assert.Equal(expected.Length, server.LogicalLength);
                Assert.Equal(expected, body);
                // 0x47 is the MPEG-TS sync byte, so every 188-byte step of the body must start
                // with it.
                for (int i = 0; i < body.Length; i += 188) Assert.Equal(0x47, body[i]);
            }
        }

        [Fact]
        public async Task StreamHttpRules()
        {
            using (IsoStreamServer server = await Start(_media.DiscImagePath, null))
            using (HttpClient http = Loopback())
            {
                long total = server.LogicalLength;
                byte[] expected = ExpectedTs();

                var range = new HttpRequestMessage(HttpMethod.Get, server.StreamUrl);
                // The range 188 to 375 takes in 375 - 188 + 1 = 188 bytes, that is, the second
                // whole TS packet.
                range.Headers.Range = new RangeHeaderValue(188, 375);
                using (HttpResponseMessage response = await http.SendAsync(range))
                {
                    Assert.Equal(HttpStatusCode.PartialContent, response.StatusCode);
                    Assert.Equal("bytes 188-375/" + total, response.Content.Headers.ContentRange.ToString());
                    Assert.Equal(expected.Skip(188).Take(188).ToArray(), await response.Content.ReadAsByteArrayAsync());
                }

                var past = new HttpRequestMessage(HttpMethod.Get, server.StreamUrl);
                past.Headers.Range = new RangeHeaderValue(total, null);
                using (HttpResponseMessage response = await http.SendAsync(past))
                {
                    Assert.Equal(HttpStatusCode.RequestedRangeNotSatisfiable, response.StatusCode);
                    Assert.Equal("bytes */" + total, response.Content.Headers.ContentRange.ToString());
                }

                // HEAD reports the full length and sends no body.
                using (HttpResponseMessage response = await http.SendAsync(new HttpRequestMessage(HttpMethod.Head, server.StreamUrl)))
                {
                    Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                    Assert.Equal(total, response.Content.Headers.ContentLength);
                    Assert.Empty(await response.Content.ReadAsByteArrayAsync());
                }

                // Only the /stream path is served; any other path gets 404.
                using (HttpResponseMessage response = await http.GetAsync(server.StreamUrl.Replace("/stream", "/other")))
                {
                    Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
                }
            }
        }

        [Fact]
        public async Task WebDavImageGivesTheSameBytesThroughRangeRequests()
        {
            // The Authorization line is built the way the browser builds it, and the server uses
            // it for its range requests against rclone.
            string headers = "Authorization: " + WebDavClient.BuildAuthorization(MediaFixture.User, MediaFixture.Password);
            using (IsoStreamServer server = await Start(_media.UrlOf("movie.iso"), headers))
            using (HttpClient http = Loopback())
            {
                Assert.Equal("00000.m2ts", server.VideoName);
                Assert.Equal(ExpectedTs(), await http.GetByteArrayAsync(server.StreamUrl));
            }
        }

        [Fact]
        public async Task ImageWithoutVideoFailsToStart()
        {
            // The server is created here without the Start helper, because StartAsync is expected
            // to throw and there is no server to dispose.
            var server = new IsoStreamServer(_media.EmptyImagePath, null, new FileInfo(_media.EmptyImagePath).Length);

            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => server.StartAsync());

            Assert.Equal("ISO 中没有找到可播放的视频轨道。", error.Message);
        }

        [Fact]
        public async Task PlayerPlaysTheServedStream()
        {
            using (IsoStreamServer server = await Start(_media.DiscImagePath, null))
            using (var session = new PlaybackTests.Session())
            {
                session.Load(server.StreamUrl, null);

                Assert.True(session.Player.HasVideo);
                // The clip is 3 seconds long; the range allows for how the converted stream
                // reports its duration.
                Assert.InRange(session.Player.Duration, 2.8, 3.2);
            }
        }
    }
}
