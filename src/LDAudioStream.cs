using System;
using NAudio.Wave;
using Exocortex.DSP;
using System.IO;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using LDAudioStreaming;

namespace LDAudioStreaming
{
	/// <summary>
	/// Base class for Long Duration audio source streams.
	/// </summary>
	public abstract partial class LDAudioStream : WaveStream
	{
		#region Constructors
		/// <summary>
		/// Initializes a new instance of the LDAudioStream class.
		/// </summary>
		/// <param name="ampLimit">the largest gain that DynamicGain applies.</param>
		/// <param name="windowSize">the length in seconds of the window DynamicGain measures.</param>
		protected LDAudioStream(float ampLimit, float windowSize)
		{
			m_ampLimit = ampLimit;
			m_windowSize = windowSize;
			m_raw = new PipeStream();
			m_ready = new PipeStream();
			// 32 bands stay inside the smallest fft that setFFTSize picks (512, which allows 51).
			m_fft = new float[32];
			// for the rates that setFFTSize leaves alone, such as 44100 Hz
			m_fftSize = 2048;
			// A whole number of frames of 16-bit and of 32-bit audio, mono or stereo.
			FileBlockSize = 8192;
			m_volume = 1.0f;
		}
		#endregion
        #region Methods
		/// <summary>
		/// add audio data to the end of the buffered output.
		/// </summary>
		/// <param name="data">audio data to add.</param>
		/// <param name="count">the number of bytes of audio data to add.</param>
		public abstract void PushBytes(byte[] data, int count);

		/// <summary>
		/// Reads played audio out of the stream, buffering more from the source first.
		/// </summary>
		/// <param name="buffer">the array to fill.</param>
		/// <param name="offset">the index in buffer of the first byte to fill.</param>
		/// <param name="count">the most bytes to read.</param>
		/// <returns>the number of bytes read, 0 at the end of the stream.</returns>
		public override unsafe int Read(byte[] buffer, int offset, int count)
		{
			if (m_source != null) BufferSecond();
			int read;
			if (m_dynamicGain)
			{
				read = m_ready.Read(buffer, offset, count);
			}
			else
			{
				// FlushBytes moves the tail of the source from m_raw into m_ready.
				read = m_raw.Read(buffer, offset, count);
				read += m_ready.Read(buffer, offset + read, count - read);
			}
			fixed (byte* data = buffer)
			{
				applyVolume(data + offset, read, m_volume);
			}
			RunFFT(buffer, offset / m_sizeOfSample, read / m_sizeOfSample);
			m_bytesRead += read;
			return read;
		}

		/// <summary>
		/// Reset the internal state of the object.
		/// </summary>
		private void ReleaseBuffers()
		{
			// References are dropped first and the pipes cleared before nulling, so a later read
			// fails on null rather than returning stale audio.
			m_partialBuffer = null;
			m_fft = null;
			m_processingBuffer = null;
			m_waveFormat = null;
			m_window = null;
			m_samples = null;
			if (m_ready != null)
			{
				m_ready.Clear();
				m_ready = null;
			}
			if (m_raw != null)
			{
				m_raw.Clear();
				m_raw = null;
			}
			if (m_source != null)
			{
				// The source stream is owned by this object and is closed here, so callers must
				// not reuse the stream they passed in after disposal.
				m_source.Close();
				m_source = null;
			}
		}

		/// <summary>
		/// Gets the current sample rate of the audio stream
		/// </summary>
		public abstract int SampleRate { get; }
		/// <summary>
		/// Gets the number of audio channels in the stream
		/// </summary>
		public abstract int Channels { get; }
		/// <summary>
		/// Gets the amount of buffered samples
		/// </summary>
		public abstract long BufferedSamples { get; }
		public virtual int SampleSize { get { return m_sizeOfSample; } }
		/// <summary>
		/// Gets the audio stream format
		/// </summary>
		public override WaveFormat WaveFormat { get { return m_waveFormat; } }
		/// <summary>
		/// Gets the size of the audio stream if it is fully buffered
		/// </summary>
		public override long Length { get { if (CanSeek) return m_expectedLengthInBytes; else return m_bytesWritten; } }

