// Stand-in for Outlook's object model (Microsoft.Office.Interop.Outlook). The real one belongs to
// Outlook, a host program that cannot run here; this in-memory Outlook was written for this
// project's tests and example. It keeps one store ("Personal Folders") in memory, really holds what
// is saved into it and raises the events Outlook raises. Items live in OutlookItems.cs.
// A few members are the host's (what its user does): Application.ShowOptions, Explorer.ClearSelection
// and AddToSelection, SyncObjectClass.Fail.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml;

namespace Microsoft.Office.Interop.Outlook
{
	public enum OlDefaultFolders
	{
		olFolderDeletedItems = 3, olFolderOutbox = 4, olFolderSentMail = 5, olFolderInbox = 6, olFolderCalendar = 9,
		olFolderContacts = 10, olFolderNotes = 12, olFolderTasks = 13, olFolderDrafts = 16
	}
	public enum OlItemType { olMailItem = 0, olAppointmentItem = 1, olContactItem = 2, olTaskItem = 3, olPostItem = 6 }
	public enum OlInspectorClose { olSave = 0, olDiscard = 1, olPromptForSave = 2 }
	public enum OlTaskStatus { olTaskNotStarted = 0, olTaskInProgress = 1, olTaskComplete = 2, olTaskWaiting = 3, olTaskDeferred = 4 }
	public enum OlImportance { olImportanceLow = 0, olImportanceNormal = 1, olImportanceHigh = 2 }
	public enum OlUserPropertyType { olText = 1 }
	public enum OlViewType { olTableView = 0 }
	public enum OlViewSaveOption { olViewSaveOptionThisFolderEveryone = 0, olViewSaveOptionAllFoldersOfType = 2 }
	public enum OlFolderDisplayMode { olFolderDisplayNormal = 0 }

	public delegate void ItemEvents_OpenEventHandler(ref bool Cancel);
	public delegate void ItemEvents_WriteEventHandler(ref bool Cancel);
	public delegate void ItemEvents_CloseEventHandler(ref bool Cancel);
	public delegate void ItemEvents_SendEventHandler(ref bool Cancel);
	public delegate void ItemEvents_BeforeCheckNamesEventHandler(ref bool Cancel);
	public delegate void ItemEvents_ReplyEventHandler(object Response, ref bool Cancel);
	public delegate void ItemEvents_ReplyAllEventHandler(object Response, ref bool Cancel);
	public delegate void ItemEvents_ForwardEventHandler(object Forward, ref bool Cancel);
	public delegate void ExplorerEvents_10_SelectionChangeEventHandler();
	public delegate void ExplorerEvents_10_ActivateEventHandler();
	public delegate void ExplorerEvents_10_CloseEventHandler();
	public delegate void InspectorEvents_10_CloseEventHandler();
	public delegate void InspectorsEvents_NewInspectorEventHandler(Inspector Inspector);
	public delegate void ExplorersEvents_NewExplorerEventHandler(Explorer Explorer);
	public delegate void ApplicationEvents_11_OptionsPagesAddEventHandler(PropertyPages Pages);
	public delegate void NameSpaceEvents_OptionsPagesAddEventHandler(PropertyPages Pages, MAPIFolder Folder);
	public delegate void ItemsEvents_ItemAddEventHandler(object Item);
	public delegate void ItemsEvents_ItemChangeEventHandler(object Item);
	public delegate void SyncObjectEvents_SyncStartEventHandler();
	public delegate void SyncObjectEvents_SyncEndEventHandler();
	public delegate void SyncObjectEvents_OnErrorEventHandler(int Code, string Description);

	public interface ItemEvents_Event
	{
		event ItemEvents_OpenEventHandler Open;
		event ItemEvents_WriteEventHandler Write;
		event ItemEvents_CloseEventHandler Close;
		event ItemEvents_SendEventHandler Send;
		event ItemEvents_BeforeCheckNamesEventHandler BeforeCheckNames;
		event ItemEvents_ReplyEventHandler Reply;
		event ItemEvents_ReplyAllEventHandler ReplyAll;
		event ItemEvents_ForwardEventHandler Forward;
	}

	public interface ExplorerEvents_10_Event
	{
		event ExplorerEvents_10_SelectionChangeEventHandler SelectionChange;
		event ExplorerEvents_10_ActivateEventHandler Activate;
		event ExplorerEvents_10_CloseEventHandler Close;
	}

