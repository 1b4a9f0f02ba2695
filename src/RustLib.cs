/*
 * Declares bindings to the native "rustlib" parse function, the cdecl callback type it can report
 * buffers through, and the parse flag bits.
 */
using System;
using System.Runtime.InteropServices;

namespace ALBELOR.AV.Metadata;

public class RustLib
{
	[DllImport("rustlib", EntryPoint = "parse", ExactSpelling = true)]
	internal unsafe static extern int ParseNative(byte* bytes, int len, nint cb, ParseFlags flags);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	public unsafe delegate void BufferCallback(byte* ptr, int len, ParseFlags flag);

	[Flags]
	public enum ParseFlags : byte
	{
		/// <summary>
		/// Error is zero, so it means no bits set; HasFlag(Error) is true for every value.
		/// </summary>
		Error = 0x0,
		Imu = 0x1,
		Tags = 0x2,
		ImuBad = 0x4
	}
}
