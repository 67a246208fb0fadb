using System;
using System.Collections;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Outlook = Microsoft.Office.Interop.Outlook;
using System.Reflection;
using System.Runtime.InteropServices;
using Redemption;

namespace Galvotro {
	/// <summary>
	/// This class contains all operations to be done when a Galvotro item window is opened
	/// </summary>
	public partial class GalvotroToolbar : IDisposable {
		/// <summary>
		/// Returns the stored Item; null when SetItem was given an object that is not an Outlook
		/// item with item events.
		/// </summary>
		public object GetItem( ) {
			return Item;
		}

		public void SetItem( object item ) {
			// The "as" cast leaves Item null for objects that do not expose ItemEvents_Event, so
			// every caller must tolerate a null Item.
			Item = item as Outlook.ItemEvents_Event;
		}

		protected Outlook.ItemEvents_Event Item = null;  // The Outlook object within the inspector window, which is either a PostItem or TaskItem

		private Outlook.Inspector inspector = null; // The Outlook inspector object for the opened Post or Task

		// Instantiate Post Type and Post Task dropdown toolbars
		private PostTypeToolbar postTypeToolbar = null;
		private PostTaskToolbar postTaskToolbar = null;
		private TaskToolbar taskToolbar = null;

		private static ArrayList toolbarsInUse;

		/// <summary>
		/// The dir argument is not used; only the list of toolbars in use is reset, and any
		/// toolbars already in it are dropped.
		/// </summary>
		public static void Initialize( string dir ) {
			toolbarsInUse = new ArrayList( );
		}

		/// <summary>
		/// Releases the list of toolbars in use
		/// </summary>
		public static void Shutdown( ) {
			toolbarsInUse = null;
		}

		/// <summary>
		/// Loads contacts and post type from Outlook into the post type toolbar, so it does nothing
		/// for mail or task windows, which have no post type toolbar.
		/// </summary>
		public void LoadItemProperties( ) {
			Connect.logMessage( "+++LoadItemProperties() entry" );
			try {
				if ((Item is Outlook.PostItem) ||
					(Item is Outlook.MailItem)) {

					if (postTypeToolbar != null) {
						Connect.logMessage( "LoadItemProperties() calling GetOutlookProperty() for posttypeToolbar Contacts and PostType" );
						postTypeToolbar.Contacts = GalvotroToolbar.GetContactLinks(Item);
						// Cleared after loading so SaveItemProperties only rewrites the links when
						// the user edits the contacts.
						postTypeToolbar.contactsChanged = false; // By definition they haven't changed from Outlook

						if ( Item is Outlook.PostItem ) {
							string s = ItemDatabase.GetOutlookProperty( Item, "PostType" ) as string;
							Connect.logMessage( "Initializing Post Type to '" + s + "'" );
							// A post with no stored PostType starts as "Call"; a null result from
							// the property lookup is passed through unchanged.
							if (s == "")
								s = "Call";
							postTypeToolbar.PostType = s;
						}
					}
				} else if (Item is Outlook.AppointmentItem) {
					// Don't do anything here at the moment...
				} 
			}
			catch (System.Exception e) {
				Connect.logMessage("GalvotroToolbar.LoadItemProperties: " + e.ToString());
			}

			Connect.logMessage( "---LoadItemProperties() exit" );
		}

