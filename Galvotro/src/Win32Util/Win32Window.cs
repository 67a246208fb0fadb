using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;

namespace Win32Util
{
	/// <summary>
	/// A window of the desktop, known by its handle, read and messaged through user32.
	/// </summary>
	public class Win32Window
	{
		private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		private static extern bool EnumChildWindows(IntPtr hWndParent, EnumWindowsProc lpEnumFunc, IntPtr lParam);

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		private static extern int GetWindowTextLength(IntPtr hWnd);

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

		private IntPtr handle;

		private Win32Window(IntPtr handle)
		{
			this.handle = handle;
		}

		/// <summary>
		/// Every top-level window of the desktop, as Win32Window objects.
		/// </summary>
		public static ArrayList TopLevelWindows
		{
			get
			{
				ArrayList windows = new ArrayList();
				// The delegate is held in a local for the whole native call, so the collector
				// cannot free it while user32 still calls it.
				EnumWindowsProc collect = delegate(IntPtr hWnd, IntPtr lParam)
				{
					windows.Add(new Win32Window(hWnd));
					return true;
				};
				EnumWindows(collect, IntPtr.Zero);
				GC.KeepAlive(collect);
				return windows;
			}
		}

		/// <summary>
		/// The window's title, or the text of a control; "" when it has none.
		/// </summary>
		public string Text
		{
			get
			{
				int length = GetWindowTextLength(handle);
				StringBuilder text = new StringBuilder(length + 1);
				GetWindowText(handle, text, text.Capacity);
				return text.ToString();
			}
		}

		/// <summary>
		/// Every child window (at any depth), as Win32Window objects.
		/// </summary>
		public ArrayList Children
		{
			get
			{
				ArrayList children = new ArrayList();
				EnumWindowsProc collect = delegate(IntPtr hWnd, IntPtr lParam)
				{
					children.Add(new Win32Window(hWnd));
					return true;
				};
				EnumChildWindows(handle, collect, IntPtr.Zero);
				GC.KeepAlive(collect);
				return children;
			}
		}

		/// <summary>
		/// Sends the message to the window and waits until it has been handled.
		/// </summary>
		public int SendMessage(int msg, int wParam, int lParam)
		{
			return (int)SendMessage(handle, msg, new IntPtr(wParam), new IntPtr(lParam)).ToInt64();
		}
	}
}
