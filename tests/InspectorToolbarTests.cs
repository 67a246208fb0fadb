/*
 * Drives the add-in's item-window toolbars through a Session. Each test clicks controls by caption
 * and checks what the click leaves behind: items, user properties, links and database
 * associations. The helpers make contacts, find and pick combo entries, and build a task already
 * linked to an item by "tasklink", so a test can start from a linked pair. Steps that depend on
 * the add-in's own threads, such as locating or completing a linked task, poll with Session.Wait.
 * LastInspector is always the newest window, so the order in which windows open and close decides
 * which item each step reads.
 */
using System;
using System.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using Xunit;

namespace Galvotro.Tests
{
	/// <summary>
	/// The toolbars of the item windows and the item events, as the user meets them.
	/// </summary>
	public class InspectorToolbarTests
	{
		/// <summary>
		/// The post-task bar name, shared by every click on that bar in these tests.
		/// </summary>
		static readonly string PostTask = PostTaskToolbar.ItemName;

		static void Contact(Session s, string name, string email)
		{
			// Saved into the default Contacts folder, where the Contacts buttons on both toolbars
			// look.
			ContactItem c = (ContactItem) s.Folder(OlDefaultFolders.olFolderContacts).Items.Add(OlItemType.olContactItem);
			c.FullName = name;
			c.Email1Address = email;
			c.Save();
		}

		static CommandBarComboBox Combo(CommandBars bars, string bar, string caption)
		{
			// Only combo boxes are searched, so a button with the same caption on the same bar (as
			// with "Contacts" below) is not returned; First throws if none matches.
			return bars[bar].Controls.OfType<CommandBarComboBox>().First(c => c.Caption == caption);
		}

		static void Pick(CommandBarComboBox combo, int index)
		{
			// Setting ListIndex alone does not run the add-in's handler; Execute raises it as a
			// user's choice would.
			combo.ListIndex = index;
			combo.Execute();
		}

		/// <summary>A saved task linked by tasklink to the saved item, as Link Task leaves them.</summary>
		static TaskItem LinkedTask(Session s, object item, string subject)
		{
			// Saved before AddItemAssociation so the association refers to a stored task; the
			// second save and SaveOutlookItem store both items once the association exists.
			TaskItem task = (TaskItem) s.App.CreateItem(OlItemType.olTaskItem);
			task.Subject = subject;
			task.Save();
			Connect.db.AddItemAssociation(task, item, "tasklink");
			task.Save();
			ItemDatabase.SaveOutlookItem(item);
			return task;
		}

		[Fact]
		public void PostWindowLoadsAndSavesPostTypeLinksContactsAndFindsGuids()
		{
			Session.Run(s =>
			{
				PostItem post = s.NewPost(s.Folder(OlDefaultFolders.olFolderInbox), "Budget");
				// The stored "Meeting" must show in the Post Type combo as soon as the window
				// opens.
				post.UserProperties.Add("PostType", OlUserPropertyType.olText, true, 0).Value = "Meeting";
				post.Save();
				post.Display(false);
				CommandBars bars = s.LastInspector.CommandBars;
				CommandBarComboBox type = Combo(bars, PostTypeToolbar.ItemName, "Post Type");
				Assert.Equal("Meeting", type.Text);

				// Entry 4 is read back after the save below as "Follow Up", and entry 5 later as
				// "Other".
				Pick(type, 4);
				CommandBarButton pickContacts = bars[PostTypeToolbar.ItemName].Controls.OfType<CommandBarButton>().First(c => c.Caption == "Contacts");
				CommandBarComboBox contacts = Combo(bars, PostTypeToolbar.ItemName, "Contacts");
				// With no contacts yet the list stays empty; after two are added, the same click
				// lists both in name order and joins them with "; " into PostContact.
				pickContacts.Execute();
				Assert.Equal(0, contacts.ListCount);
				Contact(s, "Ann Lee", "ann@example.com");
				Contact(s, "Bob Ray", "bob@example.com");
				pickContacts.Execute();
				Assert.Equal(new[] { "Ann Lee", "Bob Ray" }, Enumerable.Range(1, contacts.ListCount).Select(contacts.get_List));
				Assert.Equal("Ann Lee; Bob Ray", post.UserProperties["PostContact"].Value);
				// Saving stores the combo choice and turns each listed contact into a Link on the
				// post.
				post.Save();
				Assert.Equal("Follow Up", post.UserProperties["PostType"].Value);
				Assert.Equal(new[] { "Ann Lee", "Bob Ray" }, post.Links.Cast<Link>().Select(l => l.Name));
				// This pick is never saved directly; closing with olSave is what stores "Other".
				Pick(type, 5);
				s.LastInspector.Close(OlInspectorClose.olSave);
				Assert.Equal("Other", post.UserProperties["PostType"].Value);

				string guid = Connect.db.GetGuid(post);
				// Guid Search reads the guid from the subject of the post in its window, here a
				// new post in Notes.
				PostItem search = s.NewPost(s.Folder(OlDefaultFolders.olFolderNotes), guid);
				search.Display(false);
				s.Click(s.LastInspector.CommandBars, PostTypeToolbar.ItemName, "Guid Search");
				// Only the start is compared because the store id follows.
				Assert.StartsWith(": Guid " + guid + " is located in entry " + post.EntryID + ", store ", s.Boxes.Seen.Last());
				// A subject that is no known guid gives the Not found box.
				search.Subject = "nowhere";
				s.Click(s.LastInspector.CommandBars, PostTypeToolbar.ItemName, "Guid Search");
				Assert.Equal(": Not found", s.Boxes.Seen.Last());
			});
		}

