using System;
using System.Windows.Forms;

using Galvotro;

namespace WinComms
{
	/// <summary>
	/// Captures an instant-message conversation that the user copied from the messenger window.
	/// </summary>
	public class CaptureImConversation
	{
		private CaptureImConversation()
		{
		}

		/// <summary>
		/// The text of the conversation on the clipboard, or "" when the clipboard holds no text.
		/// </summary>
		public static string Read()
		{
			try
			{
				if (Clipboard.ContainsText())
				{
					return Clipboard.GetText();
				}
			}
			catch (System.Exception e)
			{
				Connect.logMessage("CaptureImConversation.Read: " + e);
			}
			return "";
		}
	}
}
