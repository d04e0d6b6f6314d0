using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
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
				m_waveFormat = NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, Channels);
				setFFTSize(SampleRate);
				success = true;
			}
			finally
			{
				if(!success)
				{
					Dispose(true);
				}
			}
		}

		/// <summary>
		/// Initializes a new instance of the LDOggStream class.
		/// </summary>
		/// <param name="data">the stream the Ogg Vorbis data will be read from. should not be seeked before being passed in.</param>
		/// <param name="dynamicGain">whether the volume is normalized against a running average.</param>
		public unsafe LDOggStream(Stream data, bool dynamicGain) : base(0.75f, 300.0f)
		{
			bool success = false;
			try
			{
				m_source = data;
				SetCanSeek(true);
				byte[] first = new byte[FileBlockSize];
				Initialize(first, data.Read(first, 0, first.Length));
				m_waveFormat = NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, Channels);
				setFFTSize(SampleRate);
				// The last page's granule position is the decoded length.
				long resume = data.Position;
				getPageForPos(long.MaxValue, ref m_expectedLengthInBytes);
				data.Position = resume;
				DynamicGain = dynamicGain;
				// The first block was queued before the gain was set; a source that ended in it is
				// flushed through here.
				if (m_dynamicGain) PumpNormalization();
				success = true;
			}
			finally
			{
				if (!success)
				{
					Dispose(true);
				}
			}
		}

		#endregion
		#region Methods and Destructor

		private bool m_initialized = false;
		/// <summary>
		/// These native structures are allocated separately by create and freed in ReleaseNative;
		/// delete frees each whatever size it is given.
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
			if (op != null)
			{
				delete(op, 48u);
				op = null;
			}
			if (og != null)
			{
				delete(og, 32u);
				og = null;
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
				m_bytesWritten += processed[i].Length;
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
				return vi->rate;
			}
		}

		/// <summary>
		/// Gets the amount of channels in the ogg stream
		/// </summary>
		public override unsafe int Channels
		{
			get
			{
				return vi->channels;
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
			return BitConverter.ToSingle(data, pos) * short.MaxValue;
		}

		/// <summary>
		/// sets a new sample value to the provided position in the array
		/// </summary>
		/// <param name="data">array to set the provided data at</param>
		/// <param name="pos">position in the array to set the provided data at</param>
		/// <param name="value">the sample we are setting.</param>
		protected override void setSample(byte[] data, int pos, float value)
		{
			BitConverter.GetBytes(value / short.MaxValue).CopyTo(data, pos);
		}

		
		protected unsafe override void applyVolume(byte* data, int length, float volume)
		{
			// Shifting right by two turns the byte length into a count of floats; trailing bytes
			// that do not fill a whole float are left unchanged.
			length = (int)((uint)length >> 2);
			for (int i = 0; i < length; ++i)
			{
				*(float*)(i * 4 + data) = volume * *(float*)(i * 4 + data);
			}
		}

		/// <summary>
		/// Sets up the decoder, reads the Vorbis headers from the first block of data and queues
		/// the audio that follows them.
		/// </summary>
		/// <param name="data">the first block of the Ogg Vorbis stream</param>
		/// <param name="count">the number of bytes in data</param>
		private unsafe void Initialize(byte[] data, int count)
		{
			m_sizeOfSample = 4;
			try
			{
				oy = create<ogg_sync_state>();
				ogg_sync_init(oy);
				os = create<ogg_stream_state>();
				ogg_stream_init(os, 0);
				og = create<ogg_page>();
				op = create<ogg_packet>();
				vi = create<vorbis_info>();
				vorbis_info_init(vi);
				vc = create<vorbis_comment>();
				vorbis_comment_init(vc);
				PushBytes(data, count);
				if (m_readyToEnque == 0)
				{
					throw new InvalidDataException("The data does not start an Ogg Vorbis stream.");
				}
			}
			catch
			{
				ReleaseNative();
				throw;
			}
		}

		/// <summary>
		/// Decodes a block of Ogg Vorbis data; pages and packets cut at its end are finished by the next block.
		/// </summary>
		/// <param name="data">the array holding the block</param>
		/// <param name="offset">the index in data of the first byte</param>
		/// <param name="count">the number of bytes in the block</param>
		/// <returns>the decoded audio, as buffers of interleaved 32-bit floats</returns>
		private unsafe List<byte[]> DecodeBlock(byte[] data, int offset, int count)
		{
			List<byte[]> decoded = new List<byte[]>();
			Marshal.Copy(data, offset, (IntPtr)ogg_sync_buffer(oy, (IntPtr)count), count);
			ogg_sync_wrote(oy, (IntPtr)count);
			int result;
			while ((result = ogg_sync_pageout(oy, og)) != 0)
			{
				// -1: bytes were skipped to find the next page
				if (result < 0) continue;
				if (m_readyToEnque == 0) ogg_stream_reset_serialno(os, ogg_page_serialno(og));
				ogg_stream_pagein(os, og);
				while ((result = ogg_stream_packetout(os, op)) != 0)
				{
					// -1: a gap in the packets
					if (result < 0) continue;
					if (!m_initialized)
					{
						ReadHeader();
					}
					else if (vorbis_synthesis(vb, op) == 0)
					{
						vorbis_synthesis_blockin(vd, vb);
						float** pcm;
						int samples;
						int channels = vi->channels;
						while ((samples = vorbis_synthesis_pcmout(vd, &pcm)) > 0)
						{
							byte[] block = new byte[samples * channels * 4];
							fixed (byte* output = block)
							{
								for (int i = 0; i < samples; ++i)
								{
									for (int c = 0; c < channels; ++c)
									{
										((float*)output)[i * channels + c] = pcm[c][i];
									}
								}
							}
							vorbis_synthesis_read(vd, samples);
							decoded.Add(block);
						}
					}
				}
			}
			return decoded;
		}

		/// <summary>
		/// Hands the packet in op to libvorbis as the next of the three headers; after the last,
		/// takes the comments and starts the decoder.
		/// </summary>
		private unsafe void ReadHeader()
		{
			if (vorbis_synthesis_headerin(vi, vc, op) != 0)
			{
				throw new InvalidDataException("The stream is not Ogg Vorbis.");
			}
			if (++m_readyToEnque == 3)
			{
				for (int i = 0; i < vc->comments; ++i)
				{
					m_comments.Add(Encoding.UTF8.GetString(((byte**)vc->user_comments)[i], ((int*)vc->comment_lengths)[i]));
				}
				vd = create<vorbis_dsp_state>();
				vorbis_synthesis_init(vd, vi);
				vb = create<vorbis_block>();
				vorbis_block_init(vd, vb);
				m_initialized = true;
			}
		}

		/// <summary>
		/// Finds the Ogg page in the source from which decoding resumes for an output position.
		/// </summary>
		/// <param name="value">the output byte position to find</param>
		/// <param name="page_in_output">set to the output byte position at which the page's audio starts</param>
		/// <returns>the byte offset of the page in the source, or its length when value is past the end</returns>
		private long getPageForPos(long value, ref long page_in_output)
		{
			byte[] header = new byte[27];
			long offset = 0;
			page_in_output = 0;
			m_source.Position = 0;
			while (m_source.Read(header, 0, header.Length) == header.Length)
			{
				// A page's granule position is the sample count at the end of its last whole
				// packet, so its audio runs from the granule position of the page before.
				long end = BitConverter.ToInt64(header, 6) * Channels * m_sizeOfSample;
				if (end > value) break;
				page_in_output = Math.Max(page_in_output, end);
				offset += header.Length + header[26];
				for (int i = 0; i < header[26]; ++i)
				{
					offset += m_source.ReadByte();
				}
				m_source.Position = offset;
			}
			return offset;
		}
		#endregion	
	}
}
