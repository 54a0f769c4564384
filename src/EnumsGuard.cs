namespace BrivoLio.Windows
{
    /// <summary>
    /// Order of what follows the current item in a play queue.
    /// </summary>
    internal enum PlaybackMode { Sequential, RepeatAll, RepeatOne, PlayOnce }
    /// <summary>
    /// Whether requests bypass proxies, use the system's, or a set one.
    /// </summary>
    internal enum ProxyMode { Direct, System, Manual }
}
