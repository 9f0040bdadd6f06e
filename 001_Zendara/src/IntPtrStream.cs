using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Zendara
{
	/// <summary>
	/// A stream over a block of native memory of a fixed size. Reads, writes and seeks stay inside
	/// the block; the memory belongs to whoever handed it in.
	/// </summary>
	public class IntPtrStream : Stream
	{
		private IntPtr m_ptr;
		private long m_size;
		private long m_position;

		public IntPtrStream(IntPtr p_ptr, long p_size)
		{
			m_ptr = p_ptr;
			m_size = p_size;
		}

		/// <summary>
		/// The address of the byte at Position, for native code that writes there directly.
		/// </summary>
		public IntPtr CurrentPointer
		{
			get { return new IntPtr(m_ptr.ToInt64() + m_position); }
		}

		public override bool CanRead { get { return true; } }
		public override bool CanSeek { get { return true; } }
		public override bool CanWrite { get { return true; } }
		public override long Length { get { return m_size; } }

		public override long Position
		{
			get { return m_position; }
			set { Seek(value, SeekOrigin.Begin); }
		}

		public override int Read(byte[] p_buffer, int p_offset, int p_count)
		{
			int count = (int) Math.Min(p_count, m_size - m_position);
			// Marshal.Copy refuses a null address even for no bytes.
			if(count <= 0)
				return 0;
			Marshal.Copy(CurrentPointer, p_buffer, p_offset, count);
			m_position += count;
			return count;
		}

		public override void Write(byte[] p_buffer, int p_offset, int p_count)
		{
			if(p_count > m_size - m_position)
				throw new IOException("Write past the end of the native block.");
			if(p_count > 0)
				Marshal.Copy(p_buffer, p_offset, CurrentPointer, p_count);
			m_position += p_count;
		}

		public override long Seek(long p_offset, SeekOrigin p_origin)
		{
			long position = p_offset + (p_origin == SeekOrigin.Begin ? 0 : p_origin == SeekOrigin.Current ? m_position : m_size);
			if(position < 0 || position > m_size)
				throw new IOException("Seek outside the native block.");
			m_position = position;
			return m_position;
		}

		public override void SetLength(long p_length)
		{
			throw new NotSupportedException();
		}

		public override void Flush()
		{
		}
	}
}
