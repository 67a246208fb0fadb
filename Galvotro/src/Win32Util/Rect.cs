/*
 * Sequential-layout rectangle in Win32 RECT field order, with width and height derived from its
 * edges.
 */
using System;
using System.Runtime.InteropServices;

namespace Win32Util
{
	[Serializable, StructLayout( LayoutKind.Sequential )]
	public struct Rect
	{
		public int left;
		public int top;
		public int right;
		public int bottom;

		public int Width { get { return right - left; } }
		public int Height { get { return bottom - top; } }
	}
}
