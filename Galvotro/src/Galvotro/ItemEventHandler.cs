using System;
using System.Collections;
using System.Threading;
using Microsoft.Office.Interop.Outlook;
using Galvotro;

namespace Galvotro
{
    // the wrapper class around the global SortedList item comparison mechanism
    public class ItemComparer : IComparer
    {
        /// <summary>
        /// Orders items by the GUID string Connect.db.GetGuid returns for them. The global list is
        /// keyed on Outlook item objects, so two items with the same GUID count as the same key.
        /// </summary>
        public int Compare(object x, object y)
        {
            // we have no hope indeed of sensibly comparing GUIDs from entries that don't have one
            // these items will have empty strings for GUIDs
            string xguid = Connect.db.GetGuid(x);
            string yguid = Connect.db.GetGuid(y);
            // Only two non-empty GUIDs give an ordering. string.CompareTo is culture-sensitive,
            // not ordinal.
            if (xguid.Length > 0 && yguid.Length > 0)
            {
                return xguid.CompareTo(yguid);
            }
            // items without GUIDs cannot be compared, so throw an exception
            // and let the outer methods catch it
            string xtype = ItemDatabase.GetItemType(x);
            string ytype = ItemDatabase.GetItemType(y);
            // The exception lands in the catch blocks of the Add/Remove ...WithoutLocking methods,
            // so an item without a GUID is skipped rather than tracked or released.
            throw new ArgumentException("Cannot compare \"" + xguid + "\" (" + xtype + ") and \"" +
                    yguid + "\" (" + ytype + ")");
        }
    }

    public partial class ItemEventHandler : IDisposable
    {
        private object Item;      // the item entry we are handling events for
        /// <summary>
        /// Number of outstanding Addref calls. The handler is disposed when Release brings this
        /// back to zero.
        /// </summary>
        private int refcount;     // outstanding Addref calls
        private static SortedList globalItemList = null;    // key = Outlook item, content = our local ItemEventHandler for that item
        private static Mutex globalItemListLock = null;     // we have to synchronize access to the global list, one thread at a time
        private static ItemComparer globalItemComparer = null; // keep this cached
        private Microsoft.Office.Interop.Outlook.ItemEvents_Event events;
        public int Release()
        {
            // Pre-decrement, so a Release on a count of 1 is the one that disposes.
            if (--this.refcount == 0)
            {
                Connect.logMessage("ItemEventHandler.Release: count is 0; removing event handlers\n");
                Dispose();
            }
            else
            {
                Connect.logMessage("ItemEventHandler.Release: count is " + this.refcount);
            }
            return this.refcount;
        }
        public int Addref()
        {
            // The item's events are hooked once, on the first reference.
            if (++this.refcount == 1)
            {
                events = Item as ItemEvents_Event;
                events.Reply += new ItemEvents_ReplyEventHandler(events_Reply);
                events.ReplyAll += new ItemEvents_ReplyAllEventHandler(events_ReplyAll);
                events.Forward += new ItemEvents_ForwardEventHandler(events_Forward);
            }
            return this.refcount;
        }
        public void Dispose()
        {
            if (events != null)
            {
                events.Reply -= new ItemEvents_ReplyEventHandler(events_Reply);
                events.ReplyAll -= new ItemEvents_ReplyAllEventHandler(events_ReplyAll);
                events.Forward -= new ItemEvents_ForwardEventHandler(events_Forward);
                events = null;
            }
        }
        /// <summary>
        /// Must run before any Add, Remove or Update call. Until then the lock is null, so
        /// LockGlobalList does nothing, and globalItemList is null.
        /// </summary>
        public static void Initialize()
        {
            ItemEventHandler.globalItemListLock = new Mutex();
            ItemEventHandler.globalItemComparer = new ItemComparer();
            // Synchronized only makes single calls atomic. The mutex still guards the
            // read-then-add and read-then-remove sequences.
            ItemEventHandler.globalItemList = SortedList.Synchronized(new SortedList(ItemEventHandler.globalItemComparer));
        }
        /// <summary>
        /// Takes the lock and keeps it while tearing down. The field is nulled before the release,
        /// so UnlockGlobalList cannot be used and the local copy is released directly.
        /// </summary>
        public static void Shutdown()
        {
            ItemEventHandler.LockGlobalList();
            // Index 0 is removed before disposing, so the loop ends once every entry is gone
            // whatever the refcounts are.
            while (ItemEventHandler.globalItemList.Count != 0)
            {
                ItemEventHandler ieh = ItemEventHandler.globalItemList.GetByIndex(0) as ItemEventHandler;
                ItemEventHandler.globalItemList.RemoveAt(0);
                ieh.Dispose();
            }
            ItemEventHandler.globalItemList = null;
            ItemEventHandler.globalItemComparer = null;
            // Kept in a local because UnlockGlobalList skips the release once the field is null.
            Mutex listLock = ItemEventHandler.globalItemListLock;
            ItemEventHandler.globalItemListLock = null;
            listLock.ReleaseMutex();
        }
        public ItemEventHandler(object item)
        {
            this.Item = item;
            this.refcount = 0;
        }
        /// <summary>
        /// Reconciles tracked handlers with itemList. Every item already tracked gets one Release
        /// and every listed item gets one Addref. An item in both keeps its count, and an item only
        /// in the old set loses one reference.
        /// </summary>
        public static void UpdateItemEventList(ArrayList itemList)
        {
            ItemEventHandler.LockGlobalList();
            ArrayList removeList = new ArrayList();
            // get the list of items already being handled
            foreach (DictionaryEntry entry in ItemEventHandler.globalItemList)
            {
                // Snapshot taken before the adds, so handlers created below are not released
                // below.
                removeList.Add((entry.Value as ItemEventHandler).Item);
            }
            // add all items already on database
            foreach (object item in itemList)
            {
                // Adding before removing keeps an item that is in both sets at a count of at least
                // 1 throughout. Its handler is not disposed and recreated.
                AddItemEventHandlerWithoutLocking(item);
            }
            // remove all items db no longer flagged
            foreach (object item in removeList)
            {
                RemoveItemEventHandlerWithoutLocking(item);
            }
            removeList = null;
            ItemEventHandler.UnlockGlobalList();
        }
        public static void AddItemEventHandler(object item)
        {
            ItemEventHandler.LockGlobalList();
            AddItemEventHandlerWithoutLocking(item);
            ItemEventHandler.UnlockGlobalList();
        }
        /// <summary>
        /// Caller must hold the global lock. Only mail and post items the database already locates
        /// are tracked; anything else is ignored.
        /// </summary>
        private static void AddItemEventHandlerWithoutLocking(object item)
        {
            if ((item is MailItem) || (item is PostItem)) 
            {
                if (Connect.db.LocateItemFromItem(item) != null)
                {
                    try
                    {
                        // The indexer gives null for a missing key. A comparer exception (no GUID)
                        // goes to the catch and the item is skipped.
                        ItemEventHandler ieh = ItemEventHandler.globalItemList[item] as ItemEventHandler;
                        if (ieh == null)
                        {
                            ieh = new ItemEventHandler(item);
                            ItemEventHandler.globalItemList.Add(item, ieh);
                        }
                        // A new handler starts at refcount 0, so its first Addref makes it 1.
                        ieh.Addref();
                    }
                    catch (System.Exception)
                    {
                    }
                }
            }
        }
        public static void RemoveItemEventHandler(object item)
        {
            ItemEventHandler.LockGlobalList();
            RemoveItemEventHandlerWithoutLocking(item);
            ItemEventHandler.UnlockGlobalList();
        }
        /// <summary>
        /// Caller must hold the global lock. The null check covers calls made after Shutdown.
        /// </summary>
        private static void RemoveItemEventHandlerWithoutLocking(object item)
        {
            if (ItemEventHandler.globalItemList != null)
            {
                try
                {
                    ItemEventHandler ieh = ItemEventHandler.globalItemList[item] as ItemEventHandler;
                    // An untracked item gives null here and the exception falls to the catch, so
                    // removing it does nothing.
                    if (ieh.Release() == 0)
                    {
                        // The entry is dropped only once the last reference is gone; Release has
                        // already disposed the handler.
                        ItemEventHandler.globalItemList.Remove(item);
                    }
                }
                catch (System.Exception)
                {
                }
            }
        }