	public interface InspectorEvents_10_Event
	{
		event InspectorEvents_10_CloseEventHandler Close;
	}

	public interface PropertyPage
	{
		void GetPageInfo(ref string HelpFile, ref int HelpContext);
		bool Dirty { get; }
		void Apply();
	}

	// What the stand-in shares: entry ids, event raising, errors.
	internal static class Host
	{
		static long lastId;

		// A unique id: a counter written as 48 hex digits.
		internal static string NewId()
		{
			return Interlocked.Increment(ref lastId).ToString("X48");
		}

		// Calls each handler in turn, as Outlook does: a handler that throws is reported and the
		// others still run. Ref arguments (Cancel) pass from one handler to the next in args.
		internal static void Raise(Delegate handlers, params object[] args)
		{
			if (handlers == null)
				return;
			foreach (Delegate d in handlers.GetInvocationList()) {
				try {
					d.DynamicInvoke(args);
				}
				catch (TargetInvocationException e) {
					Console.Error.WriteLine("Outlook stand-in: event handler " + d.Method.DeclaringType + "." + d.Method.Name + " threw: " + e.InnerException);
				}
			}
		}

		internal static bool RaiseCancel(Delegate handlers, params object[] leading)
		{
			object[] args = new object[leading.Length + 1];
			leading.CopyTo(args, 0);
			args[leading.Length] = false;
			Raise(handlers, args);
			return (bool)args[leading.Length];
		}

		internal static COMException NotFound(string what)
		{
			return new COMException("The operation failed. An object could not be found: " + what, unchecked((int)0x8004010F));
		}

		// 1-based index from an Outlook Index argument, or -1 when it is not a number.
		internal static int Index(object index)
		{
			if (index is int || index is short || index is long || index is byte)
				return Convert.ToInt32(index);
			return -1;
		}

		// By name (case-insensitive) or 1-based index; null when there is none.
		internal static T ByNameOrIndex<T>(List<T> list, object index, Func<T, string> nameOf) where T : class
		{
			lock (list) {
				int i = Index(index);
				if (i > 0)
					return (i <= list.Count) ? list[i - 1] : null;
				string name = index as string;
				return list.FirstOrDefault(x => string.Equals(nameOf(x), name, StringComparison.OrdinalIgnoreCase));
			}
		}

		internal static T At<T>(IList<T> list, object index) where T : class
		{
			int i = Index(index);
			if (i < 1 || i > list.Count)
				throw new COMException("Array index out of bounds.", unchecked((int)0x8002000B));
			return list[i - 1];
		}
	}

	public class _Application
	{
		internal static _Application Last;
		readonly NameSpace ns;
		readonly Explorers explorers;
		readonly Inspectors inspectors;
		object activeWindow;
		static readonly Dictionary<string, Type> progIds = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

		internal _Application()
		{
			ns = new NameSpace(this);
			explorers = new Explorers(this);
			inspectors = new Inspectors(this);
			Last = this;
		}

		public Explorers Explorers { get { return explorers; } }
		public Inspectors Inspectors { get { return inspectors; } }

		public NameSpace GetNamespace(string Type)
		{
			if (!string.Equals(Type, "MAPI", StringComparison.OrdinalIgnoreCase))
				throw new COMException("Unknown namespace type " + Type);
			return ns;
		}

		public object CreateItem(OlItemType ItemType)
		{
			OlDefaultFolders home;
			switch (ItemType) {
				case OlItemType.olAppointmentItem: home = OlDefaultFolders.olFolderCalendar; break;
				case OlItemType.olContactItem: home = OlDefaultFolders.olFolderContacts; break;
				case OlItemType.olTaskItem: home = OlDefaultFolders.olFolderTasks; break;
				default: home = OlDefaultFolders.olFolderDrafts; break;
			}
			return ItemBase.Create(ItemType, ns.GetDefaultFolder(home));
		}

		// Makes the class whose [ProgId] is ObjectName, from the loaded assemblies or a *.dll beside
		// the program.
		public object CreateObject(string ObjectName)
		{
			// Unlike Outlook, which creates the COM object registered for the ProgID, this stub
			// finds a class whose ProgId attribute matches the name in the loaded assemblies or in
			// a DLL beside the program. When it finds none, it throws a COMException.
			Type type = FindProgId(ObjectName);
			if (type == null)
				throw new COMException("Cannot create ActiveX component " + ObjectName, unchecked((int)0x800401F3));
			object obj = Activator.CreateInstance(type);
			Redemption.MAPIUtils utils = obj as Redemption.MAPIUtils;
			if (utils != null)
				utils.app = this;
			return obj;
		}

