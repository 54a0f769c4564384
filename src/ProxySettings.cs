/*
 * Keeps the process-wide proxy choice as static state, loads it lazily from a JSON file in the
 * roaming application data folder, and writes it back on Save. Configure, ResolveHttpProxy,
 * Describe and ConfigFilePath call EnsureLoaded first, so the defaults stand until the first read
 * and stay if the file is missing or corrupt. Configure turns the state into HttpClientHandler
 * settings, and ResolveHttpProxy gives the same decision as a URL string for one target.
 * ProxyConfig is only the on-disk shape; Apply and Save translate between it and the static
 * properties.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Net.Http;

namespace BrivoLio.Windows {
    /// <summary>
    /// 代理配置，持久化到 %APPDATA%\BrivoLioTV\proxy.json。
    /// </summary>
    [DataContract]
    internal sealed class ProxyConfig {
        /// <summary>
        /// These names fix the JSON keys, so renaming a property leaves the file format unchanged;
        /// Mode is stored as the enum's integer value.
        /// </summary>
        [DataMember(Name = "mode")]
        public int Mode { get; set; }

        [DataMember(Name = "host")]
        public string Host { get; set; }

        [DataMember(Name = "port")]
        public int Port { get; set; }

        [DataMember(Name = "username")]
        public string Username { get; set; }

        [DataMember(Name = "password")]
        public string Password { get; set; }

        [DataMember(Name = "bypassLan")]
        public bool BypassLan { get; set; }
    }

    internal static class ProxySettings {
        private const string DefaultBypassPattern = @"^([a-z][a-z0-9+.-]*://)?(localhost|127\..*|10\..*|192\.168\..*|172\.(1[6-9]|2[0-9]|3[01])\..*)(:\d+)?$";
        private static readonly string FilePath = BuildFilePath();
        /// <summary>
        /// Save also sets this flag, so values saved in this process are not later overwritten by
        /// the file's contents.
        /// </summary>
        private static bool _loaded;

        /// <summary>
        /// These defaults apply until a file is loaded, and they remain whenever the file is
        /// missing, blank or unreadable.
        /// </summary>
        public static ProxyMode Mode { get; private set; } = ProxyMode.Direct;
        public static string Host { get; private set; } = "127.0.0.1";
        public static int Port { get; private set; } = 7890;
        public static string Username { get; private set; } = string.Empty;
        public static string Password { get; private set; } = string.Empty;
        public static bool BypassLan { get; private set; } = true;

        public static string ConfigFilePath {
            get { EnsureLoaded(); return FilePath; }
        }

        public static void EnsureLoaded() {
            if (_loaded) {
                return;
            }
            // The flag is set before reading, so a failed or empty read is not retried, and the
            // defaults then hold for the rest of the process.
            _loaded = true;
            try {
                if (!File.Exists(FilePath)) {
                    return;
                }
                var json = File.ReadAllText(FilePath, Encoding.UTF8);
                if (string.IsNullOrWhiteSpace(json)) {
                    return;
                }
                var serializer = new DataContractJsonSerializer(typeof(ProxyConfig));
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json))) {
                    var config = serializer.ReadObject(ms) as ProxyConfig;
                    if (config != null) {
                        Apply(config);
                    }
                }
            } catch {
                // 配置损坏时按默认值运行
            }
        }

        /// <summary>
        /// Validates only in Manual mode. It updates the in-memory state before writing, so the new
        /// values take effect even if the write fails. Returns null on success or a user-facing
        /// message otherwise.
        /// </summary>
        public static string Save(ProxyMode mode, string host, int port, string username, string password, bool bypassLan) {
            var cleanedHost = NormalizeHost(host);
            if (mode == ProxyMode.Manual) {
                if (string.IsNullOrWhiteSpace(cleanedHost)) {
                    return "请填写代理服务器地址。";
                }
                if (port < 1 || port > 65535) {
                    return "代理端口必须在 1 到 65535 之间。";
                }
            }
            Mode = mode;
            Host = cleanedHost;
            Port = port;
            Username = username ?? string.Empty;
            Password = password ?? string.Empty;
            BypassLan = bypassLan;
            _loaded = true;
            try {
                var directory = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrEmpty(directory)) {
                    Directory.CreateDirectory(directory);
                }
                var config = new ProxyConfig {
                    Mode = (int)Mode,
                    Host = Host,
                    Port = Port,
                    Username = Username,
                    Password = Password,
                    BypassLan = BypassLan
                };
                var serializer = new DataContractJsonSerializer(typeof(ProxyConfig));
                using (var ms = new MemoryStream()) {
                    serializer.WriteObject(ms, config);
                    File.WriteAllText(FilePath, Encoding.UTF8.GetString(ms.ToArray()), Encoding.UTF8);
                }
                return null;
            } catch (Exception error) {
                return "无法保存代理设置：" + error.Message;
            }
        }

        /// <summary>
        /// 按当前配置为 HttpClientHandler 设置代理。
        /// </summary>
        public static void Configure(HttpClientHandler handler) {
            EnsureLoaded();
            switch (Mode) {
                case ProxyMode.Direct:
                    handler.UseProxy = false;
                    break;
                case ProxyMode.System:
                    handler.UseProxy = true;
                    handler.Proxy = WebRequest.GetSystemWebProxy();
                    break;
                // Any mode other than Direct and System is handled as Manual here.
                default:
                    var web = new WebProxy(BuildProxyUri());
                    // Local addresses skip the proxy whether or not the LAN pattern below is
                    // added.
                    web.BypassProxyOnLocal = true;
                    if (BypassLan) {
                        // WebProxy treats each bypass entry as a regular expression matched
                        // against "scheme://host[:port]", so the pattern allows both around the host.
                        web.BypassList = new[] { DefaultBypassPattern };
                    }
                    // Credentials are attached only when a user name is set; the password is then
                    // sent as stored, even if it is empty.
                    if (!string.IsNullOrEmpty(Username)) {
                        web.Credentials = new NetworkCredential(Username, Password);
                    }
                    handler.UseProxy = true;
                    handler.Proxy = web;
                    break;
            }
        }

        /// <summary>
        /// 清空当前进程中所有大小写形式的代理环境变量。
        /// </summary>
        public static void ClearProxyEnvironment() {
            // Only this process's environment changes; both spellings are cleared because either
            // may be read.
            Environment.SetEnvironmentVariable("http_proxy", null);
            Environment.SetEnvironmentVariable("https_proxy", null);
            Environment.SetEnvironmentVariable("all_proxy", null);
            Environment.SetEnvironmentVariable("HTTP_PROXY", null);
            Environment.SetEnvironmentVariable("HTTPS_PROXY", null);
            Environment.SetEnvironmentVariable("ALL_PROXY", null);
        }

        /// <summary>
        /// 返回给定 URL 当前生效的 HTTP 代理地址；无需代理时返回空串。
        /// </summary>
        public static string ResolveHttpProxy(string url) {
            EnsureLoaded();
            // Direct mode, an empty URL or a URL that is not absolute each give an empty string.
            if (Mode == ProxyMode.Direct || string.IsNullOrEmpty(url)) {
                return string.Empty;
            }
            Uri target;
            if (!Uri.TryCreate(url, UriKind.Absolute, out target)) {
                return string.Empty;
            }
            if (Mode == ProxyMode.System) {
                var systemProxy = WebRequest.GetSystemWebProxy();
                if (systemProxy == null || systemProxy.IsBypassed(target)) {
                    return string.Empty;
                }
                var resolved = systemProxy.GetProxy(target);
                // GetProxy returns the target itself when no proxy applies, so that case is
                // treated as a bypass.
                if (resolved == null || resolved.Equals(target)) {
                    return string.Empty;
                }
                return resolved.AbsoluteUri;
            }
            // Manual mode checks the LAN with IsPrivateHost on the host name, not with the regex
            // that Configure gives WebProxy.
            if (BypassLan && IsPrivateHost(target.Host)) {
                return string.Empty;
            }
            var authority = BuildProxyUri().Host + ":" + Port;
            if (!string.IsNullOrEmpty(Username)) {
                authority = Uri.EscapeDataString(Username) + ":" + Uri.EscapeDataString(Password) + "@" + authority;
            }
            return "http://" + authority;
        }

        public static bool IsPrivateHost(string host) {
            if (string.IsNullOrWhiteSpace(host)) {
                return true;
            }
            var name = host.Trim('[', ']').ToLowerInvariant();
            if (name == "localhost" || name == "::1" || name == "0.0.0.0") {
                return true;
            }
            if (name.StartsWith("127.") || name.StartsWith("10.") || name.StartsWith("192.168.")) {
                return true;
            }
            if (name.StartsWith("172.")) {
                var parts = name.Split('.');
                int second;
                if (parts.Length == 4 && int.TryParse(parts[1], out second) && second >= 16 && second <= 31) {
                    return true;
                }
            }
            return name.IndexOf('.') < 0 && name.IndexOf(':') < 0;
        }

        public static string Describe() {
            EnsureLoaded();
            switch (Mode) {
                case ProxyMode.System:
                    return "跟随系统代理";
                case ProxyMode.Manual:
                    return "手动代理 " + BuildProxyUri();
                default:
                    return "直连（不使用代理）";
            }
        }

        private static Uri BuildProxyUri() {
            // UriBuilder puts brackets around a bare IPv6 address such as "::1".
            return new UriBuilder("http", Host, Port).Uri;
        }

        private static string NormalizeHost(string host) {
            var cleaned = (host ?? string.Empty).Trim();
            var schemeIndex = cleaned.IndexOf("://", StringComparison.Ordinal);
            if (schemeIndex >= 0) {
                cleaned = cleaned.Substring(schemeIndex + 3);
            }
            cleaned = cleaned.TrimEnd('/');
            // A port typed into the host field is dropped, since the port field gives it; a bare
            // IPv6 address has more than one colon and is kept whole.
            var colon = cleaned.LastIndexOf(':');
            if (colon > 0 && (cleaned.IndexOf(':') == colon || cleaned[colon - 1] == ']')) {
                cleaned = cleaned.Substring(0, colon);
            }
            return cleaned;
        }

        private static void Apply(ProxyConfig config) {
            Mode = config.Mode == (int)ProxyMode.System ? ProxyMode.System : config.Mode == (int)ProxyMode.Manual ? ProxyMode.Manual : ProxyMode.Direct;
            Host = string.IsNullOrWhiteSpace(config.Host) ? "127.0.0.1" : NormalizeHost(config.Host);
            Port = config.Port >= 1 && config.Port <= 65535 ? config.Port : 7890;
            Username = config.Username ?? string.Empty;
            Password = config.Password ?? string.Empty;
            BypassLan = config.BypassLan;
        }

        /// <summary>
        /// Only the path is built here; Save creates the folder when it writes.
        /// </summary>
        private static string BuildFilePath() {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(appData, "JalveZa", "proxy.json");
        }
    }
}
