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
		/// Gets the amount of data currently buffered
		/// </summary>
		public int Available { get { return m_available; } }
		private Queue<byte[]> m_data = new Queue<byte[]>();
		private byte[] m_partial;
		private int m_posInPartial = 0;
		private int m_available = 0;
	}
}
