/*
 * Declares the libogg and libvorbis entry points that the Ogg decoder calls, together with native
 * structures sized to match their C counterparts. create allocates each structure as a zeroed
 * block of its declared size, and delete frees it. The library functions receive raw pointers to
 * these blocks. The managed side reads fields from vorbis_info and vorbis_comment only; every
 * other structure stays opaque.
 */
using System;
using System.Runtime.InteropServices;

namespace LDAudioStreaming
{
	/// <summary>
	/// The parts of libogg and libvorbis that LDOggStream calls.
	/// </summary>
	public partial class LDOggStream
	{
		#region Native structures
		// Each structure is allocated at least as large as the C one on 64-bit Linux; only the
		// fields that are read here are declared.
		[StructLayout(LayoutKind.Sequential, Size = 32)]
		private struct ogg_sync_state { }
		[StructLayout(LayoutKind.Sequential, Size = 408)]
		private struct ogg_stream_state { }
		[StructLayout(LayoutKind.Sequential, Size = 32)]
		private struct ogg_page { }
		[StructLayout(LayoutKind.Sequential, Size = 48)]
		private struct ogg_packet { }
		[StructLayout(LayoutKind.Sequential, Size = 56)]
		private struct vorbis_info
		{
			/// <summary>
			/// Sequential layout puts version at offset 0, channels at 4 and rate at 8, which
			/// matches C's int, int, long on 64-bit Linux, where the 8-byte long is 8-aligned.
			/// </summary>
			public int version;
			public int channels;
			// a C long: its low 32 bits on a little-endian machine
			public int rate;
		}
		/// <summary>
		/// Without a Size, the natural layout on 64-bit is 8 + 8 + 4 (+4 padding) + 8 = 32 bytes,
		/// the same as the C struct.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct vorbis_comment
		{
			/// <summary>
			/// Points to an array of `comments` string pointers, whose byte lengths are held in the
			/// array at comment_lengths.
			/// </summary>
			public IntPtr user_comments;
			public IntPtr comment_lengths;
			public int comments;
			public IntPtr vendor;
		}
		[StructLayout(LayoutKind.Sequential, Size = 144)]
		private struct vorbis_dsp_state { }
		[StructLayout(LayoutKind.Sequential, Size = 192)]
		private struct vorbis_block { }

		/// <summary>
		/// Allocates zeroed native memory for one structure, so that clearing it before it is set
		/// up is safe.
		/// </summary>
		private static unsafe T* create<T>() where T : unmanaged
		{
			// For the empty structs, SizeOf returns the StructLayout Size; for example, 408 for
			// ogg_stream_state.
			int size = Marshal.SizeOf(typeof(T));
			byte* pointer = (byte*)Marshal.AllocHGlobal(size);
			// AllocHGlobal leaves memory uninitialized, so every byte is cleared here.
			for (int i = 0; i < size; ++i)
			{
				pointer[i] = 0;
			}
			return (T*)pointer;
		}

		/// <summary>
		/// Frees native memory from create, whatever size it is told.
		/// </summary>
		private static unsafe void delete(void* pointer, uint size)
		{
			// FreeHGlobal releases the whole block that AllocHGlobal returned, so only the pointer
			// is needed.
			Marshal.FreeHGlobal((IntPtr)pointer);
		}
		#endregion

		#region libogg
		/// <summary>
		/// The runtime probes for the platform's file name, such as libogg.so on Linux.
		/// </summary>
		private const string Ogg = "ogg";
		[DllImport(Ogg)] private static extern unsafe int ogg_sync_init(ogg_sync_state* oy);
		[DllImport(Ogg)] private static extern unsafe int ogg_sync_clear(ogg_sync_state* oy);
		[DllImport(Ogg)] private static extern unsafe int ogg_sync_reset(ogg_sync_state* oy);
		/// <summary>
		/// The C size is a long; IntPtr has the same width on 64-bit Linux. The caller fills the
		/// returned buffer and then reports the count with ogg_sync_wrote.
		/// </summary>
		[DllImport(Ogg)] private static extern unsafe byte* ogg_sync_buffer(ogg_sync_state* oy, IntPtr size);
		[DllImport(Ogg)] private static extern unsafe int ogg_sync_wrote(ogg_sync_state* oy, IntPtr bytes);
		[DllImport(Ogg)] private static extern unsafe int ogg_sync_pageout(ogg_sync_state* oy, ogg_page* og);
		[DllImport(Ogg)] private static extern unsafe int ogg_page_serialno(ogg_page* og);
		[DllImport(Ogg)] private static extern unsafe int ogg_stream_init(ogg_stream_state* os, int serialno);
		[DllImport(Ogg)] private static extern unsafe int ogg_stream_clear(ogg_stream_state* os);
		[DllImport(Ogg)] private static extern unsafe int ogg_stream_reset(ogg_stream_state* os);
		[DllImport(Ogg)] private static extern unsafe int ogg_stream_reset_serialno(ogg_stream_state* os, int serialno);
		[DllImport(Ogg)] private static extern unsafe int ogg_stream_pagein(ogg_stream_state* os, ogg_page* og);
		[DllImport(Ogg)] private static extern unsafe int ogg_stream_packetout(ogg_stream_state* os, ogg_packet* op);
		#endregion

		#region libvorbis
		private const string Vorbis = "vorbis";
		[DllImport(Vorbis)] private static extern unsafe void vorbis_info_init(vorbis_info* vi);
		[DllImport(Vorbis)] private static extern unsafe void vorbis_info_clear(vorbis_info* vi);
		[DllImport(Vorbis)] private static extern unsafe void vorbis_comment_init(vorbis_comment* vc);
		[DllImport(Vorbis)] private static extern unsafe void vorbis_comment_clear(vorbis_comment* vc);
		/// <summary>
		/// Returns 0 for each header packet it accepts.
		/// </summary>
		[DllImport(Vorbis)] private static extern unsafe int vorbis_synthesis_headerin(vorbis_info* vi, vorbis_comment* vc, ogg_packet* op);
		[DllImport(Vorbis)] private static extern unsafe int vorbis_synthesis_init(vorbis_dsp_state* vd, vorbis_info* vi);
		[DllImport(Vorbis)] private static extern unsafe void vorbis_dsp_clear(vorbis_dsp_state* vd);
		[DllImport(Vorbis)] private static extern unsafe int vorbis_block_init(vorbis_dsp_state* vd, vorbis_block* vb);
		[DllImport(Vorbis)] private static extern unsafe int vorbis_block_clear(vorbis_block* vb);
		[DllImport(Vorbis)] private static extern unsafe int vorbis_synthesis(vorbis_block* vb, ogg_packet* op);
		[DllImport(Vorbis)] private static extern unsafe int vorbis_synthesis_blockin(vorbis_dsp_state* vd, vorbis_block* vb);
		/// <summary>
		/// pcm receives an array of per-channel float pointers. The return value is the number of
		/// frames ready, and vorbis_synthesis_read then marks them consumed.
		/// </summary>
		[DllImport(Vorbis)] private static extern unsafe int vorbis_synthesis_pcmout(vorbis_dsp_state* vd, float*** pcm);
		[DllImport(Vorbis)] private static extern unsafe int vorbis_synthesis_read(vorbis_dsp_state* vd, int samples);
		#endregion
	}
}
