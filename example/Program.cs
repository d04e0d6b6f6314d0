using System;
using System.IO;
using LDAudioStreaming;
using NAudio.Wave;

namespace Example
{
	/// <summary>
	/// Plays a .wav or .ogg file through LDAudioStreaming into a WAV file, which stands in for the
	/// sound card: dotnet run --project example -- INPUT OUTPUT.wav [--dynamic-gain]
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.Error.WriteLine("usage: Example INPUT.wav|INPUT.ogg OUTPUT.wav [--dynamic-gain]");
				return 2;
			}
			bool dynamicGain = Array.IndexOf(args, "--dynamic-gain") >= 0;
			Stream input = File.OpenRead(args[0]);
			using (LDAudioStream stream = args[0].EndsWith(".ogg", StringComparison.OrdinalIgnoreCase)
				? (LDAudioStream)new LDOggStream(input, dynamicGain)
				: new LDWaveStream(input, dynamicGain))
			using (WaveFileWriter writer = new WaveFileWriter(args[1], stream.WaveFormat))
			{
				Console.WriteLine("Format: {0}", stream.WaveFormat);
				Console.WriteLine("Length: {0} bytes", stream.Length);
				// A player reads a tenth of a second at a time.
				byte[] buffer = new byte[stream.WaveFormat.AverageBytesPerSecond / 10];
				int read;
				while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
				{
					writer.Write(buffer, 0, read);
				}
				Console.WriteLine("FFT bands: {0}", string.Join(" ", Array.ConvertAll(stream.FFT, band => band.ToString("0.00"))));
			}
			return 0;
		}
	}
}
