/*
 * Stores the WebDAV server list as one JSON array in the roaming application data folder. Each
 * Load reads the file again and returns new objects, so Find, Upsert and Delete work from the file
 * rather than from a cache. Upsert and Delete read the whole list, change it and write all of it
 * back through Save. They load through LoadForChange so that a file that could not be parsed is
 * not overwritten. Server holds the serialized fields plus derived display and authentication
 * values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace BrivoLio.Windows {
    /// <summary>
    /// WebDAV 服务器记录。
    /// </summary>
    [DataContract]
    public sealed class Server {
        /// <summary>
        /// The data contract serializer does not run the constructor when reading, so fields
        /// missing from the file stay null; the getters below guard against that.
        /// </summary>
        [DataMember(Name = "id", Order = 0)]
        public string Id { get; set; }

        [DataMember(Name = "name", Order = 1)]
        public string Name { get; set; }

        [DataMember(Name = "url", Order = 2)]
        public string Url { get; set; }

        [DataMember(Name = "username", Order = 3)]
        public string Username { get; set; }

        [DataMember(Name = "password", Order = 4)]
        public string Password { get; set; }

        public Server() {
            // A new record gets a 32-character hex id without hyphens; Upsert and Delete match ids
            // ordinally.
            Id = Guid.NewGuid().ToString("N");
            Name = string.Empty;
            Url = string.Empty;
            Username = string.Empty;
            Password = string.Empty;
        }

        /// <summary>
        /// Falls back from the trimmed name to the URL's host, then to "WebDAV".
        /// </summary>
        public string DisplayName {
            get {
                if (!string.IsNullOrWhiteSpace(Name)) {
                    return Name.Trim();
                }
                Uri uri;
                if (Uri.TryCreate(Url ?? string.Empty, UriKind.Absolute, out uri) && !string.IsNullOrWhiteSpace(uri.Host)) {
                    return uri.Host;
                }
                return "WebDAV";
            }
        }

        /// <summary>
        /// Null when both parts are empty; otherwise Basic credentials over UTF-8. Example: "u" and
        /// "p" give "u:p", encoded as "Basic dTpw". A password with no user still gives a header
        /// for ":p".
        /// </summary>
        public string AuthorizationHeader {
            get {
                if (string.IsNullOrEmpty(Username) && string.IsNullOrEmpty(Password)) {
                    return null;
                }
                var raw = (Username ?? string.Empty) + ":" + (Password ?? string.Empty);
                return "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(raw));
            }
        }
    }

    /// <summary>
    /// WebDAV 服务器持久化存储（%APPDATA%\BrivoLioTV\servers.json）。
    /// </summary>
    public sealed class ServerStore {
        private readonly string _path;
        private readonly object _sync = new object();

        // Set when the last Load could not read an existing file, so Upsert and Delete do not
        // write a list that lacks the stored servers.
        private Exception _loadError;

        public ServerStore() {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "JalveZa");
            _path = Path.Combine(folder, "servers.json");
        }

        public string FilePath { get { return _path; } }

        public List<Server> Load() {
            lock (_sync) {
                // Reset on every call, so the flag reflects only the most recent read.
                _loadError = null;
                try {
                    if (!File.Exists(_path)) {
                        return new List<Server>();
                    }
                    var json = File.ReadAllText(_path, Encoding.UTF8);
                    if (string.IsNullOrWhiteSpace(json)) {
                        return new List<Server>();
                    }
                    var serializer = new DataContractJsonSerializer(typeof(List<Server>));
                    using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json))) {
                        // A missing, blank or unreadable file gives an empty list; Upsert and
                        // Delete refuse to save over a file that could not be read.
                        return (List<Server>)(serializer.ReadObject(ms) ?? new List<Server>());
                    }
                } catch (Exception error) {
                    // A missing or blank file is not an error; only a failed read or parse is
                    // recorded here.
                    _loadError = error;
                    return new List<Server>();
                }
            }
        }

        /// <summary>
        /// Writes the whole list and replaces the file; a null list is written as an empty array.
        /// Exceptions from creating the folder or writing the file reach the caller.
        /// </summary>
        public void Save(List<Server> servers) {
            lock (_sync) {
                var directory = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(directory)) {
                    Directory.CreateDirectory(directory);
                }
                var serializer = new DataContractJsonSerializer(typeof(List<Server>));
                using (var ms = new MemoryStream()) {
                    serializer.WriteObject(ms, servers ?? new List<Server>());
                    var json = Encoding.UTF8.GetString(ms.ToArray());
                    File.WriteAllText(_path, json, Encoding.UTF8);
                }
            }
        }

        /// <summary>
        /// Reads the file on each call; a null or empty id returns null without reading.
        /// </summary>
        public Server Find(string id) {
            if (string.IsNullOrEmpty(id)) {
                return null;
            }
            foreach (var item in Load()) {
                if (string.Equals(item.Id, id, StringComparison.Ordinal)) {
                    return item;
                }
            }
            return null;
        }

        // Upsert and Delete load through here, so neither writes a list that lacks the stored
        // servers when the file could not be read.
        private List<Server> LoadForChange() {
            var items = Load();
            if (_loadError != null) {
                throw new IOException("服务器列表文件无法读取，本次修改未保存。", _loadError);
            }
            return items;
        }

        /// <summary>
        /// 按 id 覆盖；不存在时追加。同时用于「新增」与「编辑」。
        /// </summary>
        public void Upsert(Server value) {
            if (value == null) {
                return;
            }
            var items = LoadForChange();
            var replaced = false;
            // Only the first entry with a matching id is replaced.
            for (var i = 0; i < items.Count; i++) {
                if (string.Equals(items[i].Id, value.Id, StringComparison.Ordinal)) {
                    items[i] = value;
                    replaced = true;
                    break;
                }
            }
            if (!replaced) {
                items.Add(value);
            }
            Save(items);
        }

        public void Delete(string id) {
            var items = LoadForChange();
            // Walks backwards so RemoveAt does not shift entries still to be checked. Every entry
            // with the id is removed, and the file is rewritten even when none matched.
            for (var i = items.Count - 1; i >= 0; i--) {
                if (string.Equals(items[i].Id, id, StringComparison.Ordinal)) {
                    items.RemoveAt(i);
                }
            }
            Save(items);
        }

        /// <summary>
        /// 规范化 WebDAV 根地址：补全协议、去掉查询串与片段、保证以 "/" 结尾。
        /// 输入非法时返回 null。
        /// </summary>
        public static string NormalizeBaseUrl(string raw) {
            if (raw == null) {
                return null;
            }
            var trimmed = raw.Trim();
            if (trimmed.Length == 0) {
                return null;
            }
            // Any text without "://" is treated as plain HTTP.
            if (trimmed.IndexOf("://", StringComparison.Ordinal) < 0) {
                trimmed = "http://" + trimmed;
            }
            Uri uri;
            if (!Uri.TryCreate(trimmed, UriKind.Absolute, out uri)) {
                return null;
            }
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) {
                return null;
            }
            var builder = new UriBuilder(uri) {
                Query = string.Empty,
                Fragment = string.Empty
            };
            var result = builder.Uri.AbsoluteUri;
            if (!result.EndsWith("/", StringComparison.Ordinal)) {
                result += "/";
            }
            return result;
        }
    }
}
