using System;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Extensibility;
using Microsoft.Office.Core;
using Microsoft.Win32;
using Microsoft.Office.Interop.Outlook;

namespace Galvotro.Tests
{
	/// <summary>
	/// One Outlook session with the add-in loaded as Outlook loads it: the stand-in Outlook with its
	/// store and an explorer on the Inbox, Galvotro.Connect made from its ProgId, OnConnection and
	/// OnStartupComplete; at the end every window closes and the add-in is unloaded. It runs on a
	/// thread of its own (OnConnection names its thread), on a fresh registry and database folder
	/// unless told otherwise (or with no window open), and Boxes answers the message boxes (Yes where
	/// a box offers it).
	/// </summary>
	public class Session
	{
		public Microsoft.Office.Interop.Outlook.Application App;
		public NameSpace NS;
		public Explorer Explorer;
		public Connect AddIn;
		public Boxes Boxes;
		private Array custom = new object[0];
		private bool unloaded;

		public static void Run(Action<Session> test, Func<string, string, DialogResult> answer = null, Action<Form> onForm = null, bool fresh = true, bool windows = true)
		{
			if (fresh)
				Fresh();
			OnThread(() =>
			{
				using (Boxes boxes = new Boxes(answer ?? ((caption, text) => DialogResult.Yes), onForm))
				{
					Session session = new Session { Boxes = boxes };
					session.Load(windows);
					try
					{
						test(session);
					}
					finally
					{
						session.Unload();
					}
				}
			});
		}

		/// <summary>Runs the action on an STA thread of its own and throws what it throws.</summary>
		private static void OnThread(Action action)
		{
			Exception failure = null;
			Thread thread = new Thread(() =>
			{
				try
				{
					action();
				}
				catch (Exception e)
				{
					failure = e;
				}
			});
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			if (!thread.Join(TimeSpan.FromMinutes(3)))
				throw new TimeoutException("the session did not end");
			if (failure != null)
				ExceptionDispatchInfo.Capture(failure).Throw();
		}

		public static void Fresh()
		{
			Registry.CurrentUser.DeleteSubKeyTree(@"Software\Example Vendor", false);
			Registry.CurrentUser.DeleteSubKeyTree(@"Software\Tapestry Software", false);
			if (Directory.Exists(DbDirectory))
				Directory.Delete(DbDirectory, true);
		}

		public static string DbDirectory
		{
			get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Galvotro"); }
		}

		/// <summary>The add-in's database, opened as the add-in opens it.</summary>
		public static OdbcConnection OpenDatabase()
		{
			OdbcConnection db = new OdbcConnection("DRIVER={SQLite ODBC (UTF-8) Driver};DATABASE=" + Path.Combine(DbDirectory, "galvotro.db"));
			db.Open();
			return db;
		}

		private void Load(bool windows)
		{
			if (App == null)
			{
				App = new Microsoft.Office.Interop.Outlook.Application();
				NS = App.GetNamespace("MAPI");
			}
			if (windows)
			{
				Explorer = App.Explorers.Add(Folder(OlDefaultFolders.olFolderInbox), OlFolderDisplayMode.olFolderDisplayNormal);
				Explorer.Display();
			}
			AddIn = (Connect) App.CreateObject("Galvotro.Connect");
			AddIn.OnConnection(App, ext_ConnectMode.ext_cm_Startup, AddIn, ref custom);
			AddIn.OnStartupComplete(ref custom);
		}

		public void Unload()
		{
			if (unloaded)
				return;
			unloaded = true;
			foreach (Inspector inspector in App.Inspectors.Cast<Inspector>().ToList())
				inspector.Close(OlInspectorClose.olDiscard);
			foreach (Explorer explorer in App.Explorers.Cast<Explorer>().ToList())
				explorer.Close();
			AddIn.OnBeginShutdown(ref custom);
			AddIn.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
		}

		/// <summary>
		/// Outlook closed and started again on the same store, on a thread of its own as in Run
		/// (OnConnection names its thread), with its message boxes answered Yes.
		/// </summary>
		public void Restart()
		{
			Unload();
			unloaded = false;
			OnThread(() =>
			{
				using (new Boxes((caption, text) => DialogResult.Yes))
					Load(true);
			});
		}

		public MAPIFolder Folder(OlDefaultFolders folder)
		{
			return NS.GetDefaultFolder(folder);
		}

		public static CommandBarControl Control(CommandBars bars, string bar, string caption)
		{
			return bars[bar].Controls.Cast<CommandBarControl>().FirstOrDefault(c => c.Caption == caption);
		}

		/// <summary>What the user does: clicks the control of that caption on that bar.</summary>
		public void Click(CommandBars bars, string bar, string caption)
		{
			Control(bars, bar, caption).Execute();
		}

		public void ClickGalvotroBar(string caption)
		{
			Click(Explorer.CommandBars, "GalvotroBar", caption);
		}

		public void Select(MAPIFolder folder, params object[] items)
		{
			Explorer.CurrentFolder = folder;
			Explorer.ClearSelection();
			foreach (object item in items)
				Explorer.AddToSelection(item);
		}

		public Inspector LastInspector
		{
			get { return App.Inspectors.Count == 0 ? null : App.Inspectors[App.Inspectors.Count]; }
		}

		public PostItem NewPost(MAPIFolder folder, string subject)
		{
			PostItem post = (PostItem) folder.Items.Add(OlItemType.olPostItem);
			post.Subject = subject;
			post.Save();
			return post;
		}

		/// <summary>Waits, pumping window messages, for what the add-in's threads do.</summary>
		public static void Wait(Func<bool> condition, int seconds = 20)
		{
			DateTime end = DateTime.Now.AddSeconds(seconds);
			while (!condition())
			{
				if (DateTime.Now > end)
					throw new TimeoutException("the add-in did not get there in time");
				System.Windows.Forms.Application.DoEvents();
				Thread.Sleep(50);
			}
		}
	}
}
