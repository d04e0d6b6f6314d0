using System.Collections.Generic;
using System.Collections.Concurrent;

namespace LDAudioStreaming
{
	/// <summary>
	/// Implements a byte stream out of blocks of data fed in
	/// </summary>
	public partial class PipeStream
	{
		/// <summary>
		/// Removes all buffered data
		/// </summary>
		public void Clear()
		{
			// Clearing resets every counter together so Available stays equal to the bytes still
			// readable, including any unread tail of the partial block.
			m_data.Clear();
			m_partial = null;
			m_posInPartial = 0;
			m_available = 0;
		}
		/// <summary>
		/// Adds a copy of the first count bytes of data to the end of the buffered data
		/// </summary>
		/// <param name="data">the bytes to add</param>
		/// <param name="count">the number of bytes of data to add</param>
		public void Write(byte[] data, int count)
		{
			byte[] block = new byte[count];
			System.Array.Copy(data, block, count);
			m_data.Enqueue(block);
			m_available += count;
		}
		/// <summary>
		/// Takes up to count bytes from the front of the buffered data
		/// </summary>
		/// <param name="buffer">the array to copy the bytes into</param>
		/// <param name="offset">the index in buffer of the first byte to copy</param>
		/// <param name="count">the most bytes to copy</param>
		/// <returns>the number of bytes copied</returns>
		public int Read(byte[] buffer, int offset, int count)
		{
			int read = 0;
			while (read < count && m_available > 0)
			{
				if (m_partial == null || m_posInPartial == m_partial.Length)
				{
					m_partial = m_data.Dequeue();
					m_posInPartial = 0;
				}
				int n = System.Math.Min(count - read, m_partial.Length - m_posInPartial);
				System.Array.Copy(m_partial, m_posInPartial, buffer, offset + read, n);
				m_posInPartial += n;
				m_available -= n;
				read += n;
			}
			return read;
		}
		/// <summary>
		/// Gets the amount of data currently buffered
		/// </summary>
		public int Available { get { return m_available; } }
		private Queue<byte[]> m_data = new Queue<byte[]>();
		private byte[] m_partial;
		private int m_posInPartial = 0;
		private int m_available = 0;
	}
}