		/// <summary>
		/// In charge of creating the toolbar , as requested by the Connect module for every inspector
		/// </summary>
		/// <param name="inspector">The inspector which will own this toolbar</param>
		/// <returns>A handle to the toolbar created</returns>
		public static GalvotroToolbar Factory( Outlook.Inspector inspector ) {
			
			// Returns null for appointments and any other item type, so callers must handle a null
			// toolbar.
			Connect.logMessage( "+++Factory entry" );

			// Create a GalvotroToolbar for this inspector if it is a PostItem, a MailItem or a TaskItem

			GalvotroToolbar galvotroToolbar = null;

			// One GUID is shared by all sub-toolbars of this window, which ties them to this one
			// inspector instance.
			string instanceGuid = System.Guid.NewGuid( ).ToString( );
			
			// A toolbar for a PostItem
			if (inspector.CurrentItem is Outlook.PostItem) {
				Connect.logMessage("Factory: creating GalvotroToolbar for PostItem");
				galvotroToolbar = new GalvotroToolbar( );
				// Posts get both the post type and the post task toolbars, mail gets only the task
				// toolbar, and tasks get only the task toolbar variant.
				galvotroToolbar.postTypeToolbar = new PostTypeToolbar( instanceGuid );
				galvotroToolbar.postTaskToolbar = new PostTaskToolbar( instanceGuid );

				Connect.logMessage("Factory: GalvotroToolbar is created");
			}
				// A toolbar for a MailItem
			else if (inspector.CurrentItem is Outlook.MailItem) {
				galvotroToolbar = new GalvotroToolbar( );
				galvotroToolbar.postTaskToolbar = new PostTaskToolbar( instanceGuid );
			}
				// No toolbar for an AppointmentItem
			else if (inspector.CurrentItem is Outlook.AppointmentItem) {
			}
				// A toolbar for a TaskItem
			else if (inspector.CurrentItem is Outlook.TaskItem) {
				galvotroToolbar = new GalvotroToolbar( );
				galvotroToolbar.taskToolbar = new TaskToolbar( instanceGuid );
			}

			Connect.logMessage("---Factory exit, returning " + ((galvotroToolbar == null) ? "null" : "nonnull") + " toolbar" );

			// Return a reference to this object
			return galvotroToolbar;
		}

		/// <summary>
		/// This is the default constructor, called by the Factory
		/// </summary>
		public GalvotroToolbar( ) {
		}

		/// <summary>
		/// Attaches this toolbar to its inspector: hooks the item's events and puts up the sub-toolbars
		/// </summary>
		/// <param name="inspector">The inspector which will own this toolbar</param>
		public void Add( Outlook.Inspector inspector ) {
			Connect.logMessage( "+++GalvotroToolbar.Add() entry" );
			this.inspector = inspector;
			SetItem( inspector.CurrentItem );

			if (Item != null) {
				Item.Open += new Outlook.ItemEvents_OpenEventHandler( Item_Open );
				Item.Write += new Outlook.ItemEvents_WriteEventHandler( Item_Write );
				Item.Close += new Outlook.ItemEvents_CloseEventHandler( Item_Close );
				Item.BeforeCheckNames += new Outlook.ItemEvents_BeforeCheckNamesEventHandler( Item_BeforeCheckNames );
				Item.Send += new Outlook.ItemEvents_SendEventHandler( Item_Send );
			}

			if (postTypeToolbar != null)
				postTypeToolbar.Add( inspector, this );
			if (postTaskToolbar != null)
				postTaskToolbar.Add( inspector, this );
			if (taskToolbar != null)
				taskToolbar.Add( inspector, this );

			toolbarsInUse.Add( this );
			Connect.logMessage( "---GalvotroToolbar.Add() exit" );
		}

		/// <summary>
		/// Undoes Add: unhooks the item's events, disposes the sub-toolbars and stops tracking this toolbar
		/// </summary>
		public void Dispose( ) {
			Connect.logMessage( "+++GalvotroToolbar.Dispose() entry" );
			if (Item != null) {
				Item.Open -= new Outlook.ItemEvents_OpenEventHandler( Item_Open );
				Item.Write -= new Outlook.ItemEvents_WriteEventHandler( Item_Write );
				Item.Close -= new Outlook.ItemEvents_CloseEventHandler( Item_Close );
				Item.BeforeCheckNames -= new Outlook.ItemEvents_BeforeCheckNamesEventHandler( Item_BeforeCheckNames );
				Item.Send -= new Outlook.ItemEvents_SendEventHandler( Item_Send );
			}

			if (postTypeToolbar != null) {
				postTypeToolbar.Dispose( );
				postTypeToolbar = null;
			}
			if (postTaskToolbar != null) {
				postTaskToolbar.Dispose( );
				postTaskToolbar = null;
			}
			if (taskToolbar != null) {
				taskToolbar.Dispose( );
				taskToolbar = null;
			}

			if (toolbarsInUse != null)
				toolbarsInUse.Remove( this );
			Item = null;
			inspector = null;
			Connect.logMessage( "---GalvotroToolbar.Dispose() exit" );
		}

