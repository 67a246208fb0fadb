using System;
using Extensibility;
using Microsoft.Office.Core;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace GalvotroHost
{
	/// <summary>
	/// The host example: does Outlook's part for the add-in and no more, over the stand-in Outlook of
	/// stubs/. It opens the store with one explorer, loads the add-in by its ProgId as Outlook does
	/// at startup, prints the explorer's command bars, then closes the explorer and unloads the add-in
	/// as Outlook does on exit. The message boxes the add-in raises are answered by the person running it.
	/// </summary>
	public class Host
	{
		[STAThread]
		static void Main()
		{
			Outlook.Application app = new Outlook.Application();
			Outlook.NameSpace ns = app.GetNamespace("MAPI");
			Outlook.Explorer explorer = app.Explorers.Add(ns.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderInbox), Outlook.OlFolderDisplayMode.olFolderDisplayNormal);
			explorer.Display();

			IDTExtensibility2 addIn = (IDTExtensibility2) app.CreateObject("Galvotro.Connect");
			Array custom = new object[0];
			addIn.OnConnection(app, ext_ConnectMode.ext_cm_Startup, addIn, ref custom);
			addIn.OnStartupComplete(ref custom);

			foreach (CommandBar bar in explorer.CommandBars)
			{
				Console.WriteLine(bar.Name);
				foreach (CommandBarControl control in bar.Controls)
				{
					Console.WriteLine("  [" + control.Caption + "]" + (control.Visible ? "" : " (hidden)"));
					CommandBarPopup popup = control as CommandBarPopup;
					if (popup != null)
					{
						foreach (CommandBarControl item in popup.Controls)
							Console.WriteLine("    " + item.Caption);
					}
				}
			}

			explorer.Close();
			addIn.OnBeginShutdown(ref custom);
			addIn.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
		}
	}
}
