using System;
using System.Collections;
using System.Threading;
using Microsoft.Office.Interop.Outlook;

namespace Galvotro
{
	/// <summary>
	/// Watches every folder for items added or changed and keeps the database true for each item
	/// that has a guid: its ParentFolder, its deletion, the SetComplete mark left by Post Done, and
	/// the pending map of a mail on its way out. Events are queued and worked off by the
	/// "FolderEvents" thread, or at once by ProcessFolderTrackingQueue.
	/// </summary>
	public static class FolderEventHandler
	{
		// held by the worker while it processes, and by callers that must not overlap it
		private static Mutex cleanupLock = new Mutex();
		// ProcessItemData waiting to be processed, oldest first; also the lock for itself
		private static ArrayList queue = new ArrayList();
		// the hooked FolderItems, kept so their Items objects stay hooked
		private static ArrayList hookedFolders = new ArrayList();
		private static AutoResetEvent queueSignal = new AutoResetEvent(false);
		private static Thread worker = null;
		private static volatile bool running = false;

		/// <summary>
		/// The Items of one folder with its ItemAdd and ItemChange hooked.
		/// </summary>
		private class FolderItems
		{
			public MAPIFolder folder;
			public Items items;

			public FolderItems(MAPIFolder folder)
			{
				this.folder = folder;
				items = folder.Items;
				items.ItemAdd += new ItemsEvents_ItemAddEventHandler(Items_ItemAdd);
				items.ItemChange += new ItemsEvents_ItemChangeEventHandler(Items_ItemChange);
			}

			public void Unhook()
			{
				items.ItemAdd -= new ItemsEvents_ItemAddEventHandler(Items_ItemAdd);
				items.ItemChange -= new ItemsEvents_ItemChangeEventHandler(Items_ItemChange);
			}

			private void Items_ItemAdd(object item)
			{
				Enqueue("ItemAdd", item, folder);
			}

			private void Items_ItemChange(object item)
			{
				Enqueue("ItemChange", item, folder);
			}
		}

		public static void Initialize()
		{
			running = true;
			worker = new Thread(new ThreadStart(WorkOffQueue));
			worker.Name = "FolderEvents";
			worker.IsBackground = true;
			worker.Start();
		}

		public static void LockFolderCleanup()
		{
			cleanupLock.WaitOne();
		}

		public static void UnlockFolderCleanup()
		{
			cleanupLock.ReleaseMutex();
		}

		/// <summary>
		/// Hooks the folder and its subfolders, and watches the replies and forwards of their items.
		/// </summary>
		public static void AddEventsForFoldersAndItems(MAPIFolder folder)
		{
			try
			{
				FolderItems hooked = new FolderItems(folder);
				lock (hookedFolders)
				{
					hookedFolders.Add(hooked);
				}
				foreach (object item in hooked.items)
				{
					ItemEventHandler.AddItemEventHandler(item);
				}
				foreach (MAPIFolder subfolder in folder.Folders)
				{
					AddEventsForFoldersAndItems(subfolder);
				}
			}
			catch (System.Exception ex)
			{
				Connect.logMessage("FolderEventHandler.AddEventsForFoldersAndItems: " + ex);
			}
		}

		private static void Enqueue(string action, object item, MAPIFolder folder)
		{
			ProcessItemData data = new ProcessItemData(action, item, folder);
			lock (queue)
			{
				if (!queue.Contains(data))
				{
					queue.Add(data);
				}
			}
			queueSignal.Set();
		}

		/// <summary>
		/// Processes now the queued entries for the item, so that a lookup sees it as it is. The
		/// caller (ItemDatabase.LocateItemFromItem) holds the database lock.
		/// </summary>
		public static void ProcessFolderTrackingQueue(object item, string guid)
		{
			ArrayList entries = new ArrayList();
			try
			{
				lock (queue)
				{
					foreach (ProcessItemData data in queue)
					{
						if (data.item == item || Connect.db.GetGuidWithoutUpdating(data.item) == guid)
						{
							entries.Add(data);
						}
					}
					foreach (ProcessItemData data in entries)
					{
						queue.Remove(data);
					}
				}
			}
			catch (System.Exception ex)
			{
				Connect.logMessage("FolderEventHandler.ProcessFolderTrackingQueue: " + ex);
			}
			foreach (ProcessItemData data in entries)
			{
				ProcessItem(data);
			}
		}

		/// <summary>
		/// Processes the item now with the folder it is in, and watches its replies and forwards
		/// now that it may be linked to a task.
		/// </summary>
		public static void ProcessImmediateFolderEvent(object item)
		{
			try
			{
				ProcessItem(new ProcessItemData("Immediate", item, ItemDatabase.GetParentFolderOf(item)));
			}
			catch (System.Exception ex)
			{
				Connect.logMessage("FolderEventHandler.ProcessImmediateFolderEvent: " + ex);
			}
		}

