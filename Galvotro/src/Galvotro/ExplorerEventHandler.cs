/*
 * Attaches a Galvotro command bar to one Outlook explorer window, and handles that window's
 * selection, activate and close events and the bar's button clicks. The constructor adds the
 * instance to a static list, subscribes to the three explorer events and builds the bar. Activate
 * and the static ToolbarRegistrationUpdate rebuild the bar when the licence state changes, and
 * Close removes it and takes the instance off the list. Most button handlers read
 * explorer.Selection[1], since Outlook collections are 1-based. They map a task to its linked mail
 * or post through Connect.db, then open an existing item or a new one. The static DoTask family
 * uses a task's status to choose between opening its linked action item and creating a new one.
 */
using System;
using System.Windows.Forms;
using System.Collections;
using System.Threading;

using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;

using Redemption;

using GalvotroControls;

using WinComms;

namespace Galvotro 
{
	/// <summary>
	/// Handles events triggered by the explorer.
	/// </summary>
	public partial class ExplorerEventHandler
	{
		#region Variables
		/// <summary>
		/// Help file name, joined directly to Connect.myExecutablePath in doHelpButton_Click with
		/// no separator added between them.
		/// </summary>
		private const String galvotroHelpFile = @"Galvotro_Help.chm";

		/// <summary>
		/// Per-instance suffix added to every button tag, so bars in several open explorers get
		/// distinct tags and SetTaskStatus finds this window's own Do Task button.
		/// </summary>
		private String guid;

		/// <summary>
		/// The window this handler serves; its events are hooked in the constructor and unhooked in
		/// explorerEvents_Close.
		/// </summary>
		private Explorer explorer;
		/// <summary>
		/// Null while no bar exists; AddToolbarToExplorer builds only when it is null, and
		/// RemoveToolbarFromExplorer sets it back to null.
		/// </summary>
		private CommandBarHandler commandBarHandler;
		private LicenseKeyUserControlHost m_LicenseDialog;

		
		/// <summary>
		/// Shared list of live handlers that ToolbarRegistrationUpdate walks; each handler adds
		/// itself when constructed and removes itself on Close, so the list also keeps every
		/// handler reachable until then.
		/// </summary>
		static private System.Collections.ArrayList references = null;

		/// <summary>
		/// Mail items from the latest selection, replaced with a new list on each SelectionChange.
		/// </summary>
		private ArrayList newItemList;

		/// <summary>
		/// Assigned only when AddToolbarToExplorer builds the licensed button set, which is also
		/// the only case in which the vacuum button exists.
		/// </summary>
		public CommandBarButton vacButton;
		public CommandBarButton vacProgress;

		/// <summary>
		/// Serialises building and removing the bar; a Mutex is owned by a thread, so ReleaseMutex
		/// has to run on the same thread that called WaitOne.
		/// </summary>
		System.Threading.Mutex explorerButtonLock; 
		/// <summary>
		/// Worker started on each SelectionChange; the next SelectionChange joins it before
		/// starting another, so at most one runs at a time.
		/// </summary>
		private Thread m_UpdateThread;

		private Connect _parentConnect;
		/// <summary>
		/// Licence state as last seen; UpdateToolbarButtons compares it with the current state to
		/// decide whether the bar must be rebuilt.
		/// </summary>
		private LicenseRegistration.LicenseStatus userLicenseState;
		#endregion

		/// <summary>
		/// The licence state is read before AddToolbarToExplorer runs, because that method picks
		/// the buttons from it.
		/// </summary>
		public ExplorerEventHandler(Explorer explorer, Connect parentConnect)
		{
			this.explorer = explorer;
			_parentConnect = parentConnect;
			// A fresh GUID per handler gives this window's button tags a unique suffix.
			guid = System.Guid.NewGuid().ToString();
			explorerButtonLock = new Mutex();
			// The shared list is created by the first handler.
			if (references == null)
				references = new ArrayList();
			references.Add(this);
			userLicenseState = _parentConnect.LicenseReg.getLicense();
			((ExplorerEvents_10_Event)explorer).SelectionChange += new ExplorerEvents_10_SelectionChangeEventHandler(explorerEvents_SelectionChange);
			((ExplorerEvents_10_Event)explorer).Activate += new ExplorerEvents_10_ActivateEventHandler(explorerEvents_Activate);
			((ExplorerEvents_10_Event)explorer).Close += new ExplorerEvents_10_CloseEventHandler(explorerEvents_Close);
			AddToolbarToExplorer();
		}

