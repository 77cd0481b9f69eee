/*
 * Binds two exports of the native D3Des.dll with ANSI marshalling. Both take raw pointers, so
 * callers must supply unmanaged buffers that stay valid through each call.
 */
using System;
using System.Runtime.InteropServices;

namespace Replay.Core.Implementation.BootCdBuilder.Native
{
	internal static class NativeMethods
	{
		[DllImport("D3Des.dll", CharSet = CharSet.Ansi, EntryPoint = "deskey")]
		public static extern void deskey(IntPtr keyPtr, int mode);

		[DllImport("D3Des.dll", CharSet = CharSet.Ansi, EntryPoint = "des")]
		public static extern void des(IntPtr dataPtr, IntPtr resultPtr);
	}
}