		[Fact]
		public void LinkTaskMakesALinkedTaskAndDropsItWhenThePostClosesFirst()
		{
			Session.Run(s =>
			{
				MAPIFolder inbox = s.Folder(OlDefaultFolders.olFolderInbox);
				PostItem post = s.NewPost(inbox, "Budget");
				post.Display(false);
				Inspector postWindow = s.LastInspector;
				s.Click(postWindow.CommandBars, PostTask, "Link Task");
				// Link Task opens the new task in its own window, which is now the newest
				// inspector.
				TaskItem task = (TaskItem) s.LastInspector.CurrentItem;
				Assert.Equal("Inbox", task.UserProperties["PostFolder"].Value);
				Assert.Equal(OlImportance.olImportanceHigh, post.Importance);
				task.Save();
				// The link is recorded on an add-in thread after the task is saved, so this polls.
				Session.Wait(() => Connect.db.LocateItemFromItem(post) == task);
				Assert.True(Connect.db.HaveConversationTopicWithItem(ItemDatabase.GetConversation(post), Connect.db.GetGuid(task)));
				// Closing the post after its task was saved leaves the task in Tasks.
				postWindow.Close(OlInspectorClose.olSave);
				Assert.Same(s.Folder(OlDefaultFolders.olFolderTasks), task.Parent);

				PostItem other = s.NewPost(inbox, "Rent");
				other.Display(false);
				postWindow = s.LastInspector;
				s.Click(postWindow.CommandBars, PostTask, "Link Task");
				Inspector taskWindow = s.LastInspector;
				// Closing the post while its new task window is still open closes that task window
				// as well.
				postWindow.Close(OlInspectorClose.olSave);
				Assert.DoesNotContain(taskWindow, s.App.Inspectors.Cast<Inspector>());
			});
		}

		[Fact]
		public void PostTaskButtonsSpawnDoFinishUndoAndGoBack()
		{
			Session.Run(s =>
			{
				MAPIFolder inbox = s.Folder(OlDefaultFolders.olFolderInbox);
				// The "RE: " prefix is stripped from the subject of the post and mail spawned
				// below.
				PostItem post = s.NewPost(inbox, "RE: Budget");
				TaskItem task = LinkedTask(s, post, "Call");
				post.Display(false);
				CommandBars bars = s.LastInspector.CommandBars;

				s.Click(bars, PostTask, "Galvotro");
				PostItem spawned = (PostItem) s.LastInspector.CurrentItem;
				Assert.Equal("Budget", spawned.Subject);
				Assert.Same(inbox, spawned.Parent);
				s.LastInspector.Close(OlInspectorClose.olDiscard);
				s.Click(bars, PostTask, "Mailstream");
				MailItem stream = (MailItem) s.LastInspector.CurrentItem;
				Assert.Equal("Budget", stream.Subject);
				// The mail's sent copy is set to go to the post's own folder.
				Assert.Same(inbox, stream.SaveSentMessageFolder);
				s.LastInspector.Close(OlInspectorClose.olDiscard);

				s.Click(bars, PostTask, "Do Task");
				PostItem done = (PostItem) s.LastInspector.CurrentItem;
				// Do Task opens a post whose PostType is the linked task's subject.
				Assert.Equal("Call", done.UserProperties["PostType"].Value);
				// From here the clicks come from the Do Task post's toolbar: Back Task opens the
				// task, Back Post the original post.
				bars = s.LastInspector.CommandBars;
				s.Click(bars, PostTask, "Back Task");
				Assert.Same(task, s.LastInspector.CurrentItem);
				s.LastInspector.Close(OlInspectorClose.olSave);
				s.Click(bars, PostTask, "Back Post");
				Assert.Same(post, s.LastInspector.CurrentItem);
				s.LastInspector.Close(OlInspectorClose.olSave);

				// Post Done completes the task on an add-in thread, hence the wait.
				s.Click(bars, PostTask, "Post Done");
				Session.Wait(() => task.Status == OlTaskStatus.olTaskComplete);
				done.Display(false);
				// Undo Task sets the task back to not started and drops its "dolink" association.
				s.Click(s.LastInspector.CommandBars, PostTask, "Undo Task");
				Assert.Equal(OlTaskStatus.olTaskNotStarted, task.Status);
				Assert.Null(Connect.db.LocateItemFromItem(task, "dolink"));
			});
		}

