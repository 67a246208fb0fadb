/*
 * Drives the add-in's GalvotroBar through a Session. Each test selects a folder or items in the
 * explorer, clicks a button by its caption, and then checks the inspector that opened
 * (LastInspector.CurrentItem), that item's parent folder, or the message boxes recorded in
 * s.Boxes.Seen. LinkTask and Recorded are shared by several tests. Each links and saves a task,
 * then waits until Connect.db maps the item's x-galvotro-itemid guid back to that same object, so
 * the next click finds the link. ItemIdRows queries the itemid table directly over ODBC, which
 * lets the vacuum test see rows disappear.
 */
using System.Collections.Generic;
using System.Data.Odbc;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using Xunit;

namespace Galvotro.Tests
{
	/// <summary>
	/// The GalvotroBar's buttons, clicked on a selection in the explorer.
	/// </summary>
	public class ExplorerBarTests
	{
		// The user selects the post, clicks Link Task, names the task and saves it.
		static TaskItem LinkTask(Session s, PostItem post, string subject)
		{
			s.Select((MAPIFolder) post.Parent, post);
			s.ClickGalvotroBar("Link Task");
			TaskItem task = (TaskItem) s.LastInspector.CurrentItem;
			task.Subject = subject;
			s.LastInspector.Close(OlInspectorClose.olSave);
			// Saving only starts the recording. Without this wait, a following click could look up
			// the task before its guid is mapped.
			Recorded(task);
			return task;
		}

		// Waits until the add-in's folder worker has recorded where the saved item lives.
		static void Recorded(object item)
		{
			string guid = ItemDatabase.GetItemHeader(item, "x-galvotro-itemid");
			// Polls until the guid resolves to this very object, not just to some item carrying
			// the same guid.
			Session.Wait(() => { object found; return Connect.db.MapGuidToItem(guid, out found) && found == item; });
		}

		static int ItemIdRows(string guid)
		{
			using (OdbcConnection db = Session.OpenDatabase())
			{
				OdbcCommand st = db.CreateCommand();
				st.CommandText = "SELECT COUNT(*) FROM itemid WHERE guid=?";
				// ODBC parameters bind by the position of each ? marker, so the "?" name given
				// here plays no part.
				st.Parameters.AddWithValue("?", guid);
				return System.Convert.ToInt32(st.ExecuteScalar());
			}
		}

		[Fact]
		public void NewItemButtonsOpenANewItemInTheirFolder()
		{
			Session.Run(s =>
			{
				MAPIFolder inbox = s.Folder(OlDefaultFolders.olFolderInbox);
				s.Select(inbox);
				s.ClickGalvotroBar("ScratchPad");
				Assert.Same(s.Folder(OlDefaultFolders.olFolderNotes), ((PostItem) s.LastInspector.CurrentItem).Parent);
				s.ClickGalvotroBar("New Post");
				Assert.Same(inbox, ((PostItem) s.LastInspector.CurrentItem).Parent);
				s.ClickGalvotroBar("Mail in Folder");
				MailItem mail = (MailItem) s.LastInspector.CurrentItem;
				Assert.Same(inbox, mail.Parent);
				Assert.Same(inbox, mail.SaveSentMessageFolder);

				// The IM button reads the clipboard. The expected body below shows the first two
				// lines dropped and each remaining line ended with \n.
				Clipboard.SetText("Conversation\nwith Bob\nBob: hi\nMe: hello");
				s.ClickGalvotroBar("IM");
				PostItem im = (PostItem) s.LastInspector.CurrentItem;
				Assert.Same(inbox, im.Parent);
				Assert.Equal("Instant Message", im.UserProperties["PostType"].Value);
				Assert.Equal("Bob: hi\nMe: hello\n", im.Body);

				int open = s.App.Inspectors.Count;
				s.Boxes.Seen.Clear();
				// The store's root folder can hold neither posts nor mail. Each button shows its
				// box and opens no inspector, which the unchanged count confirms.
				s.Select(s.NS.Folders["Personal Folders"]);
				s.ClickGalvotroBar("New Post");
				s.ClickGalvotroBar("Mail in Folder");
				Assert.Equal(new[] { "Galvotro: Cannot post to this folder", "Galvotro: Cannot place email in this folder" }, s.Boxes.Seen);
				Assert.Equal(open, s.App.Inspectors.Count);
			});
		}

