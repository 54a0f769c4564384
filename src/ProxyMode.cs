/*
 * Names three proxy modes: Direct, System and Manual.
 */
namespace BrivoLio.Windows
{
    internal enum ProxyMode { Direct, System, Manual }
}
