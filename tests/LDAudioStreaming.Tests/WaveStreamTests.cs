using System;
using System.IO;
using System.Linq;
using LDAudioStreaming;
using Xunit;

namespace LDAudioStreaming.Tests
{
	public class WaveStreamTests
	{
		/// <summary>
		/// 16-bit samples of a sine wave.
		/// </summary>
		internal static byte[] Sine(double frequency, double amplitude, int rate, int count)
		{
			byte[] data = new byte[count * 2];
			for (int i = 0; i < count; ++i)
			{
				BitConverter.GetBytes((short)Math.Round(amplitude * Math.Sin(2 * Math.PI * frequency * i / rate))).CopyTo(data, i * 2);
			}
			return data;
		}

		/// <summary>
		/// A canonical 44-byte-header WAV file of 16-bit audio.
		/// </summary>
		internal static MemoryStream Wav(byte[] pcm, int rate, int channels)
		{
			MemoryStream file = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(file);
			writer.Write("RIFF".ToCharArray());
			writer.Write(36 + pcm.Length);
			writer.Write("WAVEfmt ".ToCharArray());
			writer.Write(16);
			writer.Write((short)1);
			writer.Write((short)channels);
			writer.Write(rate);
			writer.Write(rate * channels * 2);
			writer.Write((short)(channels * 2));
			writer.Write((short)16);
			writer.Write("data".ToCharArray());
			writer.Write(pcm.Length);
			writer.Write(pcm);
			file.Position = 0;
			return file;
		}

		/// <summary>
		/// Reads a stream to its end as a player does, in reads of chunk bytes.
		/// </summary>
		internal static byte[] ReadAll(Stream stream, int chunk)
		{
			MemoryStream all = new MemoryStream();
			byte[] buffer = new byte[chunk];
			int read;
			while ((read = stream.Read(buffer, 0, chunk)) > 0)
			{
				all.Write(buffer, 0, read);
			}
			return all.ToArray();
		}

		/// <summary>
		/// The samples in audio bytes, as shorts or floats.
		/// </summary>
		internal static T[] Samples<T>(byte[] data) where T : unmanaged
		{
			T[] samples = new T[data.Length / System.Runtime.InteropServices.Marshal.SizeOf<T>()];
			Buffer.BlockCopy(data, 0, samples, 0, Buffer.ByteLength(samples));
			return samples;
		}

		[Fact]
		public void WavFileReadsItsSamplesInOrderThenZero()
		{
			byte[] pcm = Sine(440, 10000, 16000, 30001);
			using LDWaveStream stream = new LDWaveStream(Wav(pcm, 16000, 2), false);
			Assert.Equal(16000, stream.WaveFormat.SampleRate);
			Assert.Equal(2, stream.WaveFormat.Channels);
			Assert.Equal(pcm.Length, stream.Length);
			Assert.Equal(pcm, ReadAll(stream, 3000));
			Assert.Equal(0, stream.Read(new byte[100], 0, 100));
			Assert.Equal(pcm.Length, stream.Position);
			byte[] eightBit = Wav(pcm, 16000, 2).ToArray();
			eightBit[34] = 8;
			Assert.Throws<NotSupportedException>(() => new LDWaveStream(new MemoryStream(eightBit), false));
		}

		[Fact]
		public void HeaderlessPcmPlaysAs8000HzMono16Bit()
		{
			byte[] pcm = Sine(440, 10000, 8000, 20000);
			using LDWaveStream stream = new LDWaveStream(new MemoryStream(pcm), false);
			Assert.Equal(8000, stream.WaveFormat.SampleRate);
			Assert.Equal(1, stream.WaveFormat.Channels);
			Assert.Equal(16, stream.WaveFormat.BitsPerSample);
			// the four bytes read while looking for the RIFF tag stay consumed
			Assert.Equal(pcm.Skip(4), ReadAll(stream, 4000));
		}

		[Fact]
		public void SeekingAWavFileReadsFromThatOffset()
		{
			byte[] pcm = Sine(440, 10000, 8000, 40000);
			using LDWaveStream stream = new LDWaveStream(Wav(pcm, 8000, 1), false);
			stream.Read(new byte[5000], 0, 5000);
			stream.Position = 30001;
			Assert.Equal(30000, stream.Position);
			Assert.Equal(pcm.Skip(30000), ReadAll(stream, 4096));
		}

