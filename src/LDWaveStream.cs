using System;
using System.IO;
using NAudio.Wave;


namespace LDAudioStreaming 
{	
	/// <summary>
	/// handles working with a wave stream.
	/// </summary>
	public class LDWaveStream : LDAudioStream
	{
		/// <summary>
		/// The header is read field by field in GetWaveHeader; these values record the canonical
		/// 44-byte layout and the sample rate offset within it.
		/// </summary>
		private int SizeOfEntireHeader = 44; // Header size should be 44 bytes
		private int SizeOfDescAndFmtHdr = 36; // Remaining header size after this constant 
		private int SampleRateLocation = 24;
		private int m_sampleRate;
		private int m_channels;
		private long m_dataStart;
		#region Constructors	
		/// <summary>
		/// Initializes a new instance of the LDWaveStream class.
		/// </summary>
		/// <param name="data">the stream the audio data will be grabbed from. should not be seeked before being passed in.</param>
		public LDWaveStream(Stream data, bool dynamicGain) : base(0.75f, 300.0f)
		{
			m_sampleRate = 0;
			m_channels = 0;
			bool success = false;
			try
			{
				// A null stream leaves an empty object that is treated as successfully built, with
				// no format and no source.
				if (data == null)
				{
					success = true;
					return;
				}
				
				DynamicGain = dynamicGain;
				SetCanSeek(true);
				m_source = data;
				m_waveFormat = GetWaveHeader(data);
				if (m_waveFormat == null)
				{ // if it comes back null, we assume it is just a pcm stream and we use some defaults
					// Input without a RIFF tag is treated as headerless 8 kHz mono 16-bit PCM, and
					// the four bytes already read stay consumed.
					m_waveFormat = new WaveFormat(8000, 1);
					m_sizeOfSample = m_waveFormat.BitsPerSample / 8;
				}
				m_sampleRate = m_waveFormat.SampleRate;
				m_channels = m_waveFormat.Channels;
				setFFTSize(m_sampleRate);
				// Taken after the header has been read, so seeking is measured from the first
				// audio byte.
				m_dataStart = m_source.Position;
				success = true;
			}
			finally
			{
				if (!success)
				{
					base.Dispose(true);
				}
			}
		}
		/// <summary>
		/// Initializes a new instance of the LDWaveStream class.
		/// </summary>
		/// <param name="data">the first buffer of data to grab</param>
		/// <param name="sampleRate">the sample rate that the data is in.</param>
		public LDWaveStream(byte[] data, int count, int sampleRate, int channels) : base(0.25f, 300.0f)
		{
			m_sampleRate = sampleRate;
			m_channels = channels;
			bool success = false;
			try
			{
				m_waveFormat = new WaveFormat(sampleRate, channels);
				m_sizeOfSample = m_waveFormat.BitsPerSample / 8;
				setFFTSize(SampleRate);
				// The raw-buffer constructor has no source, so it never seeks or flushes at end of
				// stream; data arrives only through PushBytes.
				PushBytes(data, count); 
				success = true;
			}
			finally
			{
				if (!success)
				{
					base.Dispose(true);
				}
			}
		}
		#endregion

		#region Methods______________________________________

		/// <summary>
		/// Releases the unmanaged resources used by the LDWaveStream and optionally releases the managed resources.
		/// </summary>
		/// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged</param>
		[System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
		protected override unsafe void Dispose(bool disposing)
		{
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
				base.Dispose(disposing);
			}
		}

		private void ReleaseManaged()
		{
		}

		/// <summary>
		/// add audio data to the end of the buffered output.
		/// </summary>
		/// <param name="data">audio data to add.</param>
		/// <param name="count">the number of bytes of audio data to add.</param>
		public override void PushBytes(byte[] data, int count)
		{
            // Length falls back to this count when the stream cannot seek.
            m_bytesWritten += count;
            m_raw.Write(data, count);
			
			if (m_dynamicGain) PumpNormalization();
		}
		#endregion
		#region Methods_____________________________________
		/// <summary>
		/// gets a sample for the backing audio format.
		/// </summary>
		/// <param name="data">the array we will grab our data from</param>
		/// <param name="pos">the position in the array we are reading from</param>
		/// <returns>the sample we are looking for</returns>
		protected override float getSample(byte[] data, int pos)
		{
			// Samples are 16-bit little-endian; the value stays in the short range, which
			// Normalize relies on.
			return BitConverter.ToInt16(data, pos);
		}
		/// <summary>
		/// sets a sample into the backing audio format. provides for normalization and other transformations being
		/// done on that data.
		/// </summary>
		/// <param name="data">the array we are setting the sample into.</param>
		/// <param name="pos">the position in the array we will be setting a sample into</param>
		/// <param name="value">the new value we are writing into the array</param>
		protected override void setSample(byte[] data, int pos, float value)
		{
			// Callers clamp to the short range first; the int cast truncates toward zero.
			BitConverter.GetBytes((short)(int)value).CopyTo(data, pos);
		}