		/// <summary>
		/// Gets the number of bytes that have been read out by the stream object
		/// </summary>
		public override long Position { get { return m_bytesRead; } }
		/// <summary>
		/// Gets the current fourier transform of the audio. Should only be read, never written to.
		/// </summary>
		public float[] FFT { get { return m_fft; } }
		/// <summary>
		/// Gets a boolean value indicating whether the stream supports seeking
		/// </summary>
		public override bool CanSeek
		{
			get { return m_canSeek; }
		}
		/// <summary>
		/// Sets whether the stream supports seeking
		/// </summary>
		protected void SetCanSeek(bool value)
		{
			m_canSeek = value;
		}
		/// <summary>
		/// Gets a boolean value indicating whether the stream's internal data 
		/// volume should be dynamically adjusted based upon a running average of the
		/// volume of the incoming stream.
		/// </summary>
		public bool DynamicGain { get { return m_dynamicGain; } set { m_currentSample = 0; m_squaredTotal = 0.0f; m_dynamicGain = value; } }
		/// <summary>
		/// Gets the amount of data that has been queued up, measured in time
		/// </summary>
		public TimeSpan TimeBuffered
		{
			get
			{
				double bytes = 0;
				if (m_dynamicGain) bytes = m_ready.Available;
				else bytes = m_raw.Available;
				// BlockAlign is the bytes of one frame; for 16-bit mono at 8000 Hz, 16000 bytes
				// gives 8000 frames here and 1 second.
				double numSamples = bytes / m_waveFormat.BlockAlign;
				return TimeSpan.FromSeconds(numSamples / SampleRate);
			}
		}
		public float Volume
		{
			get { return m_volume; }
			set { if (value > 1.0f) value = 1.0f; else if (value < 0.0f) value = 0.0f;  m_volume = value; }
		}
		#endregion
		#region Members
		/// <summary>
		/// runs an fft on the provided data
		/// </summary>
		/// <param name="data">data to create fft from</param>
		/// <param name="offset">the index of the first sample to fft</param>
		/// <param name="count">the number of samples in data from offset</param>
		protected void RunFFT(byte[] data, int offset, int count)
		{
			// we need the full fft size of data before we can run the fft. otherwise ignore data
			if (count >= m_fftSize)
			{
				// Only the first m_fftSize samples are transformed; offset is counted in samples,
				// not bytes, because it is scaled by m_sizeOfSample below.
				Complex[] newFft = new Complex[m_fftSize];

				for (int i = 0; i < newFft.Length; ++i)
				{
					// copy from data to newFft
					double sample = getSample(data, m_sizeOfSample * (i + offset));
					newFft[i].Re = sample;
					newFft[i].Im = 0;
				}
				Fourier.FFT(newFft, newFft.Length, FourierDirection.Forward);
				// Bins below magnify are skipped, so the first output band starts at bin 16, or
				// bin 12 for FFT sizes under 2048.
				int magnify = 16;
				float binsPerBand = 1.0f;
				int bin = 0;
				if (m_fftSize < 2048) magnify = 12;

				for (int j = 0; j < m_fft.Length; ++j)
				{
					m_fft[j] = 0.0f;
					// Each output band sums binsPerBand bins, which grows by 0.5 per band until it
					// reaches magnify, so higher bands cover wider frequency ranges; with magnify
					// 16 the band widths go 1, 2, 2, 3, 3 and so on.
					for (int k = 0; k < binsPerBand; ++k)
					{
						double re = newFft[bin + magnify].Re;
						double im = newFft[bin + magnify].Im;
						double magnitude = (float)Math.Sqrt(re * re + im * im) / (double)short.MaxValue;
						m_fft[j] = (float)(m_fft[j] + magnitude);
						bin += 1;
					}
					// Without dynamic gain the band average is multiplied by 24 to lift quiet,
					// unnormalized audio; with dynamic gain it is a plain average.
					float divisor = (float)(binsPerBand / 24.0);
					if (m_dynamicGain)
					{
						divisor = binsPerBand;
					}
					m_fft[j] = m_fft[j] / divisor;
					if (binsPerBand < magnify) binsPerBand = binsPerBand + 0.5f;
				}
			}
		}