		[Fact]
		public void LivePcmReturnsEveryPushedByteInOrder()
		{
			byte[] pcm = Sine(440, 10000, 8000, 12000);
			using LDWaveStream stream = new LDWaveStream(pcm, 1000, 8000, 1);
			stream.PushBytes(pcm.Skip(1000).ToArray(), 9000);
			stream.PushBytes(pcm.Skip(10000).ToArray(), 14000);
			Assert.Equal(24000, stream.Length);
			byte[] first = new byte[8000];
			Assert.Equal(8000, stream.Read(first, 0, 8000));
			Assert.Equal(16000, stream.BufferedSamples * 2);
			Assert.Equal(TimeSpan.FromSeconds(1), stream.TimeBuffered);
			Assert.Equal(pcm, first.Concat(ReadAll(stream, 777)));
			Assert.Equal(TimeSpan.Zero, stream.TimeBuffered);
		}

		[Fact]
		public void VolumeScalesSamplesAndIsClamped()
		{
			byte[] pcm = Sine(440, 10000, 8000, 8000);
			using LDWaveStream stream = new LDWaveStream(pcm, pcm.Length, 8000, 1);
			stream.Volume = 0.5f;
			short[] halved = Samples<short>(ReadAll(stream, 1000));
			Assert.Equal(Samples<short>(pcm).Select(s => (short)(s / 2)), halved);
			stream.Volume = 2.0f;
			Assert.Equal(1.0f, stream.Volume);
			stream.Volume = -1.0f;
			Assert.Equal(0.0f, stream.Volume);
		}

		[Fact]
		public void DynamicGainScalesAFileTowardsAFifthOfFullScale()
		{
			// The gain window is 300 seconds and the delay line half of it, so the file must be
			// longer than 150 seconds for audio to come out.
			const int rate = 8000;
			int count = 1300000;
			foreach (var (amplitude, gain) in new[] { (20000.0, 0.2 * short.MaxValue / 20000), (1000.0, 0.75) })
			{
				byte[] pcm = Sine(250, amplitude, rate, count);
				using LDWaveStream stream = new LDWaveStream(Wav(pcm, rate, 1), true);
				short[] output = Samples<short>(ReadAll(stream, 3200));
				Assert.Equal(count, output.Length);
				// a steady part: the sine at the expected gain
				double peak = output.Skip(10000).Take(8000).Max(s => Math.Abs((double)s));
				Assert.InRange(peak, amplitude * gain * 0.97, amplitude * gain * 1.03);
				// the part block at the end of the file is flushed through as it came
				Assert.Equal(Samples<short>(pcm).Skip(count - 1000), output.Skip(count - 1000));
			}
			// a file shorter than one block is never normalized and plays as it came
			byte[] tiny = Sine(250, 1000, rate, 1000);
			Assert.Equal(tiny, ReadAll(new LDWaveStream(Wav(tiny, rate, 1), true), 400));
		}

		[Fact]
		public void TurningDynamicGainOffAndOnRestartsTheWindow()
		{
			byte[] pcm = Sine(250, 30000, 8000, 1500000);
			using LDWaveStream stream = new LDWaveStream(pcm, 0, 8000, 1);
			stream.DynamicGain = true;
			stream.PushBytes(pcm, 480000);
			stream.DynamicGain = false;
			stream.DynamicGain = true;
			stream.PushBytes(pcm.Skip(480000).ToArray(), pcm.Length - 480000);
			// only the audio pushed after the restart is measured: the sine at a fifth of full scale
			double peak = Samples<short>(ReadAll(stream, 8000)).TakeLast(8000).Max(s => Math.Abs((double)s));
			Assert.InRange(peak, 0.2 * short.MaxValue * 0.97, 0.2 * short.MaxValue * 1.03);
		}

		[Fact]
		public void FftPeaksInTheBandOfTheTone()
		{
			int Peak(double frequency)
			{
				byte[] pcm = Sine(frequency, 10000, 8000, 1024);
				using LDWaveStream stream = new LDWaveStream(pcm, pcm.Length, 8000, 1);
				stream.Read(new byte[2048], 0, 2048);
				return Array.IndexOf(stream.FFT, stream.FFT.Max());
			}
			// 500 Hz is bin 32 of a 512-point fft at 8000 Hz; the bands start at bin 12 and are
			// 1, 2, 2, 3, 3, 4, 4, 5 bins wide, so bin 32 lies in band 7.
			Assert.Equal(7, Peak(500));
			Assert.True(Peak(2000) > 7);
		}

		[Fact]
		public void DisposeClosesTheSource()
		{
			MemoryStream file = Wav(new byte[100], 8000, 1);
			new LDWaveStream(file, false).Dispose();
			Assert.False(file.CanRead);
		}
	}
}
