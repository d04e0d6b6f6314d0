using System;
using System.Collections.Generic;
using Exocortex.DSP;
using NAudio.Wave;

namespace LDAudioStreaming
{
	/// <summary>
	/// Loads Ogg audio streams
	/// </summary>
	public partial class LDOggStream : LDAudioStream
	{
		#region Constructors

		/// <summary>
		/// Initializes a new instance of the LDOggStream class.
		/// </summary>
		/// <param name="data">the first buffer of audio data to push into the stream</param>
		/// <param name="count">the number of bytes in data to push in</param>
		public unsafe LDOggStream(byte[] data, int count) : base(0.75f, 300.0f)
		{
			bool success = false;
			try
			{
				Initialize(data, count);
				// Initialize must run first, since SampleRate and Channels read from the
				// vorbis_info it sets up.
				m_waveFormat = NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat((int)SampleRate, (int)Channels);
				setFFTSize(SampleRate);
				success = true;
			}
			finally
			{
				if(!success)
				{
					base.Dispose(true);
				}
			}
		}

		#endregion
		#region Methods and Destructor

		private bool m_initialized = false;
		/// <summary>
		/// These native structures are allocated separately and freed in ReleaseNative; the sizes
		/// passed to delete must match their allocation sizes.
		/// </summary>
		private unsafe ogg_sync_state* oy = null;
		private unsafe ogg_stream_state* os = null;
		private unsafe ogg_page* og = null;
		private unsafe ogg_packet* op = null;
		private unsafe vorbis_info* vi = null;
		private unsafe vorbis_comment* vc = null;
		private unsafe vorbis_dsp_state* vd = null;
		private unsafe vorbis_block* vb = null;
		private List<string> m_comments = new List<string>();
		private int m_readyToEnque = 0;

		/// <summary>
		/// Releases the unmanaged resources used by the LDOggStream and optionally releases the managed resources.
		/// </summary>
		/// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged</param>
		[System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
		protected override unsafe void Dispose(bool disposing)
		{
			// Native state is released on both paths, so finalization alone still frees the
			// decoder memory.
			if (disposing)
			{
				try
				{
					ReleaseManaged();
				}
				finally
				{
					base.Dispose(disposing);
				}
			}
			else
			{
				try
				{
					ReleaseNative();
				}
				finally
				{
					base.Dispose(disposing);
				}
			}
		}

		private void ReleaseManaged()
		{
			ReleaseNative();
		}

		private unsafe void ReleaseNative()
		{
			// Teardown runs in the reverse of setup order: the block and DSP state are cleared
			// before the stream, comment and info they depend on, and the sync state last.
			if (vb != null)
			{
				vorbis_block_clear(vb);
				delete(vb, 112u);
				vb = null;
			}
			if (vd != null)
			{
				vorbis_dsp_clear(vd);
				delete(vd, 112u);
				vd = null;
			}
			if (os != null)
			{
				ogg_stream_clear(os);
				delete(os, 360u);
				os = null;
			}
			if (vc != null)
			{
				vorbis_comment_clear(vc);
				delete(vc, 16u);
				vc = null;
			}
			if (vi != null)
			{
				vorbis_info_clear(vi);
				delete(vi, 32u);
				vi = null;
			}
			if (oy != null)
			{
				ogg_sync_clear(oy);
				delete(oy, 28u);
				oy = null;
			}
		}

		/// <summary>
		/// add audio data to the end of the buffered output.
		/// </summary>
		/// <param name="data">audio data to add.</param>
		/// <param name="count">the number of bytes of audio data to add.</param>
		public override void PushBytes(byte[] data, int count)
		{
			// One compressed input block may decode into zero or more PCM buffers, and only
			// decoded bytes are counted toward Length.
			List<byte[]> processed = DecodeBlock(data, 0, count);
			for (int i = 0; i < processed.Count; ++i)
			{
				long written = processed[i].Length;
				m_bytesWritten += written;
				m_raw.Write(processed[i], processed[i].Length);
			}
			processed.Clear();
			if (m_dynamicGain) PumpNormalization();
		}
		#endregion

		#region Comments

		/// <summary>
		/// Gets a list of comments included in the loaded stream. Legacy formatting tags as described in http://www.xiph.org/vorbis/doc/v-comment.html
		/// </summary>
		public List<string> Comments { get { return m_comments; } }
		#endregion

		#region Properties

		/// <summary>
		/// gets the amount of buffered samples
		/// </summary>
		public override long BufferedSamples
		{
			get
			{
				// Output is 32-bit float, so bytes are divided by 4.
				return (Length - Position) / 4;
			}
		}

		/// <summary>
		/// Gets the sample rate of the loaded ogg stream
		/// </summary>
		public override unsafe int SampleRate
		{
			get
			{
				// vi is read without a null check, so this property is only valid after Initialize
				// has succeeded.
				vorbis_info* vi1 = vi;
				return vi1->rate;
			}
		}

		/// <summary>
		/// Gets the amount of channels in the ogg stream
		/// </summary>
		public override unsafe int Channels
		{
			get
			{
				vorbis_info* vi1 = vi;
				return vi1->channels;
			}
		}

		/// <summary>
		/// gets or sets the position in the output stream to "seek" to the provided position
		/// </summary>
		public override unsafe long Position
		{
			get
			{
				return base.Position;
			}

			set
			{
				
				if (CanSeek)
				{
					long page_in_output = 0;
					// Sync and stream state are reset so that decoding can resume at a page
					// boundary without leftover partial packets.
					ogg_sync_reset(oy);
					ogg_stream_reset(os);
					value -= (value % m_sizeOfSample);
					m_source.Position = getPageForPos(value, ref page_in_output);
					m_ready.Clear();
					m_raw.Clear();
					// The position is snapped to the start of the page found, not to the requested
					// value.
					m_bytesRead = page_in_output;
					m_processingBuffer = null;
					m_posOut = 0;
					m_currentSample = 0;
					m_squaredTotal = 0.0f;
					m_windowLength = 0;
				}
			}
		}
		#endregion

		#region Methods

		/// <summary>
		/// gets a raw sample from the backing data source
		/// </summary>
		/// <param name="data">the array to get the audio data from</param>
		/// <param name="pos">the position in the array to grab the data from</param>
		/// <returns></returns>
		protected override float getSample(byte[] data, int pos)
		{
			// Float samples in the range -1 to 1 are scaled to the short range, so Normalize
			// handles both formats on one scale.
			return (float)(BitConverter.ToSingle(data, pos) * short.MaxValue);
		}

		/// <summary>
		/// sets a new sample value to the provided position in the array
		/// </summary>
		/// <param name="data">array to set the provided data at</param>
		/// <param name="pos">position in the array to set the provided data at</param>
		/// <param name="value">the sample we are setting.</param>
		protected override void setSample(byte[] data, int pos, float value)
		{
			BitConverter.GetBytes((float)(value / short.MaxValue)).CopyTo(data, pos);
		}

		
		protected unsafe override void applyVolume(byte* data, int length, float volume)
		{
			// Shifting right by two turns the byte length into a count of floats; trailing bytes
			// that do not fill a whole float are left unchanged.
			length = (int)((uint)length >> 2);
			for (int i = 0; i < length; ++i)
			{
				*(float*)(i * 4 + data) = (float)(volume * *(float*)(i * 4 + data));
			}
		}
		#endregion	
	}
}
