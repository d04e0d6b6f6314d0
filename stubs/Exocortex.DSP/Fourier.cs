// Stand-in for the Exocortex.DSP library, which no package registry serves. It holds only the
// members that LDAudioStreaming calls, and hands the transform on to FftSharp.

namespace Exocortex.DSP
{
	/// <summary>
	/// A complex number of two doubles.
	/// </summary>
	public struct Complex
	{
		/// <summary>
		/// The real part.
		/// </summary>
		public double Re;
		/// <summary>
		/// The imaginary part.
		/// </summary>
		public double Im;
	}

	/// <summary>
	/// The direction of a Fourier transform.
	/// </summary>
	public enum FourierDirection
	{
		Forward = 1
	}

	/// <summary>
	/// Fast Fourier transforms.
	/// </summary>
	public static class Fourier
	{
		/// <summary>
		/// Transforms the first length elements of data in place.
		/// </summary>
		/// <param name="data">the values to transform</param>
		/// <param name="length">how many values to transform; a power of 2</param>
		/// <param name="direction">the direction of the transform</param>
		public static void FFT(Complex[] data, int length, FourierDirection direction)
		{
			System.Numerics.Complex[] values = new System.Numerics.Complex[length];
			for (int i = 0; i < length; ++i)
			{
				values[i] = new System.Numerics.Complex(data[i].Re, data[i].Im);
			}
			FftSharp.FFT.Forward(values);
			for (int i = 0; i < length; ++i)
			{
				data[i].Re = values[i].Real;
				data[i].Im = values[i].Imaginary;
			}
		}
	}
}
