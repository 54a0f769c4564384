/*
 * Serves byte ranges from one local file through a single read-only stream, opened with ReadWrite
 * sharing so other processes may keep writing to the file. A lock around each seek-and-read keeps
 * concurrent callers from moving the shared position under each other.
 */
using System;

namespace BrivoLio.Windows
{
 // 基于本地文件的范围读取器，内部共用同一个只读 FileStream。
 public sealed class LocalFileRangeReader : IRangeReader, IDisposable
 {
	private readonly System.IO.FileStream _stream;
	/// <summary>
	/// Captured once at open; later growth of the file is not seen.
	/// </summary>
	private long _size;
	private readonly object _sync = new object();
	public LocalFileRangeReader(string path)
	{
		_stream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
		_size = _stream.Length;
	}
	// Size 返回总大小。
	public long Size
	{
		get { return _size; }
	}
	// Read 从指定偏移读取最多 length 字节。
	public byte[] Read(long offset, int length)
	{
		// Out-of-range requests return an empty array instead of throwing.
		if ((length <= 0) || (offset < 0) || (offset >= _size))
		{
			return new byte[0];
		}
		// Example: size 100, offset 90 and length 20 give 10 bytes.
		int readLength = ((int)Math.Min(length, (_size - offset)));
		byte[] buffer = new byte[readLength];
		lock (_sync) {
			_stream.Seek(offset, System.IO.SeekOrigin.Begin);
			int total = 0;
			while ((total < readLength))
			{
				int bytes = _stream.Read(buffer, total, (readLength - total));
				if ((bytes <= 0))
				{
					break;
				}
				total = (total + bytes);
			}
			// A short read returns a trimmed copy, so callers should go by the array's length.
			if ((total == readLength))
			{
				return buffer;
			}
			byte[] result = new byte[total];
			Array.Copy(buffer, result, total);
			return result;
		}
	}
	// Dispose 释放底层文件流。
	public void Dispose()
	{
		_stream.Dispose();
	}
}
}