		#region Event handlers
		/// <summary>
		/// Called when the selection changed
		/// </summary>
		private void explorerEvents_SelectionChange()
		{
			Connect.logMessage("Selection change detected");
			
			// wait till the previous thread is finished 
			if(m_UpdateThread != null)
			{
				// Waits for the previous update worker, so it is no longer running when
				// newItemList is replaced below.
				m_UpdateThread.Join();
			}
		
			m_UpdateThread = null;
			// clear the new items list and add all mail items from explorer selection
			newItemList = new ArrayList();
			// Only mail items are kept; posts, tasks and any other item types in the selection are
			// skipped.
			foreach (object item in explorer.Selection)
			{
				if (item is MailItem)
				{
					newItemList.Add(item);
				}
			}
			// A single selected task sets the face of the Do Task button from its status.
			if (explorer.Selection.Count == 1 && explorer.Selection[1] is TaskItem)
			{
				// With exactly one item selected, [1] is that item.
				SetTaskStatus((explorer.Selection[1] as TaskItem).Status);
			}

			
			// A new worker each time; the Join above ensures the previous one has finished before
			// this field is overwritten.
			m_UpdateThread = new Thread(new ThreadStart(UpdateItemList));
			m_UpdateThread.Name = "Update";
			m_UpdateThread.Start();
		}
		


		/// <summary>
		/// Runs on the worker thread and clears the list that SelectionChange collected.
		/// </summary>
		private void UpdateItemList()
		{
			
			newItemList=null;
		}
		/// <summary>
		/// Refreshes the bar in every registered explorer by calling each handler's
		/// UpdateToolbarButtons.
		/// </summary>
		public static void ToolbarRegistrationUpdate()
		{
			foreach (ExplorerEventHandler ee in references)
			{
				ee.UpdateToolbarButtons();
			}
		}

		/// <summary>
		/// If the licence state has changed, the old bar is removed first so that
		/// AddToolbarToExplorer, which does nothing while a bar exists, rebuilds it for the new
		/// state; if the state is unchanged, the add only acts when no bar is present.
		/// </summary>
		private void UpdateToolbarButtons()
		{
			if (userLicenseState != _parentConnect.LicenseReg.getLicense())
			{
				userLicenseState = _parentConnect.LicenseReg.getLicense();
				RemoveToolbarFromExplorer();
			}
			AddToolbarToExplorer();
		}