		protected unsafe override void applyVolume(byte* data, int length, float volume)
		{
			// length is in bytes; shifting right by one gives the count of 16-bit samples, and an
			// odd trailing byte is left unchanged.
			length = (int)((uint)length >> 1);
			if (data != null)
			{
				for (int i = 0; i < length; ++i)
				{
					*(short*)(i * 2 + data) = (short)(int)(*(short*)(i * 2 + data) * volume);
				}
			}
		}
		#endregion
		#region Properties___________________________________
		/// <summary>
		/// gets the amount of buffered samples
		/// </summary>
		public override long BufferedSamples
		{
			get
			{
				// Divides remaining bytes by 2, which matches 16-bit mono; with more channels this
				// gives frames multiplied by the channel count.
				return (Length - Position) / 2;
			}
		}

		/// <summary>
		/// gets the sample rate of the data source
		/// </summary>
		public override int SampleRate
		{
			get
			{
				return m_sampleRate;
			}
		}
		/// <summary>
		/// gets the amount of channels of the data source
		/// </summary>
		public override int Channels
		{
			get
			{
				return m_channels;
			}
		}
        public override long Position
        {
            get { return base.Position; }
            set
            {
                if (CanSeek)
                {
                    // The position is rounded down to a whole sample so reads stay aligned to
                    // sample boundaries.
                    value -= (value % m_sizeOfSample);
                    // Offsets are relative to m_dataStart; Math.Max keeps a negative value from
                    // seeking before the audio data.
                    m_source.Position = Math.Max(m_dataStart, m_dataStart + value);
                    m_ready.Clear();
                    m_raw.Clear();
                    m_bytesRead = value;
                    m_processingBuffer = null;
                    m_posOut = 0;
                    // Seeking restarts the gain window, so the delay line refills before
                    // normalized output resumes.
                    m_currentSample = 0;
                    m_squaredTotal = 0.0f;
                    m_windowLength = 0;
                }
            }
        }
		private WaveFormat GetWaveHeader(Stream data)
		{
			BinaryReader reader = new BinaryReader(data);

			// 1. ChunkID Contains the letters "RIFF" in ASCII form
			// (0x52494646 big-endian form).
			byte[] chunkId = reader.ReadBytes(4); // Read ChunkID to verify "RIFF" chunkId; (0x46464952 big-endian form).
			WaveFormat wf = null;
			// Only the first three letters are checked; the rest of the header is assumed to be a
			// canonical 44-byte PCM layout with no extra chunks.
			if(chunkId[0] == 'R' && chunkId[1] == 'I' && chunkId[2] == 'F')
			{
				// 2. ChunkSize 36 + SubChunk2Size, but we basically just want to advance
				// the reader over the chunk id. This is the size of the entire file in bytes
				// minus 8 bytes for the two fields not included in this count: ChunkID and ChunkSize.
				// 8 + self + subchunk2size
				int chunkSize = reader.ReadInt32();

				// 3. Format should be WAVE for our needs
				// WAVE = "RIFF"; Contains the letters "WAVE" 
				// (0x57415645 big-endian form).
                byte[] format = reader.ReadBytes(4);

				// 4. Subchunk1ID
				// Contains the letters "fmt " 
				// (0x666d7420 big-endian form).
                byte[] subChunk1Id = reader.ReadBytes(4);

				// 5. Subchunk1Size
				// 16 for PCM.  
				// This is the size of the rest of the Subchunk which follows this number.
				// Since this is our preferred wave format we won't deal with non-standard ChunkSizes.
				int subChunk1Size = reader.ReadInt32();

				// 6. AudioFormat
				// PCM = 1 (i.e. Linear quantization) 
				// Values other than 1 indicate some form of compression.
				short audioFormat = reader.ReadInt16();

				// 7. NumChannels
				// Mono = 1, Stereo = 2, etc.
				short numChannels = reader.ReadInt16();

				// 8. SampleRate
				// 8000, 44100, etc.
				int sampleRate = reader.ReadInt32();

				// 9. ByteRate
				// = SampleRate * NumChannels * BitsPerSample/8
				int byteRate = reader.ReadInt32();

				// 10. BlockAlign
				// NumChannels * BitsPerSample/8
				// The number of bytes for one sample including
				// all channels.
				short blockAlign = reader.ReadInt16();

				// 11. BitsPerSample
				// 8 bits = 8, 16 bits = 16
				m_sizeOfSample = reader.ReadInt16() / 8;
				// The samples are read, scaled and played as 16-bit.
				if (m_sizeOfSample != 2) throw new NotSupportedException("Only 16-bit PCM WAV files are supported.");

				// 12. Subchunk2ID
				// Contains the letters "data"
				// (ox64617461 big-endian form).
				int subChunk2ID = reader.ReadInt32();

				// 13. Subchunk2Size
				// NumSamples * NumChannels * BitsPerSample/8
				m_expectedLengthInBytes = reader.ReadInt32();
				// 14. Data
				// The actual sound data.
                wf = new WaveFormat(sampleRate, numChannels);
			}
			// Returns null for non-RIFF input; the constructor then applies headerless defaults.
			return wf;
		}
		#endregion
		
	}
	// LDWaveStream

} // LDAudioStreaming
