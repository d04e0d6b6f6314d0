using System;
using System.IO;
using System.Linq;
using LDAudioStreaming;
using Xunit;

namespace LDAudioStreaming.Tests
{
	/// <summary>
	/// tone.ogg: 12 seconds of 16000 Hz stereo made by oggenc, a 440 Hz sine on the left and an
	/// 880 Hz sine on the right, both at half of full scale.
	/// </summary>
	public class OggStreamTests
	{
		private static readonly byte[] Tone = File.ReadAllBytes("tone.ogg");
		private const int DecodedLength = 192000 * 2 * 4;

		/// <summary>
		/// Counts the rising zero crossings of one channel over one second.
		/// </summary>
		private static int Frequency(float[] stereo, int channel)
		{
			int crossings = 0;
			for (int i = 16000; i < 32000; ++i)
			{
				if (stereo[2 * i + channel - 2] < 0 && stereo[2 * i + channel] >= 0) ++crossings;
			}
			return crossings;
		}

		[Fact]
		public void LiveOggDecodesPushedChunks()
		{
			using LDOggStream stream = new LDOggStream(Tone, 1024);
			for (int offset = 1024; offset < Tone.Length; offset += 1024)
			{
				stream.PushBytes(Tone.Skip(offset).Take(1024).ToArray(), Math.Min(1024, Tone.Length - offset));
			}
			Assert.Equal(NAudio.Wave.WaveFormatEncoding.IeeeFloat, stream.WaveFormat.Encoding);
			Assert.Equal(16000, stream.WaveFormat.SampleRate);
			Assert.Equal(2, stream.WaveFormat.Channels);
			Assert.Equal(new[] { "TITLE=Tone", "ARTIST=LDAudioStreaming" }, stream.Comments);
			Assert.Equal(DecodedLength, stream.Length);
			float[] audio = WaveStreamTests.Samples<float>(WaveStreamTests.ReadAll(stream, 4000));
			Assert.Equal(DecodedLength / 4, audio.Length);
			Assert.InRange(Frequency(audio, 0), 439, 441);
			Assert.InRange(Frequency(audio, 1), 879, 881);
			Assert.InRange(audio.Skip(16000).Take(16000).Max(), 0.45f, 0.6f);
		}

		[Fact]
		public void OggFileReadsToItsLengthThenZero()
		{
			using LDOggStream stream = new LDOggStream(new MemoryStream(Tone), false);
			Assert.Equal(DecodedLength, stream.Length);
			Assert.Equal(6400, stream.Read(new byte[6400], 0, 6400));
			// what the first 8192 bytes of the file hold is decoded ahead, not all 12 seconds
			Assert.True(stream.TimeBuffered < TimeSpan.FromSeconds(6));
			Assert.Equal(DecodedLength - 6400, WaveStreamTests.ReadAll(stream, 6400).Length);
			Assert.Equal(0, stream.Read(new byte[100], 0, 100));
		}

		[Fact]
		public void SeekingAnOggFileGoesOnFromThePageStart()
		{
			float[] whole;
			using (LDOggStream stream = new LDOggStream(new MemoryStream(Tone), false))
			{
				whole = WaveStreamTests.Samples<float>(WaveStreamTests.ReadAll(stream, 6400));
			}
			using (LDOggStream stream = new LDOggStream(new MemoryStream(Tone), false))
			{
				stream.Read(new byte[6400], 0, 6400);
				// the third page holds samples 48640 to 97792, the fourth those up to 146944
				stream.Position = 100000 * 8 + 3;
				Assert.Equal(97792 * 8, stream.Position);
				float[] rest = WaveStreamTests.Samples<float>(WaveStreamTests.ReadAll(stream, 6400));
				Assert.Equal(whole.Length - 97792 * 2, rest.Length);
				// past the overlap of the first packet, which decodes against the one before the seek
				Assert.Equal(whole.Skip(97792 * 2 + 2048), rest.Skip(2048));
			}
		}

		[Fact]
		public void BytesThatAreNotOggVorbisThrow()
		{
			byte[] wav = WaveStreamTests.Wav(new byte[4000], 8000, 1).ToArray();
			Assert.Throws<InvalidDataException>(() => new LDOggStream(wav, wav.Length));
		}

		[Fact]
		public void DisposeClosesTheSource()
		{
			MemoryStream file = new MemoryStream(Tone);
			new LDOggStream(file, false).Dispose();
			Assert.False(file.CanRead);
		}
	}
}