        /// <summary>
        /// A Mutex is reentrant for its owning thread, so nested locking on one thread does not
        /// deadlock. Each WaitOne still needs its own ReleaseMutex.
        /// </summary>
        public static void LockGlobalList()
        {
            if (ItemEventHandler.globalItemListLock != null)
            {
                ItemEventHandler.globalItemListLock.WaitOne();
            }
        }
        public static void UnlockGlobalList()
        {
            if (ItemEventHandler.globalItemListLock != null)
            {
                ItemEventHandler.globalItemListLock.ReleaseMutex();
            }
        }
        /// <summary>
        /// olditem is the message being replied to or forwarded; newitem is the response created
        /// from it.
        /// </summary>
        public static void CheckFollowupEmail(object newitem, object olditem)
        {
            // we need to see if this item is associated with a followup task,
            // and if so move the dolink association of the task over to the new mail
            Connect.logMessage("CheckFollowupEmail called");
            // we are only concerned with Mail being replied to a Task
            TaskItem oldtask = Connect.db.LocateItemFromItem(olditem) as TaskItem;
            if (oldtask != null)
            {
                Connect.logMessage("CheckFollowupEmail: task found");
                // only if the task is neither completed nor in progress
                if (oldtask.Status != OlTaskStatus.olTaskComplete && oldtask.Status != OlTaskStatus.olTaskInProgress)
                {
                    // the new item should usually be mail but could be a post item
                    MailItem mail = newitem as MailItem;
                    if (mail != null)
                    {
                        Connect.logMessage("CheckFollowupEmail: creating dolink association");
                        // get rid of any dolink association between the two
                        Connect.db.DeleteDolinkAssociation(oldtask);
                        Connect.db.DeleteDolinkAssociation(mail);
                        // add it once again
                        Connect.db.AddItemAssociation(mail, oldtask, "dolink");
                    }
                    // set the task going progress, which is usually true for Mail responses
                    Connect.logMessage("CheckFollowupEmail: set task InProgress");
                    // Runs even when the response is not a MailItem. A post response still moves
                    // the task to in progress without relinking.
                    Connect.db.SetTaskInProgress(oldtask, true);
                }
            }
        }
       /// <summary>
       /// Cancel is left untouched, so the reply always goes ahead.
       /// </summary>
       private void events_Reply(object Response, ref bool Cancel)
       {
          Connect.logMessage("Reply event: calling CheckFollowupEmail");
          ItemEventHandler.CheckFollowupEmail(Response, this.Item);
       }
       private void events_ReplyAll(object Response, ref bool Cancel)
       {
          Connect.logMessage("ReplyAll event: calling CheckFollowupEmail");
          ItemEventHandler.CheckFollowupEmail(Response, this.Item);
       }
       private void events_Forward(object Forward, ref bool Cancel)
       {
          Connect.logMessage("Forward event: calling CheckFollowupEmail");
          ItemEventHandler.CheckFollowupEmail(Forward, this.Item);
       }
    }
}