		/// <summary>
		/// Called by Outlook when a Post is opened and displayed
		/// </summary>
		/// <param name="Cancel">Whether or not the open process was cancelled</param>
		private void Item_Open( ref bool Cancel ) {
			Connect.logMessage( "" );
			Connect.logMessage( "+++Item_Open entry" );

			try {
				// Open can fire before SetItem has been called, in which case Item is still null
				// and nothing is loaded.
				if( Item != null ) {
					LoadItemProperties( );
				}
			} catch( System.Exception ex ) {
				// Errors are shown to the user here, while the other handlers only log them.
				MessageBox.Show( ex.ToString( ), "GalvotroToolbar.Item_Open" );
			}

			Connect.logMessage( "---Item_Open exit" );
			Connect.logMessage( "" );
		}

		/// <summary>
		/// Called by Outlook before it checks to see if names in To, Cc, and Bcc are correct or not, so we can do any necessary save of Galvotro properties
		/// </summary>
		/// <param name="Cancel">Whether or not the BeforeCheckNames process was cancelled</param>
		private void Item_BeforeCheckNames( ref bool Cancel ) {
			Connect.logMessage( "Item_BeforeCheckNames() calling SaveItemProperties(), Cancel = " + (Cancel ? "True" : "False") );
			// Properties are saved before Outlook resolves recipient names, so they are current
			// before a send.
			SaveItemProperties( );
		}

		/// <summary>
		/// Called by Outlook when a Post is sent
		/// </summary>
		/// <param name="Cancel">Whether or not the send process was cancelled</param>
		private void Item_Send( ref bool Cancel ) {
		}

		private bool inItemWrite = false;
		private bool itemWasWritten = false;

		/// <summary>
		/// Called by Outlook when a Post is saved, so we can do any necessary save of Galvotro properties
		/// </summary>
		/// <param name="Cancel">Whether or not the write process was cancelled</param>
		private void Item_Write( ref bool Cancel ) {
			Connect.logMessage( "" );
			Connect.logMessage( "+++Item_Write entry" );

			// Prevent beginning an Item_Write by reentrancy
			if (!inItemWrite) {
				inItemWrite = true;

				// Save Post Properties the first time this gets called after this Item is loaded...
				if (!itemWasWritten) {
					Connect.logMessage( "Item_Write() calling SaveItemProperties(), Cancel = " + (Cancel ? "True" : "False") );
					SaveItemProperties( );

					// Only way to know when a new saved Task has been created...
					if ((Item is Outlook.TaskItem) &&
						(PostTaskToolbar.tasksBeingCreated != null)) {
						// Clean up the tasks that are being created to see if there aren't any left
						string guid = Connect.db.GetGuidWithoutUpdating( Item );
						if (PostTaskToolbar.tasksBeingCreated.Contains( guid ))
							PostTaskToolbar.tasksBeingCreated.Remove( guid );
					}
				}
				itemWasWritten = true;
				inItemWrite = false;
			}

			Connect.logMessage( "---Item_Write exit" );
		}