		static Type FindProgId(string name)
		{
			lock (progIds) {
				Type found;
				if (progIds.TryGetValue(name, out found))
					return found;
				found = FindIn(AppDomain.CurrentDomain.GetAssemblies(), name);
				if (found == null) {
					HashSet<string> loaded = new HashSet<string>(AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name), StringComparer.OrdinalIgnoreCase);
					foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll")) {
						try {
							AssemblyName an = AssemblyName.GetAssemblyName(file);
							if (loaded.Contains(an.Name))
								continue;
							found = FindIn(new Assembly[] { Assembly.LoadFrom(file) }, name);
							if (found != null)
								break;
						}
						catch (Exception) {
							// not a managed assembly (a native dll)
						}
					}
				}
				if (found != null)
					progIds[name] = found;
				return found;
			}
		}

		static Type FindIn(IEnumerable<Assembly> assemblies, string name)
		{
			foreach (Assembly a in assemblies) {
				if (a.IsDynamic)
					continue;
				Type[] types;
				try {
					types = a.GetTypes();
				}
				catch (ReflectionTypeLoadException e) {
					types = e.Types;
				}
				foreach (Type t in types) {
					if (t == null || !t.IsClass || t.IsAbstract)
						continue;
					ProgIdAttribute p = Attribute.GetCustomAttribute(t, typeof(ProgIdAttribute), false) as ProgIdAttribute;
					if (p != null && string.Equals(p.Value, name, StringComparison.OrdinalIgnoreCase))
						return t;
				}
			}
			return null;
		}

		public Search AdvancedSearch(string Scope, object Filter, object SearchSubFolders, object Tag)
		{
			// Scope, Filter, SearchSubFolders and Tag are ignored, and no search runs in this
			// stub. Outlook starts an asynchronous search over the scope and raises
			// AdvancedSearchComplete when it finishes.
			return new Search(ns);
		}

		// The active window: the explorer or inspector last displayed or activated that is still open.
		public object ActiveWindow()
		{
			lock (this) {
				if (activeWindow != null && IsOpen(activeWindow))
					return activeWindow;
			}
			object w = ActiveInspector();
			return w ?? ActiveExplorer();
		}

		public Explorer ActiveExplorer()
		{
			lock (this) {
				Explorer e = activeWindow as Explorer;
				if (e != null && IsOpen(e))
					return e;
			}
			return explorers.open.Last();
		}

		public Inspector ActiveInspector()
		{
			lock (this) {
				Inspector i = activeWindow as Inspector;
				if (i != null && IsOpen(i))
					return i;
			}
			return inspectors.open.Last();
		}

		bool IsOpen(object window)
		{
			return (window is Explorer) ? explorers.open.Contains((Explorer)window) : inspectors.open.Contains((Inspector)window);
		}

		internal void Activated(object window)
		{
			lock (this)
				activeWindow = window;
		}
	}

	public class Application : _Application
	{
		// The in-memory profile: one store, "Personal Folders", and no windows.
		public Application()
		{
		}

		public event ApplicationEvents_11_OptionsPagesAddEventHandler OptionsPagesAdd;

		// Host: the user opens Tools/Options. Add-ins add their pages, then the pages are returned.
		public PropertyPages ShowOptions()
		{
			PropertyPages pages = new PropertyPages();
			Host.Raise(OptionsPagesAdd, pages);
			Explorer e = ActiveExplorer();
			GetNamespace("MAPI").RaiseOptionsPagesAdd(pages, e != null ? e.CurrentFolder : null);
			return pages;
		}
	}

	public class NameSpace
	{
		internal readonly _Application app;
		readonly Folders stores;
		readonly Dictionary<OlDefaultFolders, MAPIFolder> defaults = new Dictionary<OlDefaultFolders, MAPIFolder>();
		internal readonly MAPIFolder searchFolders;
		readonly SyncObjects syncObjects = new SyncObjects();

		internal NameSpace(_Application app)
		{
			this.app = app;
			stores = new Folders(this, this);
			MAPIFolder root = stores.Add("Personal Folders", OlItemType.olMailItem);
			AddDefault(root, "Inbox", OlDefaultFolders.olFolderInbox, OlItemType.olMailItem);
			AddDefault(root, "Sent Items", OlDefaultFolders.olFolderSentMail, OlItemType.olMailItem);
			AddDefault(root, "Outbox", OlDefaultFolders.olFolderOutbox, OlItemType.olMailItem);
			AddDefault(root, "Drafts", OlDefaultFolders.olFolderDrafts, OlItemType.olMailItem);
			AddDefault(root, "Deleted Items", OlDefaultFolders.olFolderDeletedItems, OlItemType.olMailItem);
			AddDefault(root, "Tasks", OlDefaultFolders.olFolderTasks, OlItemType.olTaskItem);
			AddDefault(root, "Contacts", OlDefaultFolders.olFolderContacts, OlItemType.olContactItem);
			AddDefault(root, "Notes", OlDefaultFolders.olFolderNotes, OlItemType.olPostItem);
			AddDefault(root, "Calendar", OlDefaultFolders.olFolderCalendar, OlItemType.olAppointmentItem);
			searchFolders = root.Folders.Add("Search Folders", OlItemType.olMailItem);
			defaults[OlDefaultFolders.olFolderTasks].Views.Add("Simple List", OlViewType.olTableView, OlViewSaveOption.olViewSaveOptionAllFoldersOfType);
			defaults[OlDefaultFolders.olFolderTasks].Views.Add("Active Tasks", OlViewType.olTableView, OlViewSaveOption.olViewSaveOptionAllFoldersOfType);
			defaults[OlDefaultFolders.olFolderInbox].Views.Add("Messages", OlViewType.olTableView, OlViewSaveOption.olViewSaveOptionAllFoldersOfType);
			defaults[OlDefaultFolders.olFolderSentMail].Views.Add("Messages", OlViewType.olTableView, OlViewSaveOption.olViewSaveOptionAllFoldersOfType);
		}

		void AddDefault(MAPIFolder root, string name, OlDefaultFolders which, OlItemType type)
		{
			defaults[which] = root.Folders.Add(name, type);
		}

		public Folders Folders { get { return stores; } }
		public SyncObjects SyncObjects { get { return syncObjects; } }
		public event NameSpaceEvents_OptionsPagesAddEventHandler OptionsPagesAdd;

		internal void RaiseOptionsPagesAdd(PropertyPages pages, MAPIFolder folder)
		{
			Host.Raise(OptionsPagesAdd, pages, folder);
		}

		public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType)
		{
			MAPIFolder f;
			lock (defaults) {
				if (defaults.TryGetValue(FolderType, out f))
					return f;
			}
			throw Host.NotFound("default folder " + FolderType);
		}

		public void Logon(object Profile, object Password, object ShowDialog, object NewSession)
		{
			// The in-memory profile is always logged on.
		}

		/// <summary>
		/// This stub does nothing here, unlike Outlook, which ends the MAPI session.
		/// </summary>
		public void Logoff()
		{
		}

		internal IEnumerable<MAPIFolder> AllFolders()
		{
			Stack<MAPIFolder> todo = new Stack<MAPIFolder>(stores.Snapshot());
			while (todo.Count > 0) {
				MAPIFolder f = todo.Pop();
				yield return f;
				foreach (MAPIFolder sub in f.Folders.Snapshot())
					todo.Push(sub);
			}
		}

		public object GetItemFromID(string EntryIDItem, object EntryIDStore)
		{
			if (!string.IsNullOrEmpty(EntryIDItem)) {
				string store = EntryIDStore as string;
				foreach (MAPIFolder f in AllFolders()) {
					if (!string.IsNullOrEmpty(store) && f.StoreID != store)
						continue;
					ItemBase item = f.Items.ById(EntryIDItem);
					if (item != null)
						return item;
				}
			}
			throw Host.NotFound("item " + EntryIDItem);
		}

		public MAPIFolder GetFolderFromID(string EntryIDFolder, object EntryIDStore)
		{
			string store = EntryIDStore as string;
			foreach (MAPIFolder f in AllFolders())
				if (f.EntryID == EntryIDFolder && (string.IsNullOrEmpty(store) || f.StoreID == store))
					return f;
			throw Host.NotFound("folder " + EntryIDFolder);
		}
	}

	public class SyncObjects
	{
		/// <summary>
		/// This stub holds a single sync object whose Start and Stop only raise SyncStart and
		/// SyncEnd. Outlook has one per Send/Receive group, and those actually synchronise.
		/// </summary>
		readonly SyncObjectClass[] all = { new SyncObjectClass() };

		internal SyncObjects()
		{
		}

		public SyncObjectClass this[object Index] { get { return Host.At(all, Index); } }
	}

	public class SyncObjectClass
	{
		internal SyncObjectClass()
		{
		}

		public event SyncObjectEvents_SyncStartEventHandler SyncStart;
		public event SyncObjectEvents_SyncEndEventHandler SyncEnd;
		public event SyncObjectEvents_OnErrorEventHandler OnError;

		public void Start() { Host.Raise(SyncStart); }
		public void Stop() { Host.Raise(SyncEnd); }

		// Host: the synchronisation failed.
		public void Fail(int Code, string Description) { Host.Raise(OnError, Code, Description); }
	}

	// The open windows of one kind (Explorers, Inspectors).
	internal class WindowList<T> where T : class
	{
		readonly List<T> list = new List<T>();

		internal int Count { get { lock (list) return list.Count; } }
		internal T At(object index) { lock (list) return Host.At(list, index); }
		internal T[] Snapshot() { lock (list) return list.ToArray(); }
		internal void Add(T w) { lock (list) list.Add(w); }
		internal void Remove(T w) { lock (list) list.Remove(w); }
		internal bool Contains(T w) { lock (list) return list.Contains(w); }
		internal T Last() { lock (list) return list.Count > 0 ? list[list.Count - 1] : null; }
	}

	public class Explorers : IEnumerable
	{
		readonly _Application app;
		internal readonly WindowList<Explorer> open = new WindowList<Explorer>();

		internal Explorers(_Application app)
		{
			this.app = app;
		}

		public int Count { get { return open.Count; } }
		public IEnumerator GetEnumerator() { return open.Snapshot().GetEnumerator(); }
		public event ExplorersEvents_NewExplorerEventHandler NewExplorer;

		public Explorer Add(object Folder, OlFolderDisplayMode DisplayMode)
		{
			// DisplayMode is ignored in this stub, unlike Outlook, which uses it to set how the
			// new explorer window shows its panes.
			MAPIFolder folder = Folder as MAPIFolder;
			if (folder == null)
				folder = app.GetNamespace("MAPI").GetDefaultFolder(OlDefaultFolders.olFolderInbox);
			Explorer e = new Explorer(app, folder);
			open.Add(e);
			Host.Raise(NewExplorer, e);
			return e;
		}
	}

	public class Explorer : ExplorerEvents_10_Event
	{
		readonly _Application app;
		readonly Microsoft.Office.Core.CommandBars commandBars = new Microsoft.Office.Core.CommandBars();
		readonly Selection selection = new Selection();
		MAPIFolder currentFolder;
		ExplorerEvents_10_ActivateEventHandler activate;
		ExplorerEvents_10_CloseEventHandler close;

		internal Explorer(_Application app, MAPIFolder folder)
		{
			this.app = app;
			currentFolder = folder;
		}

		public Microsoft.Office.Core.CommandBars CommandBars { get { return commandBars; } }
		public Selection Selection { get { return selection; } }
		public event ExplorerEvents_10_SelectionChangeEventHandler SelectionChange;
		event ExplorerEvents_10_ActivateEventHandler ExplorerEvents_10_Event.Activate { add { lock (this) activate += value; } remove { lock (this) activate -= value; } }
		event ExplorerEvents_10_CloseEventHandler ExplorerEvents_10_Event.Close { add { lock (this) close += value; } remove { lock (this) close -= value; } }

		// Switching folders empties the selection, as Outlook does.
		public MAPIFolder CurrentFolder
		{
			get { lock (this) return currentFolder; }
			set {
				bool changed;
				lock (this) {
					changed = currentFolder != value;
					currentFolder = value;
				}
				if (changed && selection.Count > 0)
					ClearSelection();
			}
		}

		public void Display()
		{
			app.Activated(this);
		}

		// Raises Close, then the explorer leaves Explorers.
		public void Close()
		{
			Host.Raise(close);
			app.Explorers.open.Remove(this);
		}

		// Host: the user clears the selection.
		public void ClearSelection()
		{
			selection.Clear();
			Host.Raise(SelectionChange);
		}

		// Host: the user adds an item to the selection.
		public void AddToSelection(object Item)
		{
			selection.Add(Item);
			Host.Raise(SelectionChange);
		}
	}

	public class Selection : IEnumerable
	{
		readonly List<object> list = new List<object>();

		internal Selection()
		{
		}

		public int Count { get { lock (list) return list.Count; } }
		public object this[object Index] { get { lock (list) return Host.At(list, Index); } }
		public IEnumerator GetEnumerator() { lock (list) return list.ToArray().GetEnumerator(); }

		internal void Clear() { lock (list) list.Clear(); }
		internal void Add(object item) { lock (list) if (!list.Contains(item)) list.Add(item); }
	}

	public class Inspectors : IEnumerable
	{
		readonly _Application app;
		internal readonly WindowList<Inspector> open = new WindowList<Inspector>();

		internal Inspectors(_Application app)
		{
			this.app = app;
		}

		public int Count { get { return open.Count; } }
		public Inspector this[object Index] { get { return open.At(Index); } }
		public IEnumerator GetEnumerator() { return open.Snapshot().GetEnumerator(); }
		public event InspectorsEvents_NewInspectorEventHandler NewInspector;

		internal Inspector Of(ItemBase item)
		{
			return open.Snapshot().FirstOrDefault(i => i.CurrentItem == item);
		}

		// Opens a window on the item (or activates the one showing it): NewInspector, then the
		// item's Open; a cancelled Open closes the window again.
		internal void Show(ItemBase item)
		{
			Inspector insp = Of(item);
			if (insp != null) {
				insp.Activate();
				return;
			}
			insp = new Inspector(app, item);
			open.Add(insp);
			app.Activated(insp);
			Host.Raise(NewInspector, insp);
			if (item.RaiseOpen())
				insp.Closed();
		}
	}

	public class Inspector : InspectorEvents_10_Event
	{
		readonly _Application app;
		readonly ItemBase item;
		readonly Microsoft.Office.Core.CommandBars commandBars = new Microsoft.Office.Core.CommandBars();
		InspectorEvents_10_CloseEventHandler close;

		internal Inspector(_Application app, ItemBase item)
		{
			this.app = app;
			this.item = item;
		}

		public object CurrentItem { get { return item; } }
		public Microsoft.Office.Core.CommandBars CommandBars { get { return commandBars; } }
		event InspectorEvents_10_CloseEventHandler InspectorEvents_10_Event.Close { add { lock (this) close += value; } remove { lock (this) close -= value; } }

		// Closing the window closes its item: the item's Close (which may cancel), then this Close.
		public void Close(OlInspectorClose SaveMode)
		{
			item.Close(SaveMode);
		}

		public void Activate()
		{
			app.Activated(this);
		}

		// Raises Close, then the inspector leaves Inspectors.
		internal void Closed()
		{
			Host.Raise(close);
			app.Inspectors.open.Remove(this);
		}
	}

	public class MAPIFolder
	{
		readonly NameSpace ns;
		readonly object parent;
		readonly string name, entryId, storeId;
		readonly Folders folders;
		readonly Items items;
		readonly Views views;
		internal readonly OlItemType DefaultItemType;
		internal View AppliedView;

		internal MAPIFolder(NameSpace ns, object parent, string name, OlItemType type)
		{
			this.ns = ns;
			this.parent = parent;
			this.name = name;
			DefaultItemType = type;
			entryId = Host.NewId();
			MAPIFolder p = parent as MAPIFolder;
			storeId = (p != null) ? p.StoreID : Host.NewId();
			folders = new Folders(ns, this);
			items = new Items(this);
			views = new Views(this);
		}

		internal NameSpace Session { get { return ns; } }
		public string Name { get { return name; } }
		public string EntryID { get { return entryId; } }
		public string StoreID { get { return storeId; } }
		public Folders Folders { get { return folders; } }
		public Items Items { get { return items; } }
		public Views Views { get { return views; } }
		// A store root's parent is the NameSpace.
		public object Parent { get { return parent; } }
		/// <summary>
		/// This stub always gives false, unlike Outlook, which gives true for a folder linked from
		/// a SharePoint list.
		/// </summary>
		public bool IsSharePointFolder { get { return false; } }

		public string FullFolderPath
		{
			get {
				MAPIFolder p = parent as MAPIFolder;
				return (p != null) ? p.FullFolderPath + "\\" + name : "\\\\" + name;
			}
		}
	}

	public class Folders : IEnumerable
	{
		readonly NameSpace ns;
		readonly object owner;
		readonly List<MAPIFolder> list = new List<MAPIFolder>();

		internal Folders(NameSpace ns, object owner)
		{
			this.ns = ns;
			this.owner = owner;
		}

		// As in Outlook, a folder that is not there is refused, not answered with null.
		public MAPIFolder this[object Index]
		{
			get
			{
				MAPIFolder folder = Host.ByNameOrIndex(list, Index, f => f.Name);
				if (folder == null)
					throw new COMException("The attempted operation failed.  An object could not be found.", unchecked((int)0x8004010F));
				return folder;
			}
		}

		public IEnumerator GetEnumerator() { return Snapshot().GetEnumerator(); }
		internal MAPIFolder[] Snapshot() { lock (list) return list.ToArray(); }

		// Type: an OlItemType, or an OlDefaultFolders value naming the kind of folder; missing = same kind as the parent.
		public MAPIFolder Add(string Name, object Type)
		{
			OlItemType itemType;
			MAPIFolder p = owner as MAPIFolder;
			if (Type is OlItemType)
				itemType = (OlItemType)Type;
			else if (Type is OlDefaultFolders || Host.Index(Type) >= 0)
				itemType = KindOf((OlDefaultFolders)Convert.ToInt32(Type));
			else
				itemType = (p != null) ? p.DefaultItemType : OlItemType.olMailItem;
			lock (list) {
				if (list.Any(f => string.Equals(f.Name, Name, StringComparison.OrdinalIgnoreCase)))
					throw new COMException("Cannot create the folder: a folder named " + Name + " already exists.", unchecked((int)0x80040604));
				MAPIFolder folder = new MAPIFolder(ns, owner, Name, itemType);
				list.Add(folder);
				return folder;
			}
		}

		static OlItemType KindOf(OlDefaultFolders kind)
		{
			switch (kind) {
				case OlDefaultFolders.olFolderCalendar: return OlItemType.olAppointmentItem;
				case OlDefaultFolders.olFolderContacts: return OlItemType.olContactItem;
				case OlDefaultFolders.olFolderTasks: return OlItemType.olTaskItem;
				case OlDefaultFolders.olFolderNotes: return OlItemType.olPostItem;
				default: return OlItemType.olMailItem;
			}
		}
	}

	public class Items : IEnumerable
	{
		readonly MAPIFolder folder;
		readonly List<ItemBase> list = new List<ItemBase>();

		internal Items(MAPIFolder folder)
		{
			this.folder = folder;
		}

		public event ItemsEvents_ItemAddEventHandler ItemAdd;
		public event ItemsEvents_ItemChangeEventHandler ItemChange;

		public IEnumerator GetEnumerator() { lock (list) return list.ToArray().GetEnumerator(); }

		// Type: an OlItemType (missing = the folder's kind). The item is unsaved, its Parent this folder.
		public object Add(object Type)
		{
			OlItemType type = folder.DefaultItemType;
			if (Type is OlItemType || Host.Index(Type) >= 0)
				type = (OlItemType)Convert.ToInt32(Type);
			return ItemBase.Create(type, folder);
		}

		// Filters of the form [name] = 'value' or [name]="value": the name is a user property of the
		// item, else a built-in field (case-insensitive); null when no item matches.
		public object Find(string Filter)
		{
			// This stub accepts only one equality test on a single property. Outlook's Find also
			// takes comparisons other than equality and conditions joined with And, Or and Not.
			// Any other filter makes this stub throw a parse error.
			System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(Filter ?? "",
				"^\\s*\\[([^\\]]+)\\]\\s*=\\s*(?:'([^']*)'|\"([^\"]*)\")\\s*$");
			if (!m.Success)
				throw new COMException("Cannot parse condition. Error at \"" + Filter + "\".", unchecked((int)0x80020009));
			string name = m.Groups[1].Value.Trim();
			string value = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
			foreach (ItemBase item in Snapshot())
				if (item.Matches(name, value))
					return item;
			return null;
		}

		internal ItemBase[] Snapshot() { lock (list) return list.ToArray(); }

		internal ItemBase ById(string entryId)
		{
			lock (list)
				return list.FirstOrDefault(i => i.EntryID == entryId);
		}

		// Puts a saved item here: ItemAdd when it is new to the folder, else ItemChange.
		internal void Put(ItemBase item)
		{
			bool added;
			lock (list) {
				added = !list.Contains(item);
				if (added)
					list.Add(item);
			}
			if (added)
				Host.Raise(ItemAdd, item);
			else
				Host.Raise(ItemChange, item);
		}

		internal void Take(ItemBase item)
		{
			lock (list)
				list.Remove(item);
		}
	}

	public class Views
	{
		readonly MAPIFolder folder;
		readonly List<View> list = new List<View>();

		internal Views(MAPIFolder folder)
		{
			this.folder = folder;
		}

		public View this[object Index] { get { return Host.ByNameOrIndex(list, Index, v => v.Name); } }

		public View Add(string Name, OlViewType ViewType, OlViewSaveOption SaveOption)
		{
			lock (list) {
				if (list.Any(v => string.Equals(v.Name, Name, StringComparison.OrdinalIgnoreCase)))
					throw new COMException("A view named " + Name + " already exists.", unchecked((int)0x80070057));
				View view = new View(folder, Name);
				list.Add(view);
				return view;
			}
		}
	}

	public class View
	{
		readonly MAPIFolder folder;
		readonly string name;
		string xml;

		internal View(MAPIFolder folder, string name)
		{
			this.folder = folder;
			this.name = name;
			XmlDocument doc = new XmlDocument();
			XmlElement root = doc.CreateElement("view");
			root.SetAttribute("type", "table");
			doc.AppendChild(root);
			root.AppendChild(doc.CreateElement("viewname")).InnerText = name;
			Column(root, "Importance", "urn:schemas:httpmail:importance");
			Column(root, "Subject", "urn:schemas:httpmail:subject");
			if (folder.DefaultItemType == OlItemType.olTaskItem) {
				Column(root, "Due Date", "http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/81050040");
				Column(root, "Status", "http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/81010003");
			}
			else {
				Column(root, "From", "urn:schemas:httpmail:fromname");
				Column(root, "Received", "urn:schemas:httpmail:datereceived");
			}
			xml = doc.OuterXml;
		}

		static void Column(XmlElement root, string heading, string prop)
		{
			XmlElement column = root.OwnerDocument.CreateElement("column");
			column.AppendChild(root.OwnerDocument.CreateElement("heading")).InnerText = heading;
			column.AppendChild(root.OwnerDocument.CreateElement("prop")).InnerText = prop;
			root.AppendChild(column);
		}

		public string Name { get { return name; } }

		// The view definition; setting it takes only well-formed XML, as Outlook does.
		public string XML
		{
			get { lock (this) return xml; }
			set {
				new XmlDocument().LoadXml(value);
				lock (this)
					xml = value;
			}
		}

		public void Apply()
		{
			folder.AppliedView = this;
		}

		public void Save()
		{
			// Views live in memory and already hold their current XML.
		}
	}

	public class Search
	{
		readonly NameSpace ns;

		internal Search(NameSpace ns)
		{
			this.ns = ns;
		}

		// Creates the search folder under "Search Folders"; throws when one of that name exists.
		public void Save(string Name)
		{
			// This stub adds an empty mail folder that never holds any results. Outlook saves the
			// search as a search folder that shows the items matching its filter.
			ns.searchFolders.Folders.Add(Name, OlItemType.olMailItem);
		}
	}

	public class PropertyPages : IEnumerable
	{
		readonly List<object> pages = new List<object>();

		internal PropertyPages()
		{
		}

		public object this[object Index] { get { lock (pages) return Host.At(pages, Index); } }
		public IEnumerator GetEnumerator() { lock (pages) return pages.ToArray().GetEnumerator(); }

		/// <summary>
		/// Title is ignored in this stub, unlike Outlook, which shows it as the caption of the
		/// page's tab in the Options dialog.
		/// </summary>
		public void Add(object Page, string Title)
		{
			lock (pages)
				pages.Add(Page);
		}
	}

	public class PropertyPageSite
	{
		// The options dialog rereads its pages' Dirty flags; nothing is kept here.
		public void OnStatusChange()
		{
		}
	}
}
