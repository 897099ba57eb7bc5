/*
 * Extends MemoryStream with an int-typed size, an int-typed seek, and reads and writes against raw
 * memory pointers. Each pointer transfer passes through a temporary managed array.
 */
using System;
using System.IO;

namespace AsposeBindings
{
	public class StreamAdapter : MemoryStream
	{
		public int GetSize()
		{
			return (int)Length;
		}

		public int Seek(int offset, int origin)
		{
			// origin maps to SeekOrigin: 0 is Begin, 1 is Current and 2 is End.
			return (int)Seek((long)offset, (SeekOrigin)origin);
		}

		public unsafe void ReadEx(IntPtr buffer, int offset, int count)
		{
			Read(buffer.ToPointer(), offset, count);
		}

		public unsafe void WriteEx(IntPtr buffer, int offset, int count)
		{
			Write(buffer.ToPointer(), offset, count);
		}

		public unsafe int Read(void* buffer, int offset, int count)
		{
			var tmpBuf = new byte[count];
			// r can be less than count near the end of the stream. For example, position 8, length
			// 10 and count 5 give r as 2, so only buffer offset and offset+1 are filled.
			var r = Read(tmpBuf, 0, count);
			var p = (byte*)buffer;
			for (var i = 0; i < r; ++i)
			{
				p[i + offset] = tmpBuf[i];
			}
			return r;
		}

		public unsafe void Write(void* buffer, int offset, int count)
		{
			var tmpBuf = new byte[count];
			var p = (byte*)buffer;
			for (var i = 0; i < count; ++i)
			{
				tmpBuf[i] = p[i + offset];
			}
			Write(tmpBuf, 0, count);
		}
	}
}