		/// <summary>
		/// Called when the user attempts to close the Post window - saves the item properties and discards any task still being created
		/// </summary>
		/// <param name="Cancel">Whether or not the process is to be cancelled</param>
		private void Item_Close( ref bool Cancel ) {
			Connect.logMessage( "" );
			Connect.logMessage( "+++Item_Close(" + (Cancel ? "true" : "false") + ") entry" );

			try {
				// When another handler has already cancelled the close, nothing is saved or
				// disposed.
				if ( !Cancel ) {

					SaveItemProperties( );

					try {
						if (postTaskToolbar != null &&
							postTaskToolbar.TaskBeingCreated  is Outlook.TaskItem ) {
							// Clean up the tasks that are being created to see if there aren't any left
							string guid = Connect.db.GetGuidWithoutUpdating( postTaskToolbar.TaskBeingCreated );
							// A task still on the pending list was never saved by its own window,
							// so closing the post deletes it instead of leaving an empty task
							// behind.
							if (PostTaskToolbar.tasksBeingCreated.Contains( guid )) {
								PostTaskToolbar.tasksBeingCreated.Remove( guid );
								(postTaskToolbar.TaskBeingCreated as Outlook.TaskItem).Delete( );
								Connect.ReleaseComObject( postTaskToolbar.TaskBeingCreated, "TaskBeingCreated" );
								postTaskToolbar.TaskBeingCreated = null;
							}
						}
						// The toolbar is disposed only after a close that was not cancelled, and
						// the pending task is cleaned up before that.
						Dispose( );
					} catch (System.Exception ex) {
						Connect.logMessage("GalvotroToolbar.Item_Close: " + ex.ToString( ));
					}
				}
			} catch (System.Exception ex) {
				Connect.logMessage("GalvotroToolbar.Item_Close(in CheckIfSaved): " + ex.ToString( ));
			}

			Connect.logMessage( "---Item_Close(" + (Cancel ? "true" : "false") + ") exit" );
		}

		/// <summary>
		/// Checks to see if we should save the current Post or not...
		/// </summary>
		/// <returns>Whether or not saving has been taken care of, so that any further save prompting should be suppressed</returns>
		private bool CheckIfSaved( ) {
			// Stays true unless the user picks Cancel, and an exception also leaves it true so
			// that closing is not blocked.
			bool done = true;

			try {
				if (Item is Outlook.TaskItem) {
					if (!(Item as Outlook.TaskItem).Saved) {
						// Choosing No closes the window and discards the changes, so no second
						// prompt follows.
						switch (AskIfSaveChanges( )) {
							case DialogResult.Yes:
								(Item as Outlook.TaskItem).Save( );
								break;
							case DialogResult.No:
								(Item as Outlook.TaskItem).Close( Outlook.OlInspectorClose.olDiscard );
								break;
							case DialogResult.Cancel:
								done = false;
								break;
						}
					}
				} else if (Item is Outlook.PostItem) {
					if (!(Item as Outlook.PostItem).Saved) {
						switch (AskIfSaveChanges( )) {
							case DialogResult.Yes:
								(Item as Outlook.PostItem).Save( );
								break;
							case DialogResult.No:
								(Item as Outlook.PostItem).Close( Outlook.OlInspectorClose.olDiscard );
								break;
							case DialogResult.Cancel:
								done = false;
								break;
						}
					}
				} else if (Item is Outlook.MailItem) {
					try {
						if (!(Item as Outlook.MailItem).Saved) {
							switch (AskIfSaveChanges( )) {
								case DialogResult.Yes:
									(Item as Outlook.MailItem).Save( );
									break;
								case DialogResult.No:
									(Item as Outlook.MailItem).Close( Outlook.OlInspectorClose.olDiscard );
									break;
								case DialogResult.Cancel:
									done = false;
									break;
							}
						}
					} catch (System.Exception ex) {
						Connect.logMessage("GalvotroToolbar.CheckIfSaved: " + ex.ToString());
					}
				} else if (Item is Outlook.AppointmentItem) {
					if (!(Item as Outlook.AppointmentItem).Saved) {
						switch (AskIfSaveChanges( )) {
							case DialogResult.Yes:
								(Item as Outlook.AppointmentItem).Save( );
								break;
							case DialogResult.No:
								(Item as Outlook.AppointmentItem).Close( Outlook.OlInspectorClose.olDiscard );
								break;
							case DialogResult.Cancel:
								done = false;
								break;
						}
					}
				}
			} catch (System.Exception ex) {
				Connect.logMessage("GalvotroToolbar.CheckIfSaved(2): " + ex.ToString());
			}

			return done;
		}