		[Fact]
		public void LinkTaskLinksATaskToThePostOrAsksForASubject()
		{
			Session.Run(s =>
			{
				PostItem post = s.NewPost(s.Folder(OlDefaultFolders.olFolderInbox), "Plans");
				TaskItem task = LinkTask(s, post, "Call");
				Assert.Same(s.Folder(OlDefaultFolders.olFolderTasks), task.Parent);
				Assert.Equal("Inbox", task.UserProperties["PostFolder"].Value);
				s.Select(s.Folder(OlDefaultFolders.olFolderInbox), post);
				s.ClickGalvotroBar("Link Task");
				// A second Link Task on a post that already has a task reopens that task instead
				// of creating a new one.
				Assert.Same(task, s.LastInspector.CurrentItem);

				s.Boxes.Seen.Clear();
				// A post with an empty subject gets the Missing Subject box instead of a task.
				s.Select(s.Folder(OlDefaultFolders.olFolderInbox), s.NewPost(s.Folder(OlDefaultFolders.olFolderInbox), ""));
				s.ClickGalvotroBar("Link Task");
				Assert.StartsWith("Missing Subject: Galvotro requires a Subject to link a task.", s.Boxes.Seen.Single());
			});
		}

		[Fact]
		public void ViewPostGalvotroMailstreamAndGotoFollowTheSelectedTaskToItsPost()
		{
			Session.Run(s =>
			{
				MAPIFolder inbox = s.Folder(OlDefaultFolders.olFolderInbox);
				// The "RE: " prefix shows that Galvotro and Mailstream give their new items the
				// trimmed subject "Plans".
				PostItem post = s.NewPost(inbox, "RE: Plans");
				TaskItem task = LinkTask(s, post, "Call");
				s.Select(s.Folder(OlDefaultFolders.olFolderTasks), task);

				s.ClickGalvotroBar("View Post");
				Assert.Same(post, s.LastInspector.CurrentItem);
				s.ClickGalvotroBar("Galvotro");
				PostItem next = (PostItem) s.LastInspector.CurrentItem;
				Assert.Same(inbox, next.Parent);
				Assert.Equal("Plans", next.Subject);
				s.ClickGalvotroBar("Mailstream");
				MailItem mail = (MailItem) s.LastInspector.CurrentItem;
				Assert.Equal("Plans", mail.Subject);
				Assert.Same(inbox, mail.Parent);
				Assert.Same(inbox, mail.SaveSentMessageFolder);

				s.ClickGalvotroBar("Goto");
				// Goto turns the explorer to the folder of the selected task's post.
				Assert.Same(inbox, s.Explorer.CurrentFolder);
			});
		}

		[Fact]
		public void DoTaskAndItsFaceFollowTheTaskStatus()
		{
			Session.Run(s =>
			{
				MAPIFolder inbox = s.Folder(OlDefaultFolders.olFolderInbox);
				TaskItem task = LinkTask(s, s.NewPost(inbox, "Plans"), "Call");
				task.Status = OlTaskStatus.olTaskInProgress;
				task.Save();
				s.Select(s.Folder(OlDefaultFolders.olFolderTasks), task);
				// Selecting the task alone sets the Do Task face from its status, with no click
				// needed.
				Assert.Equal(Connect.faceForInProgress, ((CommandBarButton) Session.Control(s.Explorer.CommandBars, "GalvotroBar", "Do Task")).FaceId);

				task.Status = OlTaskStatus.olTaskNotStarted;
				task.Save();
				s.ClickGalvotroBar("Do Task");
				PostItem doPost = (PostItem) s.LastInspector.CurrentItem;
				Assert.Same(inbox, doPost.Parent);
				Assert.Equal("Plans", doPost.Subject);
				Assert.Equal("Call", doPost.UserProperties["PostType"].Value);
				s.LastInspector.Close(OlInspectorClose.olSave);
				Recorded(doPost);

				task.Status = OlTaskStatus.olTaskInProgress;
				task.Save();
				s.ClickGalvotroBar("Do Task");
				// For a task now in progress, Do Task reopens the post saved above instead of
				// opening a new one.
				Assert.Same(doPost, s.LastInspector.CurrentItem);
			});
		}

