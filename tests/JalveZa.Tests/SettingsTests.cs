using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using Xunit;

namespace BrivoLio.Windows.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void ManualProxyIsValidatedSavedAndAppliedToEveryClient()
        {
            try
            {
                Assert.Equal("请填写代理服务器地址。", ProxySettings.Save(ProxyMode.Manual, "  ", 8080, "", "", true));
                Assert.Equal("代理端口必须在 1 到 65535 之间。", ProxySettings.Save(ProxyMode.Manual, "proxy.example", 0, "", "", true));

                // As SettingsWindow saves what the user typed.
                Assert.Null(ProxySettings.Save(ProxyMode.Manual, "http://proxy.example/", 8080, "a@b", "p:w", true));

                using (JsonDocument saved = JsonDocument.Parse(File.ReadAllText(Path.Combine(TestProfile.AppFolder, "proxy.json"))))
                {
                    Assert.Equal(2, saved.RootElement.GetProperty("mode").GetInt32());
                    Assert.Equal("proxy.example", saved.RootElement.GetProperty("host").GetString());
                    Assert.Equal(8080, saved.RootElement.GetProperty("port").GetInt32());
                }
                Assert.Equal("手动代理 http://proxy.example:8080/", ProxySettings.Describe());

                // mpv's proxy.
                Assert.Equal("http://a%40b:p%3Aw@proxy.example:8080", ProxySettings.ResolveHttpProxy("http://media.example.com/a.mkv"));
                Assert.Equal("", ProxySettings.ResolveHttpProxy("http://192.168.1.5/dav/a.mkv"));
                Assert.Equal("", ProxySettings.ResolveHttpProxy("http://127.0.0.1:5005/stream"));

                // WebDAV, licence and ISO clients' proxy.
                var handler = new HttpClientHandler();
                ProxySettings.Configure(handler);
                Assert.True(handler.UseProxy);
                Assert.True(handler.Proxy.IsBypassed(new Uri("http://192.168.1.5/dav/")));
                Assert.True(handler.Proxy.IsBypassed(new Uri("http://10.0.0.2:5005/")));
                Assert.False(handler.Proxy.IsBypassed(new Uri("http://media.example.com/dav/")));
                Assert.Equal(new Uri("http://proxy.example:8080/"), handler.Proxy.GetProxy(new Uri("http://media.example.com/dav/")));

                // A port typed into the host field, or a bare IPv6 address, still makes a proxy address.
                Assert.Null(ProxySettings.Save(ProxyMode.Manual, "127.0.0.1:7890", 7890, "", "", true));
                Assert.Equal("手动代理 http://127.0.0.1:7890/", ProxySettings.Describe());
                Assert.Null(ProxySettings.Save(ProxyMode.Manual, "::1", 7890, "", "", false));
                Assert.Equal("http://[::1]:7890", ProxySettings.ResolveHttpProxy("http://media.example.com/a.mkv"));
                var ipv6 = new HttpClientHandler();
                ProxySettings.Configure(ipv6);
                Assert.Equal(new Uri("http://[::1]:7890/"), ipv6.Proxy.GetProxy(new Uri("http://media.example.com/dav/")));

                Assert.Null(ProxySettings.Save(ProxyMode.Direct, "proxy.example", 8080, "", "", true));
                Assert.Equal("", ProxySettings.ResolveHttpProxy("http://media.example.com/a.mkv"));
                var direct = new HttpClientHandler();
                ProxySettings.Configure(direct);
                Assert.False(direct.UseProxy);
            }
            finally
            {
                ProxySettings.Save(ProxyMode.Direct, "", 0, "", "", true);
            }
        }

        [Fact]
        public void PrivateHostRules()
        {
            foreach (string host in new[] { "10.1.2.3", "127.0.0.1", "192.168.0.10", "172.16.0.1", "172.31.255.1", "::1", "[::1]", "nas", "", "localhost" })
                Assert.True(ProxySettings.IsPrivateHost(host), host);
            foreach (string host in new[] { "172.15.0.1", "172.32.0.1", "example.com", "8.8.8.8" })
                Assert.False(ProxySettings.IsPrivateHost(host), host);
        }

        [Fact]
        public void PlaybackModeIsSavedOnlyWhenItChanges()
        {
            string file = Path.Combine(TestProfile.AppFolder, "playback.mode");
            try
            {
                PlaybackSettings.Mode = PlaybackMode.RepeatOne;
                Assert.Equal("2", File.ReadAllText(file));

                File.Delete(file);
                PlaybackSettings.Mode = PlaybackMode.RepeatOne;
                Assert.False(File.Exists(file));

                PlaybackSettings.Mode = PlaybackMode.PlayOnce;
                Assert.Equal("3", File.ReadAllText(file));
            }
            finally
            {
                PlaybackSettings.Mode = PlaybackMode.Sequential;
            }
        }

        [Fact]
        public void PlaybackModeLabels()
        {
            Assert.Equal("顺序播放", PlaybackSettings.ShortLabel(PlaybackMode.Sequential));
            Assert.Equal("列表循环", PlaybackSettings.ShortLabel(PlaybackMode.RepeatAll));
            Assert.Equal("单片循环", PlaybackSettings.ShortLabel(PlaybackMode.RepeatOne));
            Assert.Equal("单次播放", PlaybackSettings.ShortLabel(PlaybackMode.PlayOnce));
            Assert.Equal("列表顺序播放（继续下一项，末尾停止）", PlaybackSettings.Label(PlaybackMode.Sequential));
            Assert.Equal("列表循环播放", PlaybackSettings.Label(PlaybackMode.RepeatAll));
            Assert.Equal("单片循环播放", PlaybackSettings.Label(PlaybackMode.RepeatOne));
            Assert.Equal("单次播放（当前文件播完就停止）", PlaybackSettings.Label(PlaybackMode.PlayOnce));
        }
    }
}