		/// <summary>
		/// Saving a Post could have a problem if it isn't saved, so confirm if the user wants to save the changes or not...
		/// </summary>
		/// <returns>The user's answer</returns>
		private DialogResult AskIfSaveChanges( ) {
			return MessageBox.Show(
					"Do you want to save changes?",
					"Galvotro",
					MessageBoxButtons.YesNoCancel,
					MessageBoxIcon.Warning);
		}

		/// <summary>
		/// Marks the item as changed by touching its subject
		/// </summary>
		public void Changed( ) {
			Changed( Item );
		}

		/// <summary>
		/// Setting the subject to a different value and then back makes Outlook mark the item as
		/// changed without leaving any visible edit. For example, "Call" becomes "Callx" and then
		/// "Call" again.
		/// </summary>
		public static void Changed( Object item ) {
			if (item is Outlook.PostItem) {
				string s = (item as Outlook.PostItem).Subject;
				((Outlook.PostItem) item).Subject = s + "x";
				((Outlook.PostItem) item).Subject = s;
			} else if (item is Outlook.TaskItem) {
				string s = (item as Outlook.TaskItem).Subject;
				((Outlook.TaskItem) item).Subject = s + "x";
				((Outlook.TaskItem) item).Subject = s;
			} else if (item is Outlook.MailItem) {
				string s = (item as Outlook.MailItem).Subject;
				((Outlook.MailItem) item).Subject = s + "x";
				((Outlook.MailItem) item).Subject = s;
			}
		}

		/// <summary>
		/// Gets the task associated with the given Post and comes back with whether or not the Task was created
		/// </summary>
		/// <param name="bCreated">Set to true if the Task had to be created</param>
		/// <returns>The Task that is associated with this Post</returns>
		public object GetAssociatedTaskOrAppointment( ref bool bCreated ) {
			return GetAssociatedTaskOrAppointment( false, ref bCreated );
		}

		/// <summary>
		/// Gets the task associated with the given Post, and comes back with whether or not the Task had to be created or not
		/// </summary>
		/// <param name="force">Whether to create a new Task without looking up an existing one</param>
		/// <param name="bCreated">Set to true if the Task had to be created</param>
		/// <returns>The Task that is associated with this Post</returns>
		public object GetAssociatedTaskOrAppointment( bool force, ref bool bCreated ) {

			// The database lock is held from the lookup through the creation and linking, so two
			// callers cannot each create a task for the same post. The finally releases it when an
			// exception is thrown.
			Connect.db.LockDatabase( );
			object linkedTask;
			try {
				// When force is true the lookup is skipped, so an extra task is created even if one is
				// already linked.
				linkedTask = force ? null : Connect.db.LocateItemFromItem( Item );

				// A task is never linked to itself; when Item is a task, the lookup result, possibly
				// null, is returned as it is.
				if ( ( linkedTask == null ) && ! ( Item is Outlook.TaskItem ) ) {
					linkedTask = Connect.getApp().CreateItem( Outlook.OlItemType.olTaskItem );

					string parentFolderName = ItemDatabase.GetParentFolderNameOf( Item );

					bool saved = ItemDatabase.IsItemSaved( Item );
					if (!saved) {
						// The post must be saved before it can be linked, so an unsaved post is saved
						// here first.
						ItemDatabase.SaveOutlookItem( Item );
						saved = true;
					}

					// Items in Drafts or Outbox are never linked. The new task is still returned, but
					// it is unsaved and bCreated stays false.
					if (saved &&
						(parentFolderName.IndexOf("Drafts")==-1 &&
						 parentFolderName.IndexOf("Outbox")==-1) )	{

						// Flag this Post as now associated with a Task
						Connect.db.SetProperty( Item, "Categories", "Galvotro Task" );

						Connect.db.AddItemAssociation( linkedTask, Item, "tasklink" );
						// The dolink association is removed right after the tasklink is added, so the
						// task carries only the tasklink to this post.
						Connect.db.DeleteDolinkAssociation( linkedTask );

						Outlook.MAPIFolder parentFolderProperty = Connect.db.GetParentFolderPropertyOf( Item );
						// Falls back to the item's real parent folder when no folder property has been
						// stored.
						if (parentFolderProperty == null)
							parentFolderProperty = ItemDatabase.GetParentFolderOf( Item );

						if (parentFolderProperty != null)
							ItemDatabase.SetOutlookProperty(linkedTask, "PostFolder", parentFolderProperty.Name, true, Type.Missing );

						// Both items are marked changed so that Outlook saves the new links and
						// properties.
						Changed( linkedTask );
						this.Changed( );

						bCreated = true;

						FolderEventHandler.ProcessImmediateFolderEvent( Item );
						FolderEventHandler.ProcessImmediateFolderEvent( linkedTask );
					}
				}
			} finally {
				Connect.db.UnlockDatabase( );
			}

