/*
 * Reports the client version from the assembly version, trimmed to three parts, plus a v-prefixed
 * form for display.
 */
using System.Reflection;

namespace BrivoLio.Windows
{
    internal static class BuildInfo
    {
        /// <summary>当前客户端版本号（取自程序集版本）。</summary>
        public static string Version
        {
            get
            {
                var v = typeof(BuildInfo).Assembly.GetName().Version;
                return v == null ? "0.1.0" : v.ToString(3);
            }
        }

        /// <summary>带 v 前缀的显示版本，如 v0.1.1。</summary>
        public static string DisplayVersion
        {
            get { return "v" + Version; }
        }
    }
}