		/// <summary>
		/// Builds the bar only when none exists, so repeated calls from Activate do not add
		/// duplicate buttons.
		/// </summary>
		private void AddToolbarToExplorer()
		{
			explorerButtonLock.WaitOne();
			try
			{
				if (commandBarHandler == null)
				{
					commandBarHandler = new CommandBarHandler(explorer.CommandBars, "GalvotroBar");
					// A valid licence (trial or purchased) gets the working buttons; everyone but a
					// purchaser gets the button that registers a licence.
					if (userLicenseState == LicenseRegistration.LicenseStatus.Trial || userLicenseState == LicenseRegistration.LicenseStatus.Purchased)
					{
						// Supplies the face ID used by the Link Task button.
						OutlookInfo oi = new OutlookInfo();
						commandBarHandler.AddButton("Goto", "Goto"+guid, 0, new _CommandBarButtonEvents_ClickEventHandler(gotoButton_Click));
						commandBarHandler.AddButton("ScratchPad", "ScratchPad"+guid, 0, new _CommandBarButtonEvents_ClickEventHandler(scrpadButton_Click));
						commandBarHandler.AddButton("IM", "IM"+guid, 0, new _CommandBarButtonEvents_ClickEventHandler(imButton_Click));
						commandBarHandler.AddButton("New Post", "NewPost"+guid, 0, new _CommandBarButtonEvents_ClickEventHandler(newPostInFolder_Click));
						commandBarHandler.AddButton("Mail in Folder", "MailInFolder"+guid, 0, new _CommandBarButtonEvents_ClickEventHandler(mailInFolderButton_Click));
						commandBarHandler.AddButton("View Post", "ViewPost"+guid, 0, new _CommandBarButtonEvents_ClickEventHandler(viewPostButton_Click));
						// "TaskLink", not "Task": "Task"+guid is the Do Task button's tag, which SetTaskStatus looks for.
						commandBarHandler.AddButton("Link Task", "TaskLink"+guid, oi.TaskFaceID, new _CommandBarButtonEvents_ClickEventHandler(taskLinkButton_Click));
						commandBarHandler.AddButton("Galvotro", "Galvotro"+guid, 0, new _CommandBarButtonEvents_ClickEventHandler(galvotroButton_Click));
						commandBarHandler.AddButton("Mailstream", "Mailstream"+guid, 0, new _CommandBarButtonEvents_ClickEventHandler(mailstreamButton_Click));
						// Starts with Connect.faceForTask; SetTaskStatus later swaps the face to
						// match the status of the selected task.
						commandBarHandler.AddButton("Do Task", "Task"+guid, Connect.faceForTask, new _CommandBarButtonEvents_ClickEventHandler(doTaskButton_Click));
						vacButton = commandBarHandler.AddButton("Start Vacuum", "Vacuum"+guid, 0, new _CommandBarButtonEvents_ClickEventHandler(doVacuumButton_Click));
						// Shows the vacuum's progress; hidden until a vacuum runs.
						vacProgress = commandBarHandler.AddButton("Working...", "VacProgress"+guid, 0, null);
						vacProgress.Visible = false;
						commandBarHandler.AddButton("Help", "Help"+guid, 0, new _CommandBarButtonEvents_ClickEventHandler(doHelpButton_Click));
					}
					// Combined with the check above: Trial gets the full set plus Register
					// License, Purchased gets the full set only, and any other status gets
					// Register License alone.
					if (userLicenseState != LicenseRegistration.LicenseStatus.Purchased)
					{
						commandBarHandler.AddButton("Register License", "License"+guid, 0, new _CommandBarButtonEvents_ClickEventHandler(licenseRegstry_Click));
					}
				}
			}
			catch (System.Exception e)
			{
				// Failures are only logged; the finally block still releases the mutex, so later
				// add or remove calls are not blocked.
				Connect.logMessage("ExplorerEventHandler.AddToolbarToExplorer: "+e);
			}
			finally
			{
				explorerButtonLock.ReleaseMutex();
			}
		}

		/// <summary>
		/// Deletes the named bar from the explorer and destroys the handler while holding the
		/// mutex, so it cannot interleave with AddToolbarToExplorer.
		/// </summary>
		private void RemoveToolbarFromExplorer()
		{
			explorerButtonLock.WaitOne();
			if (commandBarHandler != null)
			{
				try
				{
					// A failed delete is ignored, so Destroy and the reset to null still run.
					explorer.CommandBars["GalvotroBar"].Delete();
				}
				catch (System.Exception)
				{
				}
				commandBarHandler.Destroy();
				commandBarHandler = null;
			}
			explorerButtonLock.ReleaseMutex();
		}
	
		//button events
		private void gotoButton_Click(CommandBarButton button, ref bool cancel)
		{
			try 
			{
				// Only a single selection is accepted; the item linked to it in the database
				// decides which folder is shown.
				if (explorer.Selection.Count > 1)
					MessageBox.Show("Only one item can be selected for Goto", "Error");
				else 
				{
					object item = Connect.db.LocateItemFromItem(explorer.Selection[1]);
					MAPIFolder parentFolder = Connect.db.GetParentFolderPropertyOf(item);
					// If no parent-folder property is stored for the item, it is passed to
					// GalvotroToolbar.Changed and saved through ItemDatabase, and its folder is
					// then read from the item itself.
					if (parentFolder == null)
					{
						GalvotroToolbar.Changed(item);
						ItemDatabase.SaveOutlookItem(item);
						parentFolder = ItemDatabase.GetParentFolderOf(item);
					}
					// Switching CurrentFolder and then calling Display shows that folder in this
					// window.
					explorer.CurrentFolder = parentFolder;
					explorer.Display();
				}
			}
			catch (System.Exception e)
			{
				Connect.logMessage("Connect.gotoButton_Click: "+e);
			}
		}
		
		private void scrpadButton_Click(CommandBarButton button, ref bool cancel)
		{
			try 
			{
				MAPIFolder folder;
				// New scratch-pad entries are created as post items in the default Notes folder.
				folder = Connect.olNS.GetDefaultFolder(OlDefaultFolders.olFolderNotes);
				if(folder != null) {
					// The user can cancel at this prompt before any item is created.
					if (Connect.AskHtmlQuestionWhileComposing() == false)
						return;
					PostItem item = folder.Items.Add(OlItemType.olPostItem) as PostItem;

					item.Display(false);
				}
			}
			catch (System.Exception)
			{
				// Any exception, including one from Add or Display, produces only this message.
				MessageBox.Show("Unable to create item in ScratchPad", "Galvotro");		
			}
		}
		