		public static void Shutdown()
		{
			running = false;
			queueSignal.Set();
			lock (hookedFolders)
			{
				foreach (FolderItems hooked in hookedFolders)
				{
					try
					{
						hooked.Unhook();
					}
					catch (System.Exception ex)
					{
						Connect.logMessage("FolderEventHandler.Shutdown: " + ex);
					}
				}
				hookedFolders.Clear();
			}
			lock (queue)
			{
				queue.Clear();
			}
			worker = null;
		}

		private static void WorkOffQueue()
		{
			while (running)
			{
				queueSignal.WaitOne();
				bool more = true;
				while (running && more)
				{
					try
					{
						more = ProcessNextQueued();
					}
					catch (System.Exception ex)
					{
						// the entries left wait for the next event
						Connect.logMessage("FolderEventHandler.WorkOffQueue: " + ex);
						more = false;
					}
				}
			}
		}

		/// <summary>
		/// Takes the oldest entry off the queue and processes it under the database and cleanup
		/// locks; false when the queue is empty. A thread holding the database lock may still wait
		/// for the cleanup lock (an item saved while its task is linked), so the cleanup lock is
		/// only tried, and the database lock given back for a while when it is taken.
		/// </summary>
		private static bool ProcessNextQueued()
		{
			ProcessItemData data = null;
			bool locked = false;

			Connect.db.LockDatabase();
			try
			{
				locked = cleanupLock.WaitOne(0);
				if (locked)
				{
					lock (queue)
					{
						if (queue.Count != 0)
						{
							data = queue[0] as ProcessItemData;
							queue.RemoveAt(0);
						}
					}
					if (data != null)
					{
						ProcessItem(data);
					}
				}
			}
			finally
			{
				if (locked)
				{
					cleanupLock.ReleaseMutex();
				}
				Connect.db.UnlockDatabase();
			}

			if (!locked)
			{
				Thread.Sleep(50);
			}
			return !locked || data != null;
		}

		/// <summary>
		/// Brings the database up to date for an item that has a guid, as found in data.folder.
		/// </summary>
		private static void ProcessItem(ProcessItemData data)
		{
			string guid = null;
			try
			{
				// also maps the guid to the item's current entry id
				guid = Connect.db.GetGuidWithoutUpdating(data.item);
			}
			catch (System.Exception ex)
			{
				Connect.logMessage("FolderEventHandler.ProcessItem: guid: " + ex);
			}
			if (guid == null || guid.Length == 0 || data.folder == null)
			{
				return;
			}
			Connect.logMessage("FolderEventHandler.ProcessItem: " + data.action + " of " + guid + " in " + data.folder.Name);

			try
			{
				if (data.folder.EntryID == Connect.olNS.GetDefaultFolder(OlDefaultFolders.olFolderDeletedItems).EntryID)
				{
					Connect.db.SetDeleted(data.item, true);
				}
				else
				{
					Connect.db.SetProperty(data.item, "ParentFolder", data.folder.EntryID);
					if (Connect.db.IsDeletedItem(data.item))
					{
						// moved back out of Deleted Items
						Connect.db.SetDeleted(data.item, false);
					}
				}
			}
			catch (System.Exception ex)
			{
				Connect.logMessage("FolderEventHandler.ProcessItem: folder: " + ex);
			}

			try
			{
				// left by Post Done: its task is done now that the item went out
				if (Connect.db.GetProperty(data.item, "SetComplete") != null)
				{
					TaskItem task = Connect.db.LocateItemFromItem(data.item, "dolink") as TaskItem;
					if (task != null)
					{
						task.Status = OlTaskStatus.olTaskComplete;
						task.Save();
					}
					Connect.db.DeleteProperty(data.item, "SetComplete");
				}
			}
			catch (System.Exception ex)
			{
				Connect.logMessage("FolderEventHandler.ProcessItem: SetComplete: " + ex);
			}

			try
			{
				// the sent copy lands with a new entry id; PendingMapUpdate finds it again there
				MailItem mail = data.item as MailItem;
				if (mail != null && mail.SaveSentMessageFolder != null &&
					data.folder.EntryID == Connect.olNS.GetDefaultFolder(OlDefaultFolders.olFolderOutbox).EntryID)
				{
					Connect.db.SetPendingMap(guid, mail.SaveSentMessageFolder.FullFolderPath);
				}
			}
			catch (System.Exception ex)
			{
				Connect.logMessage("FolderEventHandler.ProcessItem: pending map: " + ex);
			}

			try
			{
				// a post or mail linked to a task gets its replies and forwards watched, as at
				// startup (its task is saved after Link Task, and the item when its window closes)
				ItemEventHandler.AddItemEventHandler(data.item);
			}
			catch (System.Exception ex)
			{
				Connect.logMessage("FolderEventHandler.ProcessItem: item events: " + ex);
			}
		}
	}
}