			return linkedTask;
		}

		/// <summary>
		/// Saves the Post/modifies the properties of the Post object, based on the UI
		/// </summary>
		public void SaveItemProperties( ) {
			FolderEventHandler.LockFolderCleanup( );
			try {
				// Before any saving can happen, need to generate the GUID
				Connect.logMessage("SaveItemProperties() calling db.GetGuid()" );
				// Creating the GUID first is required because the Galvotro properties are keyed to
				// it.
				Connect.db.GetGuid( Item );

				// Once the GUID has been generated, it's safe to save Galvotro properties
				if (postTypeToolbar != null) {
					ItemDatabase.SetOutlookProperty(Item, "PostType", postTypeToolbar.PostType, true, Type.Missing);
					// Contact links are rewritten only when the user changed them, which avoids
					// needless rewrites of the Links collection.
					if (postTypeToolbar.contactsChanged) {
						SetContactLinks( Item, postTypeToolbar.Contacts );
					}
				} else if (Item is Outlook.MailItem)
					Connect.db.SetProperty(Item, "PostType", "Email");

			} catch (System.Exception e) {
				Connect.logMessage("SaveItemProperties: " + e.ToString());
			} finally {
				// The folder cleanup lock is always released, even when the save throws.
				FolderEventHandler.UnlockFolderCleanup( );
			}
		}

		/// <summary>
		/// Saves the item
		/// </summary>
		public void SaveAndExit( ) {

			ItemDatabase.SaveOutlookItem( Item, true );
		}

        /// <summary>
        /// Displays an inspector for the given item
        /// </summary>
        /// <param name="item">The appointment, task, post or mail item to display</param>
        public static void OpenInspectorForItem( Object item ) {			
			if (item as Outlook.AppointmentItem != null) {
				(item as Outlook.AppointmentItem).Display(false);
			} else if (item as Outlook.TaskItem != null) {
				(item as Outlook.TaskItem).Display(false);
			} else if (item as Outlook.PostItem != null) {
				(item as Outlook.PostItem).Display(false);
			} else if (item as Outlook.MailItem != null) {
				(item as Outlook.MailItem).Display( false );
			}
		}




		/// <summary>
		/// Handles opening an inspector for the Task associated with this Post
		/// </summary>
		/// <returns>The Task if it was newly created, otherwise null</returns>
		public object OpenOtherItemForEdit( ) {
			return OpenOtherItemForEdit( false );
		}

		public object OpenOtherItemForEditForced( ) {
			return OpenOtherItemForEdit( true );
		}

		public object OpenOtherItemForEdit( bool force ) {
			bool bCreated = false;
			// The wait cursor is shown only while the task is found or created and its window
			// opened.
			Cursor originalCursor = Cursor.Current;
			Cursor.Current = Cursors.WaitCursor;
			object item = GetAssociatedTaskOrAppointment( force, ref bCreated );

			OpenInspectorForItem( item );
			Cursor.Current = originalCursor;

			Connect.db.GetGuid( item );
			// The new or existing task is given the same conversation topic as the post.
			Connect.db.AddConversationTopic( item, ItemDatabase.GetConversation( Item ) );

			if (Connect.gbTrackItemImportance) {
				if (bCreated && (Item is Outlook.PostItem))
					(Item as Outlook.PostItem).Importance = Outlook.OlImportance.olImportanceHigh;
			}

			// Returns null when an existing task was opened; the task object is returned only when
			// it was newly created.
			if (!bCreated) {
				return null;
			}