		private void imButton_Click(CommandBarButton button, ref bool cancel)
		{
			// Reads a captured IM conversation; a null or empty result means there is nothing to
			// post.
			String readConversation = CaptureImConversation.Read();

			if(readConversation != null && readConversation != "") {
				readConversation.Replace("\r\n", "\n");
				String [] conv = readConversation.Split('\n') ;

				// The post goes into whichever folder the explorer is showing.
				MAPIFolder folder = explorer.CurrentFolder;
				PostItem item = (PostItem)folder.Items.Add(OlItemType.olPostItem);
			
				// Tags the post with PostType "Instant Message" before its body is filled.
				ItemDatabase.SetOutlookProperty(item, "PostType", "Instant Message", true, Type.Missing);
			
				for (int c=2; c<conv.Length; c++) {
					item.Body = item.Body + conv[c] + "\n" ;
				}
				item.Display(false);
			}

		}

		private void newPostInFolder_Click(CommandBarButton button, ref bool cancel)
		{
			if (Connect.AskHtmlQuestionWhileComposing() == false)
				return;
			try 
			{
				MAPIFolder curFolder = explorer.CurrentFolder;
				// A folder whose parent is not another folder is refused before any item is added.
				if (!(curFolder.Parent is MAPIFolder))
				{
					MessageBox.Show("Cannot post to this folder", "Galvotro");
					return;
				}
				PostItem item = (PostItem)curFolder.Items.Add(OlItemType.olPostItem);
				// A freshly added item can already carry an x-galvotro-itemid header. Blanking it
				// keeps the new item from sharing an identity with an existing tracked item.
				String itemguid = ItemDatabase.GetItemHeader(item, "x-galvotro-itemid");
				if (itemguid != null && itemguid.Length > 0)
				{
					Connect.logMessage("NewPostInFolder: found itemid (and deleting) = " + itemguid);
					ItemDatabase.SetItemHeader(item, "x-galvotro-itemid", "");
				}
				item.Display(false);
			}
			catch (System.Exception e) 
			{
				Connect.logMessage("Connect.newPostInFolder_Click: "+e+"\n");
			}
		}

		private void mailInFolderButton_Click(CommandBarButton button, ref bool cancel)
		{
			if (Connect.AskHtmlQuestionWhileComposing() == false)
				return;
			try 
			{
				MAPIFolder curFolder = explorer.CurrentFolder;
				if (!(curFolder.Parent is MAPIFolder))
				{
					MessageBox.Show("Cannot place email in this folder", "Galvotro");
					return;
				}
				// The same x-galvotro-itemid blanking as in newPostInFolder_Click, here for a mail
				// item.
				MailItem item = (MailItem)curFolder.Items.Add(OlItemType.olMailItem);
				String itemguid = ItemDatabase.GetItemHeader(item, "x-galvotro-itemid");
				if (itemguid != null && itemguid.Length > 0)
				{
					Connect.logMessage("mailInFolderButton_Click: found itemid (and deleting) = " + itemguid);
					ItemDatabase.SetItemHeader(item, "x-galvotro-itemid", "");
				}
				// The sent copy of this mail is saved into the current folder instead of the
				// default sent folder.
				item.SaveSentMessageFolder = curFolder;
				item.Display(false);
			}
			catch (System.Exception e) 
			{
				Connect.logMessage("Connect.mailInFolderButton_Click: "+e+"\n");
			}
		}

		private void viewPostButton_Click(CommandBarButton button, ref bool cancel)
		{
			try 
			{
				if (explorer.Selection.Count > 1)
					MessageBox.Show("Only one item can be selected for View", "Error");
				else 
				{
					// Opens the item the database links to the selection; if the result is neither
					// a post nor a mail item, nothing is opened.
					object item = Connect.db.LocateItemFromItem(explorer.Selection[1]);
					if (item is PostItem) {
						(item as PostItem).Display(false);
					}
					else if (item is MailItem) {
						(item as MailItem).Display(false);
					}
				}
			}
			catch (System.Exception e)
			{
				Connect.logMessage("Connect.viewPostButton_Click: "+e);
			}
		}