		[Fact]
		public void TaskWindowSetsSubjectLinksContactsViewsDoesUnlinksAndMarksPersonal()
		{
			Session.Run(s =>
			{
				Contact(s, "Ann Lee", "ann@example.com");
				PostItem post = s.NewPost(s.Folder(OlDefaultFolders.olFolderInbox), "Budget");
				// Set before linking so the assertion after Unlink Task shows that the click marks
				// the post read.
				post.UnRead = true;
				// An empty subject makes the first subject button's effect visible.
				TaskItem task = LinkedTask(s, post, "");
				task.Display(false);
				Inspector taskWindow = s.LastInspector;
				CommandBars bars = taskWindow.CommandBars;
				// Each subject button replaces the subject with its caption exactly.
				foreach (string caption in new[] { "Call", "Meeting", "Email", "Follow Up", "Waiting for Reply" })
				{
					s.Click(bars, TaskToolbar.ItemName, caption);
					Assert.Equal(caption, task.Subject);
				}
				s.Click(bars, TaskToolbar.ItemName, "Contacts");
				// Ann Lee is the only contact, so exactly one link is expected.
				Assert.Equal("Ann Lee", task.Links.Cast<Link>().Single().Name);
				s.Click(bars, TaskToolbar.ItemName, "Personal Task");
				Assert.Equal("Personal", task.Categories);

				s.Click(bars, TaskToolbar.ItemName, "View Post");
				Assert.Same(post, s.LastInspector.CurrentItem);
				s.LastInspector.Close(OlInspectorClose.olSave);
				s.Click(bars, TaskToolbar.ItemName, "Do Task");
				PostItem done = (PostItem) s.LastInspector.CurrentItem;
				// Do Task from the task window takes its subject from the linked post.
				Assert.Equal("Budget", done.Subject);
				s.LastInspector.Close(OlInspectorClose.olDiscard);

				// Unlink Task marks the post read, moves the task to Deleted Items and closes the
				// task window.
				s.Click(bars, TaskToolbar.ItemName, "Unlink Task");
				Assert.False(post.UnRead);
				Assert.Same(s.Folder(OlDefaultFolders.olFolderDeletedItems), task.Parent);
				Assert.DoesNotContain(taskWindow, s.App.Inspectors.Cast<Inspector>());
			});
		}

		[Fact]
		public void RepliesToALinkedMailTakeOverTheDolinkAndPostDoneSendsAndCompletes()
		{
			Session.Run(s =>
			{
				MailItem mail = (MailItem) s.Folder(OlDefaultFolders.olFolderInbox).Items.Add(OlItemType.olMailItem);
				mail.Subject = "Offer";
				mail.SenderName = "Ann Lee";
				mail.Save();
				mail.Display(false);
				Inspector mailWindow = s.LastInspector;
				s.Click(mailWindow.CommandBars, PostTask, "Link Task");
				TaskItem task = (TaskItem) s.LastInspector.CurrentItem;
				task.Save();
				mailWindow.Close(OlInspectorClose.olSave);
				Session.Wait(() => Connect.db.LocateItemFromItem(mail) == task);

				MailItem reply = null;
				// Each response must move the task to in progress, so the status is reset before
				// every round.
				foreach (Func<MailItem> respond in new Func<MailItem>[] { mail.Reply, mail.ReplyAll, mail.Forward })
				{
					task.Status = OlTaskStatus.olTaskNotStarted;
					task.Save();
					reply = respond();
					Assert.Equal(OlTaskStatus.olTaskInProgress, task.Status);
					// The single-element array means only the newest response holds the task's
					// "dolink"; the earlier reply's entry is replaced. The loop ends with the
					// forward in reply.
					Assert.Equal(new[] { Connect.db.GetGuid(reply) }, Connect.db.LocateAllItemsFromGuid(Connect.db.GetGuid(task), "dolink").Cast<string>());
				}
				reply.Display(false);
				s.Click(s.LastInspector.CommandBars, PostTask, "Post Done");
				// Post Done on a mail response records its PostType as "Email".
				Assert.Equal("Email", Connect.db.GetProperty(reply, "PostType"));
				Session.Wait(() => task.Status == OlTaskStatus.olTaskComplete);
			});
		}
	}
}
