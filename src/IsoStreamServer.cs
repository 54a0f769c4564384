/*
 * Serves one video stored inside an ISO image to a local player as a byte-range-capable HTTP
 * resource. Prepare picks a local-file reader or a remote reader that fetches 8 MiB blocks with
 * HTTP Range requests and keeps a small most-recently-used cache. An indexer locates the video,
 * and IsoLogicalReader presents it as one contiguous stream by joining its extents and, for M2TS,
 * dropping the 4-byte prefix of every 192-byte packet. A loopback listener thread hands each
 * connection to the thread pool, where a single request is parsed, its range resolved against the
 * logical length, and the bytes pulled through the logical reader. StartAsync must finish before
 * StreamUrl is usable, and Dispose stops the listener and releases the reader and HTTP client.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BrivoLio.Windows
{
    // 通过 HTTP Range 分块读取远端 ISO，并缓存最近使用的数据块。
    public sealed class HttpRangeReader : IRangeReader, IDisposable
    {
        /// <summary>
        /// Each remote request fetches one block, so block N covers bytes N*8388608 through
        /// (N+1)*8388608-1 of the file.
        /// </summary>
        private const int BlockSize = 8 * 1024 * 1024;
        /// <summary>
        /// With 8 MiB blocks the cache holds at most 64 MiB.
        /// </summary>
        private const int MaxBlocks = 8;

        private readonly HttpClient _client;
        private readonly string _url;
        private readonly string _authorization;
        private readonly object _sync = new object();
        /// <summary>
        /// _cache and _cacheOrder must always hold the same block indices; _cacheOrder is ordered
        /// from least to most recently used, and both are only touched under _sync.
        /// </summary>
        private readonly Dictionary<long, byte[]> _cache = new Dictionary<long, byte[]>();
        private readonly List<long> _cacheOrder = new List<long>();
        /// <summary>
        /// A value of zero or less means the size is still unknown; EnsureSize fills it lazily and
        /// Content-Range replies can overwrite it.
        /// </summary>
        private long _size;

        public HttpRangeReader(HttpClient client, string url, string authorization, long knownSize)
        {
            _client = client;
            _url = url;
            _authorization = authorization;
            _size = knownSize;
        }

        /// <summary>
        /// Reading Size may issue network requests and throws if the size cannot be determined.
        /// </summary>
        public long Size
        {
            get
            {
                EnsureSize();
                return _size;
            }
        }

        /// <summary>
        /// Returns fewer bytes than asked near the end of the file, and an empty array for a
        /// non-positive length or an offset outside 0..Size-1. Example with size 10,000,000, offset
        /// 8,388,000, length 2,000: block 0 yields 608 bytes from offset 8,388,000, then block 1
        /// yields the remaining 1,392 from offset 0.
        /// </summary>
        public byte[] Read(long offset, int length)
        {
            if (length <= 0) return new byte[0];
            EnsureSize();
            if (offset < 0 || offset >= _size) return new byte[0];
            int toRead = (int)Math.Min(length, _size - offset);
            var result = new byte[toRead];
            int written = 0;
            while (written < toRead)
            {
                long position = offset + written;
                long blockIndex = position / BlockSize;
                int blockOffset = (int)(position % BlockSize);
                var block = GetBlock(blockIndex);
                // A block shorter than expected (the server sent fewer bytes) ends the copy, and
                // the shorter result is trimmed below.
                if (blockOffset >= block.Length) break;
                int count = Math.Min(toRead - written, block.Length - blockOffset);
                Array.Copy(block, blockOffset, result, written, count);
                written += count;
            }
            if (written == toRead) return result;
            var exact = new byte[written];
            Array.Copy(result, exact, written);
            return exact;
        }

        /// <summary>
        /// The whole lookup, including the blocking network fetch on a miss, runs under the lock,
        /// so concurrent readers wait for each other rather than fetching the same block twice.
        /// </summary>
        private byte[] GetBlock(long blockIndex)
        {
            lock (_sync)
            {
                byte[] cached;
                if (_cache.TryGetValue(blockIndex, out cached))
                {
                    // Moving the index to the end marks it most recently used; the list never
                    // exceeds nine entries, so the linear Remove stays cheap.
                    _cacheOrder.Remove(blockIndex);
                    _cacheOrder.Add(blockIndex);
                    return cached;
                }
                var loaded = LoadBlock(blockIndex);
                _cache[blockIndex] = loaded;
                _cacheOrder.Add(blockIndex);
                // Evicts from the front, which is the least recently used block.
                while (_cacheOrder.Count > MaxBlocks)
                {
                    long evict = _cacheOrder[0];
                    _cacheOrder.RemoveAt(0);
                    _cache.Remove(evict);
                }
                return loaded;
            }
        }

        /// <summary>
        /// The last block is cut at _size-1; with size 10,000,000, block 1 requests bytes
        /// 8,388,608-9,999,999. A block past the end comes back empty, which Read treats as end of
        /// data.
        /// </summary>
        private byte[] LoadBlock(long blockIndex)
        {
            long start = blockIndex * BlockSize;
            if (start >= _size) return new byte[0];
            long end = Math.Min(_size - 1, start + BlockSize - 1);
            var request = new HttpRequestMessage(HttpMethod.Get, _url);
            request.Headers.Range = new RangeHeaderValue(start, end);
            // ISO 文件本身通常不可再被可靠地 gzip 处理；禁用转码可减少远端压力。
            request.Headers.TryAddWithoutValidation("Accept-Encoding", "identity");
            AddAuthorization(request);
            using (var response = _client.SendAsync(request).GetAwaiter().GetResult())
            {
                // Only 206 is accepted: a 200 means the server ignored Range and would send the
                // whole file, so it is rejected, and any other status throws with its numeric
                // code.
                if (response.StatusCode == HttpStatusCode.PartialContent)
                {
                    var bytes = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                    // The total length in Content-Range can correct a stale size supplied to the
                    // constructor.
                    UpdateSize(response.Content.Headers.ContentRange);
                    return bytes;
                }
                if (response.StatusCode == HttpStatusCode.OK)
                    throw new InvalidOperationException("WebDAV 服务器不支持 Range 分段读取。");
                throw new InvalidOperationException("读取 ISO 失败：HTTP " + (int)response.StatusCode);
            }
        }

        /// <summary>
        /// Returns at once when a positive size is already known, including one given to the
        /// constructor. Otherwise it tries HEAD, swallowing any failure, then falls back to a
        /// one-byte Range GET, and throws only if both leave the size unknown.
        /// </summary>
        private void EnsureSize()
        {
            if (_size > 0) return;
            try
            {
                var head = new HttpRequestMessage(HttpMethod.Head, _url);
                AddAuthorization(head);
                using (var response = _client.SendAsync(head).GetAwaiter().GetResult())
                    if (response.IsSuccessStatusCode && response.Content.Headers.ContentLength > 0)
                    {
                        _size = response.Content.Headers.ContentLength.Value;
                        return;
                    }
            }
            catch { }

            // A 206 reply to bytes=0-0 carries the full length in Content-Range; a server that
            // ignores Range may instead report it through Content-Length on a 200.
            var request = new HttpRequestMessage(HttpMethod.Get, _url);
            request.Headers.Range = new RangeHeaderValue(0, 0);
            request.Headers.TryAddWithoutValidation("Accept-Encoding", "identity");
            AddAuthorization(request);
            using (var response = _client.SendAsync(request).GetAwaiter().GetResult())
            {
                if (response.StatusCode == HttpStatusCode.PartialContent)
                    UpdateSize(response.Content.Headers.ContentRange);
                else if (response.IsSuccessStatusCode && response.Content.Headers.ContentLength > 0)
                    _size = response.Content.Headers.ContentLength.Value;
            }
            if (_size <= 0) throw new InvalidOperationException("无法获取 ISO 文件大小");
        }

        private void UpdateSize(ContentRangeHeaderValue contentRange)
        {
            if (contentRange != null && contentRange.Length > 0) _size = contentRange.Length.Value;
        }

        private void AddAuthorization(HttpRequestMessage request)
        {
            // The value is sent verbatim as the header value; IsoStreamServer strips any
            // "Authorization:" prefix before passing it in.
            if (!string.IsNullOrEmpty(_authorization))
                request.Headers.TryAddWithoutValidation("Authorization", _authorization);
        }

        /// <summary>
        /// Only the block cache is cleared; the HttpClient passed in is disposed separately by
        /// IsoStreamServer.
        /// </summary>
        public void Dispose()
        {
            lock (_sync)
            {
                _cache.Clear();
                _cacheOrder.Clear();
            }
        }
    }

    // ISO 对视频的逻辑视图。M2TS 会移除每个 192 字节包头部的 4 字节，
    // 拼回标准 188 字节 MPEG-TS。
    public sealed class IsoLogicalReader
    {
        /// <summary>
        /// An M2TS packet is 192 bytes: a 4-byte prefix followed by a standard 188-byte TS packet.
        /// </summary>
        private const int M2tsPacketSize = 192;
        private const int M2tsPrefixSize = 4;
        private const int TsPacketSize = 188;

        private readonly IRangeReader _reader;
        private readonly IsoVideo _video;

        public IsoLogicalReader(IRangeReader reader, IsoVideo video)
        {
            _reader = reader;
            _video = video;
            // Integer division drops a trailing partial packet; a 1,920,100-byte video gives
            // 10,000 packets and a logical length of 1,880,000.
            LogicalLength = video.IsM2ts
                ? (video.Length / M2tsPacketSize) * TsPacketSize
                : video.Length;
        }

        public long LogicalLength { get; private set; }

        /// <summary>
        /// Returns the number of bytes copied into buffer, or 0 when the offset is at or past
        /// LogicalLength.
        /// </summary>
        public int Read(long logicalOffset, byte[] buffer, int offset, int count)
        {
            if (count <= 0 || logicalOffset < 0 || logicalOffset >= LogicalLength) return 0;
            if (!_video.IsM2ts) return ReadVideoAt(logicalOffset, buffer, offset, count);

            int written = 0;
            long current = logicalOffset;
            while (written < count && current < LogicalLength)
            {
                long packetIndex = current / TsPacketSize;
                int packetOffset = (int)(current % TsPacketSize);
                // Logical offset 400 falls in packet 2 at offset 24, which maps to video offset
                // 2*192+4+24 = 412.
                long videoOffset = packetIndex * M2tsPacketSize + M2tsPrefixSize + packetOffset;
                // A chunk never crosses a packet boundary, so each packet's prefix is skipped
                // before the next packet is read.
                int chunk = Math.Min(count - written, TsPacketSize - packetOffset);
                int read = ReadVideoAt(videoOffset, buffer, offset + written, chunk);
                if (read <= 0) break;
                written += read;
                current += read;
                // A short read means the underlying data ended early, so continuing would misalign
                // the packet arithmetic.
                if (read < chunk) break;
            }
            return written;
        }

        /// <summary>
        /// Here logicalOffset is an offset within the video itself. extentBase tracks where the
        /// current extent starts in video coordinates as the extents are walked in order.
        /// </summary>
        private int ReadVideoAt(long logicalOffset, byte[] buffer, int offset, int count)
        {
            if (logicalOffset < 0 || logicalOffset >= _video.Length || count <= 0) return 0;
            int written = 0;
            long extentBase = 0;
            foreach (var extent in _video.Extents)
            {
                long extentEnd = extentBase + extent.Length;
                if (logicalOffset >= extentEnd)
                {
                    extentBase = extentEnd;
                    continue;
                }
                // For the first extent that contains the offset this is the position inside it;
                // for every later extent the offset has advanced to extentBase, so it reads from
                // 0.
                long local = Math.Max(0, logicalOffset - extentBase);
                // The amount is bounded by what is still wanted, what remains in this extent and
                // what remains in the video. With extents of 100 and 50 bytes, offset 90 and count
                // 30 read 10 bytes from the first extent and 20 from the second.
                int toRead = (int)Math.Min(count - written, Math.Min(extent.Length - local, _video.Length - logicalOffset));
                if (toRead <= 0) break;
                byte[] bytes = _reader.Read(extent.Offset + local, toRead);
                if (bytes.Length == 0) break;
                Array.Copy(bytes, 0, buffer, offset + written, bytes.Length);
                written += bytes.Length;
                logicalOffset += bytes.Length;
                extentBase = extentEnd;
                // A short read from the range reader ends the walk, since later extents would not
                // follow on contiguously.
                if (bytes.Length < toRead) break;
                if (written >= count) break;
            }
            return written;
        }
    }

    // 本地 HTTP 服务仅监听 127.0.0.1，按 mpv 的 Range 请求提供视频字节。
    public sealed class IsoStreamServer : IDisposable
    {
        private readonly string _source;
        private readonly string _authorization;
        /// <summary>
        /// Passed through to HttpRangeReader to skip the size probe; unused for local files.
        /// </summary>
        private readonly long _knownSize;
        private readonly object _sync = new object();
        private IRangeReader _reader;
        private HttpClient _httpClient;
        private IsoVideo _video;
        private IsoLogicalReader _logical;
        private TcpListener _listener;
        private Thread _acceptThread;
        /// <summary>
        /// Read by the accept thread and every handler thread, so Dispose's change to false is seen
        /// without locking.
        /// </summary>
        private volatile bool _running;
        private string _streamUrl;
        private string _debugLog;

        public IsoStreamServer(string source, string authorization, long knownSize)
        {
            _source = source;
            _authorization = NormalizeAuthorization(authorization);
            _knownSize = knownSize;
        }

        /// <summary>
        /// Accepts either a bare value or a pasted header line, so "Authorization: Bearer t"
        /// becomes "Bearer t"; null or whitespace is returned unchanged.
        /// </summary>
        private static string NormalizeAuthorization(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return value;
            string trimmed = value.Trim();
            if (trimmed.StartsWith("Authorization:", StringComparison.OrdinalIgnoreCase))
                return trimmed.Substring("Authorization:".Length).Trim();
            return trimmed;
        }

        /// <summary>
        /// Null until Prepare has completed successfully.
        /// </summary>
        public string StreamUrl { get { return _streamUrl; } }
        public string VideoName { get { return _video == null ? string.Empty : _video.Name; } }
        public long LogicalLength { get { return _logical == null ? 0 : _logical.LogicalLength; } }
        public string DebugLog { get { return _debugLog ?? string.Empty; } }

        /// <summary>
        /// Exceptions thrown by Prepare surface through the returned task.
        /// </summary>
        public Task StartAsync()
        {
            return Task.Run(() => Prepare());
        }

        /// <summary>
        /// Builds the reader, indexes the ISO, wraps the video in a logical reader and only then
        /// opens the listener; a failure at any step disposes whatever was created and rethrows.
        /// </summary>
        private void Prepare()
        {
            try
            {
                Uri uri;
                bool isLocal = false;
                string localPath = null;
                // A file URI or an existing path is read locally; anything else is treated as an
                // HTTP URL.
                if (Uri.TryCreate(_source, UriKind.Absolute, out uri) && uri.IsFile)
                {
                    isLocal = true;
                    localPath = uri.LocalPath;
                }
                else if (File.Exists(_source))
                {
                    isLocal = true;
                    localPath = _source;
                }

                if (isLocal)
                    _reader = new LocalFileRangeReader(localPath);
                else
                {
                    // Automatic decompression stays off, matching the identity Accept-Encoding, so
                    // the bytes received correspond to file offsets; cookies are not kept.
                    var handler = new HttpClientHandler
                    {
                        AllowAutoRedirect = true,
                        UseCookies = false,
                        AutomaticDecompression = DecompressionMethods.None
                    };
                    ProxySettings.Configure(handler);
                    _httpClient = new HttpClient(handler);
                    // The 40-second timeout applies to each block request and to the size probes.
                    _httpClient.Timeout = TimeSpan.FromSeconds(40);
                    _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(WebDavClient.UserAgent);
                    _reader = new HttpRangeReader(_httpClient, _source, _authorization, _knownSize);
                }

                var indexer = new IsoVideoIndexer(_reader);
                _video = indexer.Find();
                _debugLog = indexer.DebugLog;
                if (_video == null || _video.Length <= 0)
                    throw new InvalidOperationException("ISO 中没有找到可播放的视频轨道。");
                _logical = new IsoLogicalReader(_reader, _video);

                // Port 0 lets the OS choose a free port, which is read back after Start to build
                // the URL.
                _listener = new TcpListener(IPAddress.Loopback, 0);
                _listener.Start();
                int port = ((IPEndPoint)_listener.LocalEndpoint).Port;
                _streamUrl = "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/stream";
                _running = true;
                _acceptThread = new Thread(AcceptLoop);
                _acceptThread.IsBackground = true;
                _acceptThread.Name = "JalveZa ISO stream";
                _acceptThread.Start();
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Stopping the listener in Dispose makes AcceptTcpClient throw, which ends this loop.
        /// </summary>
        private void AcceptLoop()
        {
            while (_running)
            {
                try
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    // Each connection runs on the thread pool so a long transfer does not block
                    // new accepts.
                    ThreadPool.QueueUserWorkItem(HandleClient, client);
                }
                catch (ObjectDisposedException) { break; }
                catch (SocketException) { break; }
                catch { if (!_running) break; }
            }
        }

        /// <summary>
        /// Handles exactly one request per connection and always closes it, matching the
        /// Connection: close header sent back.
        /// </summary>
        private void HandleClient(object state)
        {
            TcpClient tcpClient = state as TcpClient;
            if (tcpClient == null) return;
            try
            {
                tcpClient.NoDelay = true;
                // Timeouts are in milliseconds: 15 s to receive the request headers, 60 s per
                // blocking send.
                tcpClient.ReceiveTimeout = 15000;
                tcpClient.SendTimeout = 60000;
                using (NetworkStream stream = tcpClient.GetStream())
                {
                    string headerText = ReadHeaders(stream);
                    if (headerText == null) return;
                    string[] lines = headerText.Split(new[] { "\r\n" }, StringSplitOptions.None);
                    if (lines.Length == 0) return;
                    string[] request = lines[0].Split(' ');
                    if (request.Length < 2) return;
                    string method = request[0].ToUpperInvariant();
                    string path = request[1];
                    int query = path.IndexOf('?');
                    if (query >= 0) path = path.Substring(0, query);
                    if (Uri.IsWellFormedUriString(request[1], UriKind.Absolute))
                        path = new Uri(request[1]).AbsolutePath;
                    if (path != "/" && path != "/stream")
                    {
                        WriteStatus(stream, 404, "Not Found", 0, null, 0);
                        return;
                    }

                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 1; i < lines.Length; i++)
                    {
                        int colon = lines[i].IndexOf(':');
                        // Lines without a name before the colon are skipped; a repeated header
                        // keeps its last value.
                        if (colon <= 0) continue;
                        headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
                    }

                    long total = _logical.LogicalLength;
                    if (total <= 0) { WriteStatus(stream, 404, "Not Found", 0, null, 0); return; }
                    long start = 0;
                    long end = total - 1;
                    bool partial = false;
                    string range;
                    // An empty Range header is treated as if absent and gets a full 200 response.
                    if (headers.TryGetValue("Range", out range) && !string.IsNullOrEmpty(range))
                    {
                        partial = true;
                        if (!TryParseRange(range, total, out start, out end))
                        {
                            WriteStatus(stream, 416, "Range Not Satisfiable", 0, "bytes */" + total, total);
                            return;
                        }
                    }
                    // For "bytes=100-199" this gives count 100 and Content-Range "bytes
                    // 100-199/total".
                    long count = end - start + 1;
                    string contentRange = "bytes " + start + "-" + end + "/" + total;
                    int status = partial ? 206 : 200;
                    string reason = partial ? "Partial Content" : "OK";
                    WriteStatus(stream, status, reason, count, contentRange, total);
                    // HEAD receives the same headers as GET but no body.
                    if (method == "HEAD") return;

                    var buffer = new byte[64 * 1024];
                    long pos = start;
                    long left = count;
                    // The loop stops on shutdown or a short read, in which case the client
                    // receives fewer bytes than Content-Length announced.
                    while (left > 0 && _running)
                    {
                        int toRead = (int)Math.Min(buffer.Length, left);
                        int read = _logical.Read(pos, buffer, 0, toRead);
                        if (read <= 0) break;
                        stream.Write(buffer, 0, read);
                        pos += read;
                        left -= read;
                    }
                }
            }
            catch (IOException) { /* mpv 关闭、拖动或退出 */ }
            catch (ObjectDisposedException) { }
            catch (Exception)
            {
                // 本地流请求失败不应中断桌面应用。
            }
            finally
            {
                try { tcpClient.Close(); } catch { }
            }
        }

        /// <summary>
        /// Accumulates up to 8192 bytes until the blank line ending the headers; returns null if
        /// the peer closes first or no blank line arrives within the buffer. Any bytes after the
        /// headers stay in the returned text and are ignored.
        /// </summary>
        private static string ReadHeaders(NetworkStream stream)
        {
            var data = new byte[8192];
            int count = 0;
            while (count < data.Length)
            {
                int read = stream.Read(data, count, data.Length - count);
                if (read <= 0) return null;
                count += read;
                string text = Encoding.ASCII.GetString(data, 0, count);
                if (text.Contains("\r\n\r\n")) return text;
            }
            return null;
        }

        /// <summary>
        /// Handles one range in the forms "bytes=a-b", "bytes=a-" and "bytes=-n". With total 1000:
        /// "bytes=-200" gives 800-999, "bytes=-5000" gives 0-999, "bytes=900-5000" is clipped to
        /// 900-999, and "bytes=1000-" fails because start must be below total.
        /// </summary>
        private static bool TryParseRange(string value, long total, out long start, out long end)
        {
            start = 0;
            end = total - 1;
            string raw = value.Trim();
            if (!raw.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase)) return false;
            raw = raw.Substring(6).Trim();
            int dash = raw.IndexOf('-');
            if (dash < 0) return false;
            string left = raw.Substring(0, dash).Trim();
            string right = raw.Substring(dash + 1).Trim();
            if (left.Length == 0)
            {
                long suffix;
                if (!long.TryParse(right, NumberStyles.Integer, CultureInfo.InvariantCulture, out suffix) || suffix <= 0) return false;
                start = Math.Max(0, total - suffix);
                end = total - 1;
                return true;
            }
            if (!long.TryParse(left, NumberStyles.Integer, CultureInfo.InvariantCulture, out start) || start < 0 || start >= total) return false;
            if (right.Length == 0) end = total - 1;
            else if (!long.TryParse(right, NumberStyles.Integer, CultureInfo.InvariantCulture, out end) || end < start) return false;
            end = Math.Min(end, total - 1);
            return true;
        }

        /// <summary>
        /// Every response, including 404 and 416, is labelled video/mp2t; length becomes
        /// Content-Length.
        /// </summary>
        private static void WriteStatus(NetworkStream stream, int status, string reason, long length, string contentRange, long total)
        {
            var sb = new StringBuilder();
            sb.Append("HTTP/1.1 ").Append(status).Append(' ').Append(reason).Append("\r\n");
            sb.Append("Content-Type: video/mp2t\r\n");
            sb.Append("Accept-Ranges: bytes\r\n");
            sb.Append("Content-Length: ").Append(length.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
            if (!string.IsNullOrEmpty(contentRange)) sb.Append("Content-Range: ").Append(contentRange).Append("\r\n");
            sb.Append("Connection: close\r\n\r\n");
            byte[] head = Encoding.ASCII.GetBytes(sb.ToString());
            stream.Write(head, 0, head.Length);
        }

        /// <summary>
        /// Can run more than once because each field is nulled after release. Clearing _running
        /// ends the accept loop and makes active transfers stop before their next chunk; Prepare
        /// also calls this on failure.
        /// </summary>
        public void Dispose()
        {
            lock (_sync)
            {
                _running = false;
                if (_listener != null) { try { _listener.Stop(); } catch { } _listener = null; }
                if (_reader != null) { try { _reader.Dispose(); } catch { } _reader = null; }
                if (_httpClient != null) { try { _httpClient.Dispose(); } catch { } _httpClient = null; }
            }
        }
    }

    /// <summary>
    /// Describes the located video as an ordered list of extents in the ISO. Non-positive extents
    /// are dropped and Length is the sum of the rest, so null extents give an empty list and Length
    /// 0.
    /// </summary>
    public sealed class IsoVideo
    {
        public IsoVideo(string name, IEnumerable<Extent> extents, bool isM2ts)
        {
            Name = name ?? string.Empty;
            var list = new List<Extent>();
            long sum = 0;
            foreach (var extent in extents ?? new Extent[0])
                if (extent.Length > 0) { list.Add(extent); sum += extent.Length; }
            Extents = list.AsReadOnly();
            Length = sum;
            IsM2ts = isM2ts;
        }

        public string Name { get; private set; }
        public IList<Extent> Extents { get; private set; }
        public long Length { get; private set; }
        public bool IsM2ts { get; private set; }

        /// <summary>
        /// Offset is an absolute byte position in the range reader; Length is the number of
        /// contiguous bytes from there.
        /// </summary>
        public sealed class Extent
        {
            public Extent(long offset, long length) { Offset = offset; Length = length; }
            public long Offset { get; private set; }
            public long Length { get; private set; }
        }
    }
}
