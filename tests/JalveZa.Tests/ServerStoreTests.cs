/*
 * Checks ServerStore, which keeps the server list in servers.json in the test profile's app
 * folder, and the Server.DisplayName fallbacks. The round-trip test creates a new store for every
 * step, so each result is read back from the file rather than from memory. The corrupt-file test
 * checks that a file that cannot be read is left as it is.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace BrivoLio.Windows.Tests
{
    public class ServerStoreTests
    {
        [Fact]
        public void AddEditDeleteAreReadBackFromServersJson()
        {
            // As ServerDialog saves and MainWindow reloads: each step through a new store reading the file.
            Directory.CreateDirectory(TestProfile.AppFolder);
            // A servers.json left from an earlier run is removed first, so the list starts empty.
            File.Delete(new ServerStore().FilePath);
            var server = new Server
            {
                Name = "家里的 NAS",
                Url = ServerStore.NormalizeBaseUrl("nas.local:5005/dav"),
                Username = "me",
                Password = "pw"
            };
            new ServerStore().Upsert(server);

            List<Server> added = new ServerStore().Load();
            Assert.Equal(Path.Combine(TestProfile.AppFolder, "servers.json"), new ServerStore().FilePath);
            Assert.Single(added);
            Assert.Equal(server.Id, added[0].Id);
            // NormalizeBaseUrl added the http scheme and the trailing slash to
            // "nas.local:5005/dav".
            Assert.Equal("http://nas.local:5005/dav/", added[0].Url);
            Assert.Equal("me", added[0].Username);

            Server edited = added[0];
            edited.Name = "书房";
            // Upsert with an existing Id replaces that entry rather than adding a second one, so
            // the list still has a single server.
            new ServerStore().Upsert(edited);
            List<Server> afterEdit = new ServerStore().Load();
            Assert.Single(afterEdit);
            Assert.Equal(server.Id, afterEdit[0].Id);
            Assert.Equal("书房", afterEdit[0].DisplayName);

            new ServerStore().Delete(server.Id);
            // Deleting by Id leaves an empty list in the file.
            Assert.Empty(new ServerStore().Load());
        }

        [Fact]
        public void CorruptServersJsonLoadsAsEmptyListAndIsNotOverwritten()
        {
            var store = new ServerStore();
            Directory.CreateDirectory(TestProfile.AppFolder);
            // A JSON array cut off partway is written, which cannot be parsed.
            File.WriteAllText(store.FilePath, "[{\"id\": \"broken\"");

            // Load returns an empty list for the corrupt file rather than throwing.
            Assert.Empty(new ServerStore().Load());
            // Upsert and Delete throw IOException rather than replacing the unreadable list with a
            // new one.
            Assert.Throws<IOException>(() => store.Upsert(new Server { Id = "new", Name = "NAS", Url = "http://nas.local/" }));
            Assert.Throws<IOException>(() => store.Delete("broken"));
            Assert.Equal("[{\"id\": \"broken\"", File.ReadAllText(store.FilePath));
        }

        [Fact]
        public void NormalizeBaseUrlRules()
        {
            // Surrounding spaces are trimmed, http is assumed when no scheme is given, and a
            // trailing slash is added.
            Assert.Equal("http://nas.local:5005/dav/", ServerStore.NormalizeBaseUrl("  nas.local:5005/dav  "));
            // The query and fragment are dropped; only http and https are accepted, and ftp gives
            // null.
            Assert.Equal("https://example.com/dav/", ServerStore.NormalizeBaseUrl("https://example.com/dav?x=1#top"));
            Assert.Equal("https://example.com/", ServerStore.NormalizeBaseUrl("https://example.com"));
            Assert.Null(ServerStore.NormalizeBaseUrl("ftp://example.com/"));
            Assert.Null(ServerStore.NormalizeBaseUrl("   "));
            Assert.Null(ServerStore.NormalizeBaseUrl(null));
        }

        [Fact]
        public void DisplayNameFallsBackToHostThenWebDav()
        {
            Assert.Equal("My NAS", new Server { Name = "  My NAS ", Url = "http://nas.local/" }.DisplayName);
            // With a blank Name, DisplayName falls back to the host alone, without the port or
            // path.
            Assert.Equal("nas.local", new Server { Name = " ", Url = "http://nas.local:5005/dav/" }.DisplayName);
            // When the URL cannot be parsed, there is no host to show, so DisplayName falls back
            // to "WebDAV".
            Assert.Equal("WebDAV", new Server { Url = "not a url" }.DisplayName);
        }
    }
}
