/*
 * Reads a byte range by offset and length from a source whose total Size is known.
 */
using System;
using System.Net.Http;

namespace BrivoLio.Windows
{
    public interface IRangeReader : IDisposable
    {
        long Size { get; }
        byte[] Read(long offset, int length);
    }
}