		private void taskLinkButton_Click(CommandBarButton button, ref bool cancel)
		{
			try 
			{
				if (explorer.Selection.Count > 1) {
					MessageBox.Show("Only one item can be selected for View", "Error");
					return;
				}
				if (Connect.AskHtmlQuestionWhileComposing() == false)
					return;
				object item = explorer.Selection[1];
				// A selected task is swapped for its linked item; any other selection is used as
				// it is.
				if (item is TaskItem) {
					item = Connect.db.LocateItemFromItem(item);			
				}
				if (item != null) {
					// The conversation text must be non-empty before a task can be linked; if it
					// is empty, the user is told how to commit the Subject.
					string subject = ItemDatabase.GetConversation(item);
					if (subject != null && subject != "") {
						// A toolbar bound to the item opens the other linked item for editing.
						GalvotroToolbar tb = new GalvotroToolbar();

						tb.SetItem(item);
						tb.OpenOtherItemForEdit() ;

					} else {
						MessageBox.Show("Galvotro requires a Subject to link a task.  If you have not entered a Subject, enter one now, then click in the text field (Outlook does not save the Subject until you click out of the Subject field.)  Then click \"Link Task\" again.  If you've entered a Subject but have not clicked out of the Subject field, do that now and click \"Link Task\" again.", 
							"Missing Subject", 
							MessageBoxButtons.OK, 
							MessageBoxIcon.Error);
					}
				}
			}
			catch (System.Exception e)
			{
				Connect.logMessage("ExplorerEventHandler.taskLinkButton_Click: "+e);
			}
		}


		private void galvotroButton_Click(CommandBarButton button, ref bool cancel)
		{
			try
			{
				if (explorer.Selection.Count > 1)
					MessageBox.Show("Only one item can be selected for View", "Error");
				else 
				{
					if (Connect.AskHtmlQuestionWhileComposing() == false)
						return;
					object item = explorer.Selection[1];
					MAPIFolder tempFolder = explorer.CurrentFolder;
					// For a task, the linked item and that item's own folder replace the selection
					// and the current folder.
					if (item is TaskItem) {
						item = Connect.db.LocateItemFromItem(item);
						tempFolder = ItemDatabase.GetParentFolderOf(item);
					}
					if (item != null) {
						PostItem poster = null;
						string folderPath = tempFolder.FullFolderPath;
						folderPath = folderPath.ToLower() ;
						// The test is a substring match on the lower-cased full path, so any
						// folder whose path contains "search folders" is redirected to the item's
						// own folder.
						if(folderPath.IndexOf("search folders") >= 0) { //search folder... need initial folder
							tempFolder = ItemDatabase.GetParentFolderOf(item);
						}
						// The new post takes the source item's subject after TrimSubject.
						poster = (PostItem)tempFolder.Items.Add(OlItemType.olPostItem);
						// Any item that is not a post is cast as a mail item.
						if (item is PostItem) {
							poster.Subject = ItemDatabase.TrimSubject((item as PostItem).Subject);
						}
						else {
							poster.Subject = ItemDatabase.TrimSubject((item as MailItem).Subject);
						}
						poster.Display(false);
					}
				}
			}
			catch (System.Exception e)
			{
				Connect.logMessage("ExplorerEventHandler.galvotroButton_Click: "+e);
			}
		}

		private void mailstreamButton_Click(CommandBarButton button, ref bool cancel)
		{
			try
			{
				if (explorer.Selection.Count > 1)
					MessageBox.Show("Only one item can be selected for View", "Error");
				else 
				{
					if (Connect.AskHtmlQuestionWhileComposing() == false)
						return;
					object item = explorer.Selection[1];
					MAPIFolder tempFolder = explorer.CurrentFolder;
					if (item is TaskItem) {
						item = Connect.db.LocateItemFromItem(item);
						tempFolder = ItemDatabase.GetParentFolderOf(item);
					}
					if (item != null) {
						MailItem mail = null;
						string folderPath = tempFolder.FullFolderPath;
						folderPath = folderPath.ToLower() ;
						if(folderPath.IndexOf("search folders") >= 0) { //search folder... need initial folder
							tempFolder = ItemDatabase.GetParentFolderOf(item);
						}
						// Same flow as galvotroButton_Click, but creates a mail item whose sent
						// copy is saved back into the same folder.
						mail = (MailItem)tempFolder.Items.Add(OlItemType.olMailItem);
						if (item is PostItem) {
							mail.Subject = ItemDatabase.TrimSubject((item as PostItem).Subject);
						}
						else {
							mail.Subject = ItemDatabase.TrimSubject((item as MailItem).Subject);
						}
						mail.SaveSentMessageFolder = tempFolder;
						mail.Display(false);
					}
				}
			}
			catch (System.Exception e)
			{
				Connect.logMessage("ExplorerEventHandler.mailstreamButton_Click: "+e);
			}
		}

