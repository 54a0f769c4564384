using System;
using System.IO;
using System.Runtime.CompilerServices;
using BrivoLio.Windows.Stubs;
using Xunit;

// ProxySettings, PlaybackSettings and the licence state are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrivoLio.Windows.Tests
{
    internal static class TestProfile
    {
        /// <summary>The fresh folder that stands for the user's profile in this test run.</summary>
        public static string ConfigHome { get; private set; }

        /// <summary>The refusing licence stand-in that LicenseService talks to in this test run.</summary>
        public static LicenseServer LicenseServer { get; private set; }

        /// <summary>The app's own folder inside the profile, where it keeps its files.</summary>
        public static string AppFolder
        {
            get { return Path.Combine(ConfigHome, "JalveZa"); }
        }

        /// <summary>
        /// Runs before any test: SpecialFolder.ApplicationData resolves to $XDG_CONFIG_HOME on Linux,
        /// and only when that folder exists, so the app never touches the real profile.
        /// </summary>
        [ModuleInitializer]
        internal static void Initialize()
        {
            ConfigHome = Path.Combine(Path.GetTempPath(), "jalveza-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ConfigHome);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
            // Set before LicenseService is first touched, since its ApiBase is read once.
            LicenseServer = new LicenseServer();
            Environment.SetEnvironmentVariable("JALVEZA_LICENSE_API", LicenseServer.BaseUrl);
        }
    }
}