		/// <summary>
		/// normalizes the provided audio data against the provided window of samples.
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		protected bool Normalize(byte[] data)
		{
			if (m_windowLength == 0)
			{
				// The window length is derived once from the window duration and sample rate, for
				// example 300 seconds at 8000 Hz gives 2,400,000 squared samples. The delay line
				// holds half that many samples.
				m_windowLength = (int)(m_windowSize * (double)m_waveFormat.SampleRate);
				m_window = new float[m_windowLength];
				m_samples = new short[m_windowLength / 2];
				m_currentSample = 0;
			}
            
			int sampleCount = data.Length / m_sizeOfSample;
			int inputPos = 0;
			int outputPos = 0;
			bool normalized = false;
            long blockStart = m_currentSample;
			float targetLevel = 0.2f;
			// m_currentSample counts samples across all calls, so the loop runs exactly
			// sampleCount times starting from where the previous block ended.
			while (m_currentSample < sampleCount + blockStart)
			{
				try
				{
					float sample = getSample(data, inputPos);
					inputPos += m_sizeOfSample;
					// Output only starts once the delay line is full, so each sample is scaled
					// using the statistics of the samples that followed it.
					if (m_currentSample >= m_samples.Length)
					{
						int amountInWindow = (int)Math.Min(m_window.Length, m_currentSample);
						// stddev is the RMS of the window; multiplying by 1.414 estimates a sine
						// peak, and the gain targets 0.2 of full scale, capped at m_ampLimit.
						float stddev = (float)Math.Sqrt((double)m_squaredTotal / (float)amountInWindow);

						float max = stddev * 1.414f;
						float ampNeeded = Math.Min(m_ampLimit, (float)((double)short.MaxValue / max * targetLevel));
						short sampleInWindow = m_samples[m_currentSample % m_samples.Length];
						short normalizedSample = (short)Math.Min(Math.Max((int)Math.Round((double)sampleInWindow * ampNeeded), short.MinValue), short.MaxValue);
						// Samples delayed from earlier blocks belong to the previous buffer, so
						// until this block has produced a full delay line of output, results are
						// written into m_processingBuffer instead of in place.
						if (m_currentSample - blockStart >= m_samples.Length)
						{
							setSample(data, outputPos, normalizedSample);
							outputPos += m_sizeOfSample;
						}
						else
						{
							if (null != m_processingBuffer && m_posOut < m_processingBuffer.Length)
							{
								setSample(m_processingBuffer, m_posOut, normalizedSample);
								m_posOut += m_sizeOfSample;
							}
						}
						normalized = true;
					}

					if (m_currentSample >= m_window.Length)
					{
						// Once the window has wrapped, the squared value being overwritten is
						// subtracted, keeping m_squaredTotal a running sum over the last window
						// length of samples.
						m_squaredTotal -= m_window[m_currentSample % m_window.Length];
					}
					m_samples[m_currentSample % m_samples.Length] = (short)(int)sample;
					sample *= sample;
					m_window[m_currentSample % m_window.Length] = sample;
					m_squaredTotal += sample;
				}
				catch (System.IndexOutOfRangeException e)
				{
					string msg = null;
					if (data != null) msg = string.Format("Attempted to index in to an array outside of the valid range. Data block size: {0}, input index: {1}, output index: {2}", data.Length, inputPos, outputPos);
					if (m_processingBuffer != null)
					{
						if (msg != null) msg += ", ";
						msg += string.Format("processing block size: {0}, processing index: {1}", m_processingBuffer.Length, m_posOut);
					}
					throw new System.IndexOutOfRangeException(msg, e);
				}
				m_currentSample = m_currentSample + 1;
			}
			// After the call, m_posOut holds the byte position reached in this block, which is
			// where the next block's delayed samples continue filling this buffer.
			m_posOut = outputPos;
			return normalized;
		}
		/// <summary>
		/// Moves the remaining buffered audio into the output buffer once the source has been fully read.
		/// </summary>
		protected void FlushBytes()
		{
			if (m_source != null && m_source.Position == m_source.Length && m_processingBuffer == null)
			{
				// The remainder is taken only when it is smaller than one block, because full
				// blocks are left to PumpNormalization.
				if(m_raw.Available < FileBlockSize && m_raw.Available > 0)
				{
					m_processingBuffer = new byte[m_raw.Available];
					m_raw.Read(m_processingBuffer, 0, m_raw.Available);
				}
			}
			if (m_processingBuffer != null)
			{
				m_ready.Write(m_processingBuffer, m_processingBuffer.Length);
				m_processingBuffer = null;
			}
		}
		/// <summary>
		/// Buffers at least one second of audio data.
		/// </summary>
		protected void BufferSecond()
		{
			if (m_source != null)
			{
				if (m_source.Position < m_source.Length)
				{
					byte[] data = new byte[FileBlockSize];
					if (m_source.Position < m_source.Length)
					{
						// Available is in bytes; dividing by the sample size and the rate gives
						// whole seconds, so reading continues until at least one second is buffered
						// in the pipe that Read takes from, or the source ends.
						while ((m_dynamicGain ? m_ready : m_raw).Available / m_sizeOfSample / SampleRate < 1)
						{
							int read = m_source.Read(data, 0, data.Length);
							if (read > 0)
							{
								PushBytes(data, read);
							}
							else // flush if our read came up with nothing to save loop time
							{
								FlushBytes();
							}
							if (m_source.Position >= m_source.Length)
							{
								break;
							}
						}
					}
				}
				if (m_source.Position == m_source.Length)
				{
					FlushBytes();
				}
			}
		}
		/// <summary>
		/// Picks what fft size to use based on the current sample rate
		/// </summary>
		protected void setFFTSize(int sampleRate)
		{
			// Uses the SampleRate property, not the argument, so subclasses must set their rate
			// before calling. Other rates keep the earlier m_fftSize.
			switch(SampleRate)
			{
				case 8000: m_fftSize = 512; break;
				case 16000: m_fftSize = 512; break;
				case 24000: m_fftSize = 1024; break;
				case 48000: m_fftSize = 2048; break;
				case 51200: m_fftSize = 2048; break;
				default: break;
			}
		}
		/// <summary>
		/// Processes all audio that needs to be normalized and puts it in to the audio buffer 
		/// (that backs the fft and volume meter)
		/// </summary>
		protected void PumpNormalization()
		{
			while (m_raw.Available >= FileBlockSize)
			{
				byte[] normalData = new byte[FileBlockSize];
				m_raw.Read(normalData, 0, normalData.Length);
				// Each normalized block is held back by one step, because the next call still
				// writes delayed samples into it through m_processingBuffer.
				if (Normalize(normalData))
				{
					if (m_processingBuffer != null)
					{
						m_ready.Write(m_processingBuffer, m_processingBuffer.Length);
					}
					m_processingBuffer = normalData;
				}
			}
			// m_samples is null while the source has been shorter than one block; FlushBytes then
			// passes it through as it came.
			if (m_source != null && m_source.Position >= m_source.Length && m_samples != null)
			{
				// At end of source, silent blocks are pushed through until the delay line has
				// emptied, so the last window of real audio is written out.
				long endOfWindowSample = m_samples.Length + m_currentSample;
				while (m_currentSample < endOfWindowSample)
				{
					byte[] pad = new byte[FileBlockSize];
					if (Normalize(pad))
					{
						if (m_processingBuffer != null)
						{
							m_ready.Write(m_processingBuffer, m_processingBuffer.Length);
						}
						m_processingBuffer = pad;
					}
				}
				// The final held block holds only padding output, so it is dropped instead of
				// written.
				m_processingBuffer = null;
			}
		}
		/// <summary>
		/// Gets a sample for the backing audio format.
		/// </summary>
		/// <param name="data">the array we will access.</param>
		/// <param name="pos">the location of the data we want.</param>
		/// <returns>the sample.</returns>
		protected abstract float getSample(byte[] data, int pos);
		/// <summary>
		/// Sets a sample for the backing audio format.
		/// </summary>
		/// <param name="data">the array we access.</param>
		/// <param name="pos">the location where we set the data.</param>
		/// <param name="value">the value we are setting.</param>
		protected abstract void setSample(byte[] data, int pos, float value);