		private void doTaskButton_Click(CommandBarButton button, ref bool cancel)
		{
			Connect.logMessage("btn_DoTaskClick() Getting active explorer");
		
			// Unlike the other buttons, this also rejects an empty selection, so Selection[1]
			// below always exists.
			if (explorer.Selection.Count != 1) {
				MessageBox.Show("Only one item can be selected for Do Task", "Error");
				return;
			}
			DoTask(explorer.Selection[1]);
		}

		/// <summary>
		/// Looks up the task's "dolink" item and opens it; returns false when there is none, or
		/// when it is neither mail nor post, so the caller can fall back.
		/// </summary>
		public static bool OpenLinkedActionItem(TaskItem task) 
		{
			object doitem = Connect.db.LocateItemFromItem(task, "dolink");
			bool retval = true;
			if (doitem is MailItem) {
				(doitem as MailItem).Display(false);
			}
			else if (doitem is PostItem) {
				(doitem as PostItem).Display(false);
			}
			else {
				retval = false;
			}
			return retval;
		}

		/// <summary>
		/// Builds the action item for a task from its linked mail or post, in the folder stored for
		/// that item. It then records a single dolink association and opens the new item. If there
		/// is no linked item or no stored folder, nothing is done.
		/// </summary>
		public static void CreateNewPostOrEmailForTask(TaskItem task) 
		{
			object item = Connect.db.LocateItemFromItem(task) ;
			Connect.logMessage("DoTask: Located associated message item is " + (item == null ? "null" : "non-null"));

			if(item is PostItem || item is MailItem) {

				Connect.logMessage("DoTask: Non-null post or mail associated message item, processing");
				// determine the folder for the new item
				MAPIFolder folder = Connect.db.GetParentFolderPropertyOf(item);
				if (folder != null) {

					// The source item is closed with save before its subject and body are copied
					// below.
					if (item is PostItem) {
						(item as PostItem).Close(OlInspectorClose.olSave);
					}
					else if (item is MailItem) {
						(item as MailItem).Close(OlInspectorClose.olSave);
					}

					// The task's contact links, used to fill the mail's To line or copied onto the
					// post.
					ArrayList contacts = GalvotroToolbar.GetContactLinks(task);
					object dolink;

					// A task whose subject is exactly "Email" gets a mail item; any other subject
					// gets a post whose PostType comes from that subject.
					if(task.Subject == @"Email") {
						dolink = folder.Items.Add(OlItemType.olMailItem);
						String itemguid = ItemDatabase.GetItemHeader(dolink, "x-galvotro-itemid");
						if (itemguid != null && itemguid.Length > 0)
						{
							Connect.logMessage("DoTask: found itemid on new email (and deleting) = " + itemguid);
							ItemDatabase.SetItemHeader(dolink, "x-galvotro-itemid", "");
						}
						// A failure to copy the subject is logged and does not stop creation.
						try {
							if (item is PostItem) {
								(dolink as MailItem).Subject =  (item as PostItem).Subject;
							} else {
								(dolink as MailItem).Subject =  (item as MailItem).Subject;
							}
						}
						catch (System.Exception) {
							Connect.logMessage("DoTask: unable to copy subject to new email");
						}
						(dolink as MailItem).SaveSentMessageFolder = folder;
						// Contact GUIDs are mapped to a name string for To; any failure here is
						// ignored.
						if (contacts != null) {
							try 
							{
								(dolink as MailItem).To = Connect.db.MapListOfContactGuidsToNameString(contacts);
							}
							catch (System.Exception) 
							{
							}
						}
					} 
					else {
						String postCategory = task.Subject;

						// For example, "Waiting for Reply" becomes PostType "Other", while any
						// other subject is used unchanged.
						if (postCategory == @"Waiting for Reply")
							postCategory = "Other";

						dolink = folder.Items.Add(OlItemType.olPostItem);
						String itemguid = ItemDatabase.GetItemHeader(dolink, "x-galvotro-itemid");
						if (itemguid != null && itemguid.Length != 0)
						{
							Connect.logMessage("DoTask: found itemid on new post(and deleting) = " + itemguid);
							ItemDatabase.SetItemHeader(dolink, "x-galvotro-itemid", "");
						}
						ItemDatabase.SetOutlookProperty(dolink, "PostType", postCategory, true, Type.Missing);

						if (item is PostItem) {
							(dolink as PostItem).Subject =  (item as PostItem).Subject;

							// The original body is read through a Redemption safe item rather than
							// the Outlook object, which avoids Outlook's object-model security
							// prompt; Item is cleared again after the read.
							Redemption.SafePostItem safePost = Connect.getApp().CreateObject("psRedemption.psSafePostItem") as SafePostItem;
							safePost.Item = item;
							(dolink as PostItem).Body = "\n\n-------- Original Post --------\n\n" + safePost.Body;
							safePost.Item = null ;

						}
						else if (item is MailItem) {
							(dolink as PostItem).Subject =  (item as MailItem).Subject;
							Redemption.SafeMailItem safeMail = Connect.getApp().CreateObject("psRedemption.psSafeMailItem") as SafeMailItem;
							safeMail.Item = item;
							(dolink as PostItem).Body = "\n\n-------- Original Post --------\n\n" + safeMail.Body;
							safeMail.Item = null ;
						}
						GalvotroToolbar.SetContactLinks(dolink, contacts);
					}

					//create association between item and task
					Connect.logMessage("DoTask() calling db.GetGuid() for doObject and task");
					// Existing dolinks on both sides are deleted first, so afterwards the new item
					// and the task share exactly one dolink association.
					String dolinkGuid = Connect.db.GetGuid(dolink);
					String taskguid = Connect.db.GetGuid(task);
					Connect.db.DeleteDolinkAssociation(dolinkGuid);
					Connect.db.DeleteDolinkAssociation(taskguid);
					Connect.db.AddItemAssociation(dolinkGuid, taskguid, "dolink");
					if (dolink is MailItem) {
						(dolink as MailItem).Display(false);
					}
					else if (dolink is PostItem) {
						(dolink as PostItem).Display(false);
					}
				}
			}
		}

