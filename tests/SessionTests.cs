/*
 * Covers the options page, synchronisation events, tracking items across folders, and shutdown,
 * all through Session. Between two runs the static Connect flags are set opposite to the saved
 * values, so the second load must read them back from the database. Waits cover the work the
 * add-in does on its own threads.
 */
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using Xunit;

namespace Galvotro.Tests
{
	/// <summary>
	/// The options page, synchronisation, folder tracking and shutdown.
	/// </summary>
	public class SessionTests
	{
		static T Find<T>(Control page, string name) where T : Control
		{
			// Searches all nested controls; a missing name throws on the empty result.
			return (T) page.Controls.Find(name, true)[0];
		}

		[Fact]
		public void OptionsPageAppliesTheFlagsAndTheNextLoadReadsThemBack()
		{
			Session.Run(s =>
			{
				OptionsPropertyPage page = (OptionsPropertyPage) s.App.ShowOptions()[1];
				// Dirty is false when the page opens and becomes true once any box changes.
				Assert.False(page.Dirty);
				Find<CheckBox>(page, "logfileCheckbox").Checked = true;
				Find<CheckBox>(page, "importanceCheckbox").Checked = false;
				Find<CheckBox>(page, "unreadCheckbox").Checked = false;
				Assert.True(page.Dirty);
				page.Apply();
				Assert.Equal("y", Connect.db.GetConfigInfo("LogEnabled"));
				Assert.Equal("n", Connect.db.GetConfigInfo("TrackImportance"));
				Assert.Equal("n", Connect.db.GetConfigInfo("TrackUnread"));
			});
			// Set against what was applied, so only reading the database on the next load can make
			// the assertions pass.
			Connect.gbLogEnabled = false;
			Connect.gbTrackItemImportance = Connect.gbTrackItemUnread = true;
			Session.Run(s =>
			{
				Assert.True(Connect.gbLogEnabled);
				Assert.False(Connect.gbTrackItemImportance);
				Assert.False(Connect.gbTrackItemUnread);
			}, fresh: false);
		}

		[Fact]
		public void SyncStartEndAndErrorSetAndClearInSync()
		{
			Session.Run(s =>
			{
				SyncObjectClass sync = s.NS.SyncObjects[1];
				// Start sets inSync and Stop clears it; an error after Start clears it as well.
				sync.Start();
				Assert.True(Connect.inSync);
				sync.Stop();
				Assert.False(Connect.inSync);
				sync.Start();
				sync.Fail(17, "server unreachable");
				Assert.False(Connect.inSync);
			});
		}

		[Fact]
		public void MovedDeletedAndSentItemsAreTrackedToTheirFolders()
		{
			Session.Run(s =>
			{
				MAPIFolder store = s.NS.Folders["Personal Folders"];
				MAPIFolder scratchPad = store.Folders["ScratchPad"];
				PostItem post = s.NewPost(s.Folder(OlDefaultFolders.olFolderInbox), "Plans");
				TaskItem task = (TaskItem) s.Folder(OlDefaultFolders.olFolderTasks).Items.Add(OlItemType.olTaskItem);
				task.Subject = "Call";
				task.Save();
				// The association is added directly, so no toolbar click is involved.
				Connect.db.AddItemAssociation(task, post, "tasklink");

				post.Move(scratchPad);
				// The parent folder property can still be null before the move is recorded; the
				// Inbox fallback keeps the wait polling instead of throwing.
				Session.Wait(() => scratchPad.EntryID == (Connect.db.GetParentFolderPropertyOf(post) ?? s.Folder(OlDefaultFolders.olFolderInbox)).EntryID);
				Assert.Same(post, Connect.db.LocateItemFromItem(task));

				post.Delete();
				Session.Wait(() => Connect.db.IsDeletedItem(post));
				// A deleted post is no longer found from its task.
				Assert.Null(Connect.db.LocateItemFromItem(task));

				post.Move(s.Folder(OlDefaultFolders.olFolderInbox));
				Session.Wait(() => Connect.db.LocateItemFromItem(task) == post);

				// A folder made now has no folder events: only the pending map finds the sent copy.
				MAPIFolder projects = store.Folders.Add("Projects", OlDefaultFolders.olFolderInbox);
				MailItem mail = (MailItem) projects.Items.Add(OlItemType.olMailItem);
				mail.Subject = "Report";
				mail.To = "someone@example.com";
				mail.SaveSentMessageFolder = projects;
				// Read before sending, because the sent copy must be mapped back to this guid.
				string guid = Connect.db.GetGuid(mail);
				mail.Send();
				object found = null;
				// PendingMapUpdate remaps the sent copy first and clears its pending entry after
				Session.Wait(() => Connect.db.MapGuidToItem(guid, out found) && ((MailItem) found).Parent == projects &&
					Connect.db.GetPendingMap(guid) == null, 30);
			});
		}

		[Fact]
		public void ShutdownWaitsForTheLastWindowThenStopsAndClosesTheDatabase()
		{
			// Closing the explorer while an inspector is open keeps the database open; it closes
			// only after the last window closes and the add-in unloads. The second run loads with
			// no window and expects the database never to open.
			Session.Run(s =>
			{
				s.NewPost(s.Folder(OlDefaultFolders.olFolderInbox), "Plans").Display(false);
				s.Explorer.Close();
				Assert.NotNull(Connect.db);
				Assert.Equal("n", Connect.db.GetConfigInfo("AskHtmlFormat"));
				s.LastInspector.Close(OlInspectorClose.olDiscard);
				s.Unload();
				Assert.Null(Connect.db);
			});
			// Outlook started with no window: the add-in starts nothing, and unloading returns
			Session.Run(s => Assert.Null(Connect.db), windows: false);
		}
	}
}