		protected abstract unsafe void applyVolume(byte* data, int length, float volume);
		#endregion

		#region Fields

		private int m_posInPartial;
		private int m_blockIndex;
		private bool m_canSeek;
		private float m_volume;
		private byte[] m_partialBuffer;
		protected int FileBlockSize;
		protected long m_bytesRead;
		protected int m_windowLength;
		protected int m_sizeOfSample;
		protected int m_fftSize;
		protected int m_posOut;
		protected long m_currentSample;
		protected long m_bytesWritten;
		protected long m_expectedLengthInBytes;
		protected float m_squaredTotal;
		protected float m_windowSize;
		protected float m_ampLimit;
		protected bool m_dynamicGain;
		protected float[] m_fft;
		protected byte[] m_processingBuffer;
		protected WaveFormat m_waveFormat;
		protected float[] m_window;
		protected short[] m_samples;
		protected Stream m_source;
		protected PipeStream m_ready;
		protected PipeStream m_raw;

		#endregion

		#region Destructor

		/// <summary>
		/// Releases the unmanaged resources used by the LDAudioStream and optionally releases the managed resources.
		/// </summary>
		/// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged</param>
		[HandleProcessCorruptedStateExceptions]
		protected override unsafe void Dispose(bool disposing)
		{
			if (disposing)
			{
				try
				{
					ReleaseBuffers();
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

		#endregion
	}
}