		/// <summary>
		/// Accepts a task, or a mail or post that is first mapped to its linked task; anything else
		/// does nothing.
		/// </summary>
		public static void DoTask(Object item) 
		{
			if(item is MailItem || item is PostItem) {
				Connect.logMessage("DoTask: Getting task item associated with mail or post");
				item = Connect.db.LocateItemFromItem(item) ;
			}
			TaskItem task = item as TaskItem ;
			if(task != null) {
				Connect.logMessage("DoTask: Found task; determining what to do");
				// By status: Complete opens the linked item, else the task. NotStarted drops the
				// links and creates a new item. InProgress opens the linked item, else the task.
				// Every other status opens the linked item, else creates a new one.
				switch(task.Status) {
					case OlTaskStatus.olTaskComplete: 
						Connect.logMessage("DoTask: task is complete; open the dolink item");
						if (OpenLinkedActionItem(task) == false) {
							task.Display(false);
						}
						break ;
					case OlTaskStatus.olTaskNotStarted:
						Connect.logMessage("DoTask: task not started: delete links and create new do item"); 
						// Old dolinks are cleared before the new action item is built.
						Connect.db.DeleteDolinkAssociation(task);
						ExplorerEventHandler.CreateNewPostOrEmailForTask(task);
						break;
					default:
						Connect.logMessage("DoTask: creating new post/mail for task");
					
						if (OpenLinkedActionItem(task) == false) {
							if( task.Status == OlTaskStatus.olTaskInProgress ) {
								task.Display(false);
							} else {
								Connect.db.DeleteDolinkAssociation(task);
								ExplorerEventHandler.CreateNewPostOrEmailForTask(task);
							}
						}
						break;
				}
			}
		}

		/// <summary>
		/// Follows two links, from the action item back to its task through "dolink" and from the
		/// task to its mail or post, and opens the result.
		/// </summary>
		public static void DoBackPost(object item)
		{
			if (item != null) {
				item = Connect.db.LocateItemFromItem(item, "dolink");
			}
			if (item != null) {
				item = Connect.db.LocateItemFromItem(item);
			}
			if(item is MailItem) 
			{
				(item as MailItem).Display(false);
			}
			else if (item is PostItem)
			{
				(item as PostItem).Display(false);
			}
		}

