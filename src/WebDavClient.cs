/*
 * Lists a WebDAV folder over HTTP. It sends a depth-1 PROPFIND, with a Basic Authorization header
 * when credentials were given, and accepts only status 207 or 200. It then parses the multistatus
 * XML into DavEntry items, directories first and then by name. The constructor builds one
 * HttpClient and the header value, both exposed as properties for reuse. Failures surface as
 * DavException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace BrivoLio.Windows
{
    public sealed class WebDavClient : IDisposable
    {
        /// <summary>
        /// Sent on every request through the default headers set in the constructor.
        /// </summary>
        public const string UserAgent = "JalveZa/0.1 (Windows; libmpv)";
        /// <summary>
        /// Asks for exactly the five properties Parse reads; resourcetype carries the collection
        /// element that marks directories.
        /// </summary>
        private const string PropfindBody = "<?xml version=\"1.0\" encoding=\"utf-8\"?><d:propfind xmlns:d=\"DAV:\"><d:prop><d:displayname/><d:resourcetype/><d:getcontentlength/><d:getlastmodified/><d:getcontenttype/></d:prop></d:propfind>";

        private readonly HttpClient _client;
        /// <summary>
        /// Full header value such as "Basic ...", or null when both credentials are empty, in which
        /// case no Authorization header is added.
        /// </summary>
        private readonly string _authorization;

        public WebDavClient(string username, string password)
        {
            _authorization = BuildAuthorization(username, password);
            var handler = new HttpClientHandler
            {
                AllowAutoRedirect = true,
                UseCookies = false,
                AutomaticDecompression = System.Net.DecompressionMethods.None
            };
            // Runs before the handler is given to HttpClient, so the proxy settings apply to every
            // request this client sends.
            ProxySettings.Configure(handler);
            _client = new HttpClient(handler);
            // SendAsync buffers the body by default, so this limit covers reading the whole
            // listing. Expiry surfaces as a cancellation exception, not a DavException.
            _client.Timeout = TimeSpan.FromSeconds(35);
            _client.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
        }

        public HttpClient HttpClient { get { return _client; } }
        public string AuthorizationHeader { get { return _authorization; } }

        /// <summary>
        /// Returns null only when both parts are null or empty; otherwise a missing part becomes
        /// empty, so user "a" with no password encodes "a:" and gives "Basic YTo=".
        /// </summary>
        public static string BuildAuthorization(string username, string password)
        {
            if (string.IsNullOrEmpty(username) && string.IsNullOrEmpty(password)) return null;
            var raw = (username ?? string.Empty) + ":" + (password ?? string.Empty);
            return "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(raw));
        }

        /// <summary>
        /// Returns the folder's direct members; the folder's own entry is dropped by Parse.
        /// </summary>
        public async Task<List<DavEntry>> ListAsync(string folderUrl, CancellationToken cancellationToken)
        {
            // The added trailing slash makes relative hrefs in the reply resolve inside the folder
            // rather than beside it when Parse calls Uri.TryCreate.
            var folder = NormalizeFolder(folderUrl);
            var request = new HttpRequestMessage(new HttpMethod("PROPFIND"), folder);
            request.Content = new StringContent(PropfindBody, Encoding.UTF8, "application/xml");
            // Depth 1 limits the reply to the folder and its immediate children.
            request.Headers.TryAddWithoutValidation("Depth", "1");
            request.Headers.TryAddWithoutValidation("Accept", "application/xml, text/xml");
            if (!string.IsNullOrEmpty(_authorization))
            {
                request.Headers.TryAddWithoutValidation("Authorization", _authorization);
            }

            using (var response = await _client.SendAsync(request, cancellationToken).ConfigureAwait(false))
            {
                int status = (int)response.StatusCode;
                // Any other status, including a redirect the handler did not follow, throws with
                // that numeric status.
                if (status != 207 && status != 200)
                {
                    throw new DavException(status, "WebDAV 读取失败：HTTP " + status);
                }

                var xml = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(xml))
                {
                    throw new DavException(-2, "服务器没有返回目录内容。");
                }
                return Parse(xml, folder);
            }
        }

        /// <summary>
        /// Matches response elements by local name in any namespace and resolves each href against
        /// the folder. Any exception while building entries becomes DavException -2. Sorting runs
        /// only after the whole document parsed.
        /// </summary>
        private static List<DavEntry> Parse(string xml, Uri folder)
        {
            var entries = new List<DavEntry>();
            try
            {
                var document = XDocument.Parse(xml, LoadOptions.None);
                foreach (var response in document.Descendants())
                {
                    if (!string.Equals(response.Name.LocalName, "response", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    var href = ChildValue(response, "href");
                    Uri childUri;
                    if (string.IsNullOrWhiteSpace(href) || !Uri.TryCreate(folder, href.Trim(), out childUri))
                    {
                        continue;
                    }

                    // Path-only forms without trailing slashes, compared case-insensitively, catch
                    // the folder's own entry even when written as "/dav/music" for "/dav/music/".
                    var folderComparison = ComparisonUrl(folder);
                    var childComparison = ComparisonUrl(childUri);
                    if (string.Equals(folderComparison, childComparison, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    string name = ChildValue(response, "displayname");
                    // Falls back to the unescaped last path segment, e.g. "/dav/My%20Song.mp3"
                    // gives "My Song.mp3"; entries still nameless are skipped.
                    if (string.IsNullOrWhiteSpace(name)) name = LeafName(childUri);
                    if (string.IsNullOrWhiteSpace(name)) continue;

                    // A missing or non-numeric length becomes -1, and an unparseable date becomes
                    // DateTimeOffset.MinValue.
                    long size = ParseLong(ChildValue(response, "getcontentlength"));
                    // A date without an offset is read as UTC.
                    var modified = ParseDate(ChildValue(response, "getlastmodified"));
                    string contentType = ChildValue(response, "getcontenttype");
                    // A collection element anywhere inside the response, or a path ending in "/",
                    // marks a directory.
                    bool isDirectory = HasChild(response, "collection") || childUri.AbsolutePath.EndsWith("/", StringComparison.Ordinal);
                    // Query and fragment are dropped, and directories get a trailing slash, so
                    // their URL suits another ListAsync call.
                    var fileUri = new UriBuilder(childUri) { Query = string.Empty, Fragment = string.Empty }.Uri.AbsoluteUri;
                    if (isDirectory && !fileUri.EndsWith("/", StringComparison.Ordinal)) fileUri += "/";
                    entries.Add(new DavEntry(name.Trim(), fileUri, isDirectory, size, modified, contentType));
                }
            }
            catch (Exception ex)
            {
                throw new DavException(-2, "无法解析 WebDAV 目录内容：" + ex.Message);
            }
            // Case-insensitive comparison uses the current culture; List.Sort is not stable, so
            // equal names may appear in any order.
            entries.Sort(delegate(DavEntry left, DavEntry right)
            {
                if (left.IsDirectory != right.IsDirectory) return left.IsDirectory ? -1 : 1;
                return string.Compare(left.Name, right.Name, StringComparison.CurrentCultureIgnoreCase);
            });
            return entries;
        }

        /// <summary>
        /// Takes the first descendant at any depth whose local name matches, ignoring namespace and
        /// case, and returns its trimmed text, or empty when none matches.
        /// </summary>
        private static string ChildValue(XElement parent, string localName)
        {
            foreach (var element in parent.Descendants())
            {
                if (string.Equals(element.Name.LocalName, localName, StringComparison.OrdinalIgnoreCase))
                {
                    return element.Value == null ? string.Empty : element.Value.Trim();
                }
            }
            return string.Empty;
        }

        private static bool HasChild(XElement parent, string localName)
        {
            foreach (var element in parent.Descendants())
            {
                if (string.Equals(element.Name.LocalName, localName, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private static string LeafName(Uri uri)
        {
            // Empty segments are removed, so "/a/b/" gives "b" and the root path gives an empty
            // string.
            var parts = uri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length == 0 ? string.Empty : Uri.UnescapeDataString(parts[parts.Length - 1]);
        }

        private static long ParseLong(string value)
        {
            long parsed;
            return long.TryParse(value, out parsed) ? parsed : -1;
        }

        private static DateTimeOffset ParseDate(string value)
        {
            DateTimeOffset parsed;
            return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out parsed)
                ? parsed : DateTimeOffset.MinValue;
        }

        private static string ComparisonUrl(Uri uri)
        {
            var value = uri.GetLeftPart(UriPartial.Path);
            while (value.EndsWith("/", StringComparison.Ordinal)) value = value.Substring(0, value.Length - 1);
            return value;
        }

        public static Uri NormalizeFolder(string folderUrl)
        {
            Uri folder;
            if (!Uri.TryCreate(EnsureTrailingSlash(folderUrl), UriKind.Absolute, out folder))
            {
                throw new DavException(-1, "WebDAV 地址无效");
            }
            return folder;
        }

        private static string EnsureTrailingSlash(string value)
        {
            value = (value ?? string.Empty).Trim();
            return value.EndsWith("/", StringComparison.Ordinal) ? value : value + "/";
        }

        /// <summary>
        /// Also disposes the handler the client owns; the HttpClient property is unusable
        /// afterwards.
        /// </summary>
        public void Dispose() { _client.Dispose(); }

        /// <summary>
        /// StatusCode holds the HTTP status for rejected replies, -1 for an invalid address, and -2
        /// for an empty or unparseable listing.
        /// </summary>
        public sealed class DavException : Exception
        {
            public int StatusCode { get; private set; }
            public DavException(int statusCode, string message) : base(message)
            {
                StatusCode = statusCode;
            }
        }
    }
}
