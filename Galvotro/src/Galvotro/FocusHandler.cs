/*
 * Scans every top-level window whose title contains "Untitled - Message", and sends a Return
 * key-down message to each child window whose text is exactly "Sub&ject:". The returned string is
 * the empty string it starts with.
 */
using System;

using System.Collections;
using Win32Util;

namespace Galvotro
{
	/// <summary>
	/// This class simulates an enter key on the "Subject:" field of a new message
	/// </summary>
	public class FocusHandler
	{
		private const Int32 EN_SETFOCUS = 0x0100;
		private const Int32 EN_KILLFOCUS = 0x0200;
		private const Int32 EN_ENTER = 0x0700;
		private const Int32 WM_KEYDOWN = 0x0100;
		private const Int32 VK_RETURN = 0x0D;

		/// <summary>
		/// Private constructor; the class is used only through its static method.
		/// </summary>
		private FocusHandler()
		{
		}

		public static string UpdateFocus()
		{
			string result = "";
			
			ArrayList children;
			
			ArrayList topLevelWindows = Win32Window.TopLevelWindows;

			bool success = false;

			for(int i = 0; !success && i < topLevelWindows.Count; i++)
			{

				Win32Window window = (Win32Window) topLevelWindows[i];

				string s = window.Text;
				if(s.IndexOf("Untitled - Message") >= 0)
				{

					children = window.Children;

					for(int j = 0; !success && j < children.Count; j++)
					{
						Win32Window child = (Win32Window) children[j];
						// An exact match on the label text, including the "&" accelerator marker.
						if(child.Text == "Sub&ject:") 
						{
							child.SendMessage(WM_KEYDOWN, VK_RETURN, 0);
						}
					}
				}
			}

			return(result);
		}
	}
}