		/// <summary>
		/// Follows one "dolink" hop back to the task and opens it if one is found.
		/// </summary>
		public static void DoBackTask(object item)
		{
			if (item != null) {
				item = Connect.db.LocateItemFromItem(item, "dolink");
			}
			if(item is TaskItem) 
			{
				(item as TaskItem).Display(false);
			}
		}

		/// <summary>
		/// Progress callback from ManualVacuum: a string updates the progress caption, and null
		/// means done. On null it shows "Complete" for 500 ms, on whichever thread raised the
		/// callback, then resets the button and hides the progress display.
		/// </summary>
		private void vacuumStopEvent(String str)
		{
			if (str == null) {
				vacProgress.Caption = "Complete";
				System.Threading.Thread.Sleep(500);
				vacButton.Caption = "Start Vacuum";
				vacProgress.Visible = false;
			}
			else {
				vacProgress.Caption = str;
			}
		}
		
		private void doVacuumButton_Click(CommandBarButton button, ref bool cancel)
		{
			vacButton.Caption = "Stop Vacuum";
			vacProgress.Caption = "Working...";
			vacProgress.Visible = true;
			// Starts the vacuum and passes vacuumStopEvent to receive progress and completion.
			Connect.db.ManualVacuum(new ItemDatabase.NotifyEvent(vacuumStopEvent));
		}

		private void doHelpButton_Click(CommandBarButton button, ref bool cancel)
		{
			try 
			{
				// A throwaway Control serves as the parent for Help.ShowHelp.
				Control tempForm = new Control();
				Help.ShowHelp(tempForm, Connect.myExecutablePath + galvotroHelpFile);
			}
			catch (System.Exception)
			{
				// Any failure to open the help file falls back to a plain message box.
				MessageBox.Show("Help information goes here");		
			}
		}

		private void licenseRegstry_Click(CommandBarButton button, ref bool cancel)
		{
			m_LicenseDialog = new LicenseKeyUserControlHost(_parentConnect);
			// Shows the licence dialog modally with the parent Connect.
			m_LicenseDialog.ShowDialog();
		}

		private void doTestButton_Click(CommandBarButton button, ref bool cancel) 
		{
		}



	#endregion
		private void explorerEvents_Activate()
		{
			// Each activation rechecks the licence and rebuilds the bar if needed.
			UpdateToolbarButtons();
		}

		private void explorerEvents_Close()
		{
			// After the bar is removed, all three events are unhooked and the handler leaves the
			// shared list, so ToolbarRegistrationUpdate no longer reaches it.
			RemoveToolbarFromExplorer();
			((ExplorerEvents_10_Event)explorer).SelectionChange -= new ExplorerEvents_10_SelectionChangeEventHandler(explorerEvents_SelectionChange);
			((ExplorerEvents_10_Event)explorer).Activate -= new ExplorerEvents_10_ActivateEventHandler(explorerEvents_Activate);
			((ExplorerEvents_10_Event)explorer).Close -= new ExplorerEvents_10_CloseEventHandler(explorerEvents_Close);
			references.Remove(this);
		}

		
		/// <summary>
		/// Change the icon to be shown when the current explorer has selected a task item.
		/// </summary>
		private void SetTaskStatus(OlTaskStatus taskStatus)
		{
			// Nothing changes when there is no bar, or no Do Task button, as in an unlicensed bar.
			if (commandBarHandler == null)
				return;
			// Found by the tag "Task"+guid set in AddToolbarToExplorer.
			CommandBarButton taskButton = commandBarHandler.FindControl(MsoControlType.msoControlButton, "Task"+guid) as CommandBarButton;
			if (taskButton == null)
			{
				return;
			}
			switch (taskStatus)
			{
				case OlTaskStatus.olTaskComplete:
					taskButton.FaceId = Connect.faceForComplete; break;
				case OlTaskStatus.olTaskDeferred:
					taskButton.FaceId = Connect.faceForDeferred; break;
				case OlTaskStatus.olTaskInProgress:
					taskButton.FaceId = Connect.faceForInProgress; break;
				case OlTaskStatus.olTaskNotStarted:
					taskButton.FaceId = Connect.faceForNotStarted; break;
				case OlTaskStatus.olTaskWaiting:
					taskButton.FaceId = Connect.faceForWaiting; break;
				// Any status not listed above leaves the current face unchanged.
				default:
					break;
			}
		}

	}
}