		[Fact]
		public void VacuumShowsItsProgressThenRemovesRecordsOfItemsGoneForGood()
		{
			Session.Run(s =>
			{
				PostItem post = s.NewPost(s.Folder(OlDefaultFolders.olFolderInbox), "Plans");
				LinkTask(s, post, "Call");
				string guid = ItemDatabase.GetItemHeader(post, "x-galvotro-itemid");
				// The first Delete must be recorded as deleted before the second one removes the
				// post for good. Its itemid row still remains until the vacuum runs.
				post.Delete();
				Session.Wait(() => Connect.db.IsDeletedItem(post));
				post.Delete();
				Assert.Equal(1, ItemIdRows(guid));

				CommandBarControl progress = Session.Control(s.Explorer.CommandBars, "GalvotroBar", "Working...");
				s.ClickGalvotroBar("Start Vacuum");
				Assert.True(progress.Visible);
				HashSet<string> captions = new HashSet<string>();
				// The caption is sampled on every poll so that the short-lived "Complete" is
				// caught before the progress control hides.
				Session.Wait(() => { captions.Add(progress.Caption); return !progress.Visible; });
				Assert.Contains("Complete", captions);
				// Once the run ends, the Start Vacuum button is back on the bar.
				Assert.NotNull(Session.Control(s.Explorer.CommandBars, "GalvotroBar", "Start Vacuum"));
				Assert.Equal(0, ItemIdRows(guid));
			});
		}

		[Fact]
		public void HelpAndAboutShowTheirBoxes()
		{
			Session.Run(s =>
			{
				s.Boxes.Seen.Clear();
				s.ClickGalvotroBar("Help");
				// Finds the menu bar popup with this id and runs its About Galvotro entry, which
				// produces the second recorded box.
				CommandBarPopup help = (CommandBarPopup) s.Explorer.CommandBars.ActiveMenuBar.FindControl(MsoControlType.msoControlPopup, 30010, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
				help.Controls.Cast<CommandBarControl>().Single(c => c.Caption == "About Galvotro").Execute();
				// the help file, or the box when there is no help to show
				Assert.True(s.Boxes.Seen[0] == ": Help information goes here" || s.Boxes.Seen[0].Contains("Galvotro_Help.chm"), s.Boxes.Seen[0]);
				Assert.StartsWith("About Galvotro: You are using Galvotro V1.0.", s.Boxes.Seen[1]);
				Assert.EndsWith("Your trial license will expire in 21 days.", s.Boxes.Seen[1]);
			});
		}

		[Fact]
		public void ButtonsOnTwoSelectedItemsAskForOne()
		{
			Session.Run(s =>
			{
				MAPIFolder inbox = s.Folder(OlDefaultFolders.olFolderInbox);
				s.Select(inbox, s.NewPost(inbox, "One"), s.NewPost(inbox, "Two"));
				s.Boxes.Seen.Clear();
				string[] buttons = { "Goto", "View Post", "Link Task", "Galvotro", "Mailstream", "Do Task" };
				foreach (string button in buttons)
					s.ClickGalvotroBar(button);
				// With two items selected, each of the six buttons reports the error once, and
				// none of them opens an inspector.
				Assert.Equal(buttons.Length, s.Boxes.Seen.Count(b => b.StartsWith("Error: Only one item can be selected")));
				Assert.Equal(0, s.App.Inspectors.Count);
			});
		}
	}
}