			return item;
		}

		public static void SetContactLinks( object item, ArrayList contactguids ) {
			// A null list leaves the existing links untouched, while an empty list removes them
			// all.
			if (contactguids == null)
				return;

			if (item is Outlook.PostItem) {
				// Links are removed from index 1 each time because the Outlook collection is
				// 1-based and shrinks after every removal.
				while ((item as Outlook.PostItem).Links.Count != 0)
					(item as Outlook.PostItem).Links.Remove( 1 );

				foreach (string guid in contactguids) {
					Outlook.ContactItem ci = Connect.db.MapContactGuidToContact( guid );
					// Contact GUIDs with no matching contact are skipped. A GUID repeated in the
					// list would make Links.Add fail.
					if (ci != null) {
						// Can't add dup'd links - will fail
						(item as Outlook.PostItem).Links.Add( ci );
					}
				}

				// Also set the "Contacts" property list - will be redundant, but is portable
				Connect.db.SetPropertyList( item, "Contacts", contactguids );
			} else if (item is Outlook.MailItem) {
				while ((item as Outlook.MailItem).Links.Count != 0)
					(item as Outlook.MailItem).Links.Remove( 1 );

				foreach (string guid in contactguids) {
					Outlook.ContactItem ci = Connect.db.MapContactGuidToContact( guid );
					if (ci != null) {
						(item as Outlook.MailItem).Links.Add( ci );
					}
				}

				// Also set the "Contacts" property list - will be redundant, but is portable
				Connect.db.SetPropertyList( item, "Contacts", contactguids );
			} else if (item is Outlook.TaskItem) {
				// For tasks only the Links collection is written, and no "Contacts" property list
				// is stored.
				while ((item as Outlook.TaskItem).Links.Count != 0)
					(item as Outlook.TaskItem).Links.Remove( 1 );

				foreach (string guid in contactguids) {
					Outlook.ContactItem ci = Connect.db.MapContactGuidToContact( guid );
					if (ci != null) {
						(item as Outlook.TaskItem).Links.Add( ci );
					}
				}
			}
		}

		public static ArrayList GetContactLinks( object item ) {
			// Returns null when the item has no links or is not a post or task, including mail, so
			// callers must check for null.
			ArrayList res = null;

			Connect.logMessage( "GetContactLinks: for " + ItemDatabase.GetItemType(item) );

			if (item is Outlook.PostItem) {
				if ((item as Outlook.PostItem).Links.Count != 0) {
					res = new ArrayList( );
					Connect.logMessage( "GetContactLinks: count = " + (item as Outlook.PostItem).Links.Count );
					// If enumeration throws partway through, the GUIDs collected up to that point
					// are still returned.
					try {
						foreach (Outlook.Link link in (item as Outlook.PostItem).Links) {
							Outlook.ContactItem ci = link.Item as Outlook.ContactItem;
							if (ci != null) {
								res.Add( Connect.db.GetGuid( ci ) );
							}
						}
					} catch (System.Exception e) {
						Connect.logMessage( "GetContactLinks: Exception: " + e.Message );
					}
				} else
					Connect.logMessage( "GetContactLinks: no contacts in Links for Post" );
			} else if (item is Outlook.TaskItem) {
				if ((item as Outlook.TaskItem).Links.Count != 0) {
					res = new ArrayList( );
					Connect.logMessage( "GetContactLinks: count = " + (item as Outlook.TaskItem).Links.Count );
					try {
						foreach (Outlook.Link link in (item as Outlook.TaskItem).Links) {
							Outlook.ContactItem ci = link.Item as Outlook.ContactItem;
							if (ci != null) {
								res.Add( Connect.db.GetGuid( ci ) );
							}
						}
					} catch (System.Exception e) {
						Connect.logMessage( "GetContactLinks: Exception: " + e.Message );
					}
				} else
					Connect.logMessage( "GetContactLinks: no contacts in Links for Task" );
			} else {
				Connect.logMessage( "GetContactsLinks: not a Task!!" );
			}

			return res;
		}
    }
}
