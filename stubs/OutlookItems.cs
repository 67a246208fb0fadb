// Stand-in for Outlook's items (Microsoft.Office.Interop.Outlook), part of the in-memory Outlook of
// Outlook.cs: the real ones belong to Outlook, a host program that cannot run here; written for this
// project's tests and example. Fields live in a dictionary on ItemBase (so Items.Find can match them
// by name), Saved turns false when anything changes and true after Save.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
	// What every item class shares (in the real PIA each item is its own interface).
	public abstract class ItemBase : ItemEvents_Event
	{
		internal readonly object sync = new object();
		readonly Dictionary<string, object> fields = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
		Dictionary<string, object> savedFields;
		KeyValuePair<string, object>[] savedProperties;
		// Named properties written through Redemption's set_Fields, by property tag.
		internal readonly Dictionary<int, object> NamedProperties = new Dictionary<int, object>();
		readonly UserProperties userProperties;
		readonly Links links;
		MAPIFolder parent;
		string entryId = "";
		bool dirty;

		ItemEvents_OpenEventHandler open;
		ItemEvents_WriteEventHandler write;
		ItemEvents_CloseEventHandler close;
		internal ItemEvents_SendEventHandler send;
		internal ItemEvents_BeforeCheckNamesEventHandler beforeCheckNames;
		internal ItemEvents_ReplyEventHandler reply;
		internal ItemEvents_ReplyAllEventHandler replyAll;
		internal ItemEvents_ForwardEventHandler forward;

		internal ItemBase(MAPIFolder parent)
		{
			this.parent = parent;
			userProperties = new UserProperties(this);
			links = new Links(this);
			Init("Subject", "");
			Init("Body", "");
			Init("Categories", "");
			Init("Importance", OlImportance.olImportanceNormal);
			Init("UnRead", false);
		}

		internal abstract OlItemType Kind { get; }

		internal static ItemBase Create(OlItemType type, MAPIFolder parent)
		{
			ItemBase item;
			switch (type) {
				case OlItemType.olMailItem: item = new MailItem(parent); break;
				case OlItemType.olPostItem: item = new PostItem(parent); break;
				case OlItemType.olTaskItem: item = new TaskItem(parent); break;
				case OlItemType.olContactItem: item = new ContactItem(parent); break;
				case OlItemType.olAppointmentItem: item = new AppointmentItem(parent); break;
				default: throw new COMException("The stand-in Outlook has no " + type + " items.", unchecked((int)0x80004001));
			}
			item.TakeSnapshot();
			return item;
		}

		internal NameSpace Session { get { return ((MAPIFolder)Parent).Session; } }

		protected void Init(string name, object value)
		{
			fields[name] = value;
		}

		internal T Get<T>(string name)
		{
			lock (sync) {
				object v;
				return (fields.TryGetValue(name, out v) && v is T) ? (T)v : default(T);
			}
		}

		internal void Set(string name, object value)
		{
			lock (sync) {
				object old;
				if (!fields.TryGetValue(name, out old) || !Equals(old, value)) {
					fields[name] = value;
					dirty = true;
				}
			}
		}

		internal void Touch()
		{
			lock (sync)
				dirty = true;
		}

		event ItemEvents_OpenEventHandler ItemEvents_Event.Open { add { lock (sync) open += value; } remove { lock (sync) open -= value; } }
		event ItemEvents_WriteEventHandler ItemEvents_Event.Write { add { lock (sync) write += value; } remove { lock (sync) write -= value; } }
		event ItemEvents_CloseEventHandler ItemEvents_Event.Close { add { lock (sync) close += value; } remove { lock (sync) close -= value; } }
		event ItemEvents_SendEventHandler ItemEvents_Event.Send { add { lock (sync) send += value; } remove { lock (sync) send -= value; } }
		event ItemEvents_BeforeCheckNamesEventHandler ItemEvents_Event.BeforeCheckNames { add { lock (sync) beforeCheckNames += value; } remove { lock (sync) beforeCheckNames -= value; } }
		event ItemEvents_ReplyEventHandler ItemEvents_Event.Reply { add { lock (sync) reply += value; } remove { lock (sync) reply -= value; } }
		event ItemEvents_ReplyAllEventHandler ItemEvents_Event.ReplyAll { add { lock (sync) replyAll += value; } remove { lock (sync) replyAll -= value; } }
		event ItemEvents_ForwardEventHandler ItemEvents_Event.Forward { add { lock (sync) forward += value; } remove { lock (sync) forward -= value; } }

		public string Subject { get { return Get<string>("Subject"); } set { Set("Subject", value); } }
		public string Body { get { return Get<string>("Body"); } set { Set("Body", value); } }
		public string Categories { get { return Get<string>("Categories"); } set { Set("Categories", value); } }
		public OlImportance Importance { get { return Get<OlImportance>("Importance"); } set { Set("Importance", value); } }
		public bool UnRead { get { return Get<bool>("UnRead"); } set { Set("UnRead", value); } }
		// "" until the first Save; every move gives a new one.
		public string EntryID { get { lock (sync) return entryId; } }
		public object Parent { get { lock (sync) return parent; } }
		public bool Saved { get { lock (sync) return entryId != "" && !dirty; } }
		public UserProperties UserProperties { get { return userProperties; } }
		public Links Links { get { return links; } }

		// Write (which may cancel), then the item is stored in its folder: ItemAdd the first time,
		// ItemChange after.
		public void Save()
		{
			if (Host.RaiseCancel(write))
				return;
			MAPIFolder folder;
			lock (sync) {
				if (entryId == "")
					entryId = Host.NewId();
				dirty = false;
				TakeSnapshot();
				folder = parent;
			}
			folder.Items.Put(this);
		}

		// The item's Close (which may cancel); then olSave saves, olPromptForSave saves when
		// changed (the host asks no question), olDiscard drops the changes since the last save; the
		// inspector showing the item closes.
		public void Close(OlInspectorClose SaveMode)
		{
			if (Host.RaiseCancel(close))
				return;
			bool changed;
			lock (sync)
				changed = dirty;
			if (SaveMode == OlInspectorClose.olSave || (SaveMode == OlInspectorClose.olPromptForSave && changed))
				Save();
			else if (SaveMode == OlInspectorClose.olDiscard)
				Revert();
			Inspector insp = Session.app.Inspectors.Of(this);
			if (insp != null)
				insp.Closed();
		}

		// Into Deleted Items with a new EntryID; from Deleted Items it is gone.
		public void Delete()
		{
			CloseWindow();
			MAPIFolder deleted = Session.GetDefaultFolder(OlDefaultFolders.olFolderDeletedItems);
			MAPIFolder folder;
			lock (sync) {
				if (entryId == "")
					return;
				folder = parent;
			}
			if (folder == deleted)
				folder.Items.Take(this);
			else
				MoveTo(deleted);
		}

		public object Move(MAPIFolder DestFldr)
		{
			MoveTo(DestFldr);
			return this;
		}

		// Opens an inspector on the item: Inspectors.NewInspector, then the item's Open.
		public void Display(object Modal)
		{
			Session.app.Inspectors.Show(this);
		}

		internal void MoveTo(MAPIFolder dest)
		{
			MAPIFolder from;
			bool stored;
			lock (sync) {
				from = parent;
				stored = entryId != "";
			}
			if (stored)
				from.Items.Take(this);
			lock (sync) {
				parent = dest;
				entryId = Host.NewId();
			}
			dest.Items.Put(this);
		}

		internal bool RaiseOpen()
		{
			return Host.RaiseCancel(open);
		}

		// The window showing the item goes away (Delete, Post, Send): the item's Close, whose
		// Cancel cannot keep it, then the inspector's Close.
		internal void CloseWindow()
		{
			Inspector insp = Session.app.Inspectors.Of(this);
			if (insp == null)
				return;
			Host.RaiseCancel(close);
			insp.Closed();
		}

		void TakeSnapshot()
		{
			lock (sync) {
				savedFields = new Dictionary<string, object>(fields, StringComparer.OrdinalIgnoreCase);
				savedProperties = userProperties.Snapshot();
			}
		}

		void Revert()
		{
			KeyValuePair<string, object>[] properties;
			lock (sync) {
				fields.Clear();
				foreach (KeyValuePair<string, object> f in savedFields)
					fields[f.Key] = f.Value;
				properties = savedProperties;
				dirty = false;
			}
			userProperties.Restore(properties);
		}

		// A user property of that name, else a built-in field, compared as text without case.
		internal bool Matches(string name, string value)
		{
			object v;
			UserProperty p = userProperties.Find(name, null);
			if (p != null)
				v = p.Value;
			else {
				lock (sync) {
					if (!fields.TryGetValue(name, out v))
						return false;
				}
			}
			string s = (v is Enum) ? Convert.ToInt32(v).ToString() : Convert.ToString(v, CultureInfo.InvariantCulture);
			return string.Equals(s ?? "", value, StringComparison.OrdinalIgnoreCase);
		}

		// A saved copy of this item in folder, with a new EntryID (a sent mail's copy).
		internal ItemBase CopyTo(MAPIFolder folder)
		{
			ItemBase copy = Create(Kind, folder);
			lock (sync) {
				foreach (KeyValuePair<string, object> f in fields)
					copy.fields[f.Key] = f.Value;
				lock (NamedProperties) {
					foreach (KeyValuePair<int, object> n in NamedProperties)
						copy.NamedProperties[n.Key] = n.Value;
				}
			}
			copy.userProperties.Restore(userProperties.Snapshot());
			foreach (Link l in links)
				copy.links.Add(l.Item);
			lock (copy.sync) {
				copy.entryId = Host.NewId();
				copy.dirty = false;
				copy.TakeSnapshot();
			}
			folder.Items.Put(copy);
			return copy;
		}
	}

	public class MailItem : ItemBase
	{
		MAPIFolder saveSentMessageFolder;

		internal MailItem(MAPIFolder parent) : base(parent)
		{
			Init("To", "");
			Init("SenderName", "");
		}

		internal override OlItemType Kind { get { return OlItemType.olMailItem; } }

		public string To { get { return Get<string>("To"); } set { Set("To", value); } }
		public string SenderName { get { return Get<string>("SenderName"); } set { Set("SenderName", value); } }

		// Where the sent copy goes; null unless set (then Sent Items).
		public MAPIFolder SaveSentMessageFolder
		{
			get { lock (sync) return saveSentMessageFolder; }
			set {
				lock (sync)
					saveSentMessageFolder = value;
				Touch();
			}
		}

		// BeforeCheckNames and Send (either may cancel); the window closes; the mail goes to the
		// Outbox (ItemAdd there); the sent copy lands with a new EntryID in SaveSentMessageFolder or
		// Sent Items (ItemAdd) and the mail leaves the Outbox.
		public void Send()
		{
			if (Host.RaiseCancel(beforeCheckNames))
				return;
			if (Host.RaiseCancel(send))
				return;
			CloseWindow();
			NameSpace ns = Session;
			MAPIFolder outbox = ns.GetDefaultFolder(OlDefaultFolders.olFolderOutbox);
			MoveTo(outbox);
			MAPIFolder target = SaveSentMessageFolder ?? ns.GetDefaultFolder(OlDefaultFolders.olFolderSentMail);
			MailItem sent = (MailItem)CopyTo(target);
			lock (sent.sync)
				sent.saveSentMessageFolder = null;
			outbox.Items.Take(this);
		}

		public MailItem Reply() { return Respond("RE: ", SenderName, reply); }

		public MailItem ReplyAll()
		{
			string to = string.Join("; ", new string[] { SenderName, To }.Where(s => !string.IsNullOrEmpty(s)));
			return Respond("RE: ", to, replyAll);
		}

		public MailItem Forward() { return Respond("FW: ", "", forward); }

		// A new unsaved mail in Drafts; the event on this mail gets it and may cancel (then null).
		MailItem Respond(string prefix, string to, Delegate handlers)
		{
			MailItem response = new MailItem(Session.GetDefaultFolder(OlDefaultFolders.olFolderDrafts));
			string subject = Subject ?? "";
			response.Subject = subject.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? subject : prefix + subject;
			response.To = to;
			response.Body = "\r\n\r\n-----Original Message-----\r\n" + Body;
			return Host.RaiseCancel(handlers, response) ? null : response;
		}
	}

	public class PostItem : ItemBase
	{
		internal PostItem(MAPIFolder parent) : base(parent)
		{
		}

		internal override OlItemType Kind { get { return OlItemType.olPostItem; } }

		// Saves the post into its folder and closes its window.
		public void Post()
		{
			Save();
			CloseWindow();
		}
	}

	public class TaskItem : ItemBase
	{
		// Outlook's "no date".
		static readonly DateTime None = new DateTime(4501, 1, 1);

		internal TaskItem(MAPIFolder parent) : base(parent)
		{
			Init("Status", OlTaskStatus.olTaskNotStarted);
			Init("StartDate", None);
		}

		internal override OlItemType Kind { get { return OlItemType.olTaskItem; } }

		public OlTaskStatus Status { get { return Get<OlTaskStatus>("Status"); } set { Set("Status", value); } }
		public DateTime StartDate { get { return Get<DateTime>("StartDate"); } set { Set("StartDate", value); } }
	}

	public class ContactItem : ItemBase
	{
		internal ContactItem(MAPIFolder parent) : base(parent)
		{
			Init("FullName", "");
			Init("Email1Address", "");
		}

		internal override OlItemType Kind { get { return OlItemType.olContactItem; } }

		// A contact's subject is its name.
		public string FullName
		{
			get { return Get<string>("FullName"); }
			set {
				Set("FullName", value);
				Subject = value;
			}
		}

		public string Email1Address { get { return Get<string>("Email1Address"); } set { Set("Email1Address", value); } }
	}

	public class AppointmentItem : ItemBase
	{
		internal AppointmentItem(MAPIFolder parent) : base(parent)
		{
		}

		internal override OlItemType Kind { get { return OlItemType.olAppointmentItem; } }
	}

	public class UserProperties
	{
		readonly ItemBase item;
		readonly List<UserProperty> list = new List<UserProperty>();

		internal UserProperties(ItemBase item)
		{
			this.item = item;
		}

		// By name (null when missing) or 1-based index.
		public UserProperty this[object Index]
		{
			get {
				string name = Index as string;
				if (name != null)
					return Find(name, null);
				lock (list)
					return Host.At(list, Index);
			}
		}

		// Returns the existing property of that name if there is one.
		public UserProperty Add(string Name, OlUserPropertyType Type, object AddToFolderFields, object DisplayFormat)
		{
			UserProperty p;
			lock (list) {
				p = Find(Name, null);
				if (p != null)
					return p;
				p = new UserProperty(this, Name, null);
				list.Add(p);
			}
			item.Touch();
			return p;
		}

		public UserProperty Find(string Name, object Custom)
		{
			lock (list)
				return list.FirstOrDefault(p => string.Equals(p.Name, Name, StringComparison.OrdinalIgnoreCase));
		}

		internal void Changed()
		{
			item.Touch();
		}

		internal void Remove(UserProperty p)
		{
			bool removed;
			lock (list)
				removed = list.Remove(p);
			if (removed)
				item.Touch();
		}

		internal KeyValuePair<string, object>[] Snapshot()
		{
			lock (list)
				return list.Select(p => new KeyValuePair<string, object>(p.Name, p.Value)).ToArray();
		}

		internal void Restore(KeyValuePair<string, object>[] saved)
		{
			lock (list) {
				list.Clear();
				foreach (KeyValuePair<string, object> p in saved)
					list.Add(new UserProperty(this, p.Key, p.Value));
			}
		}
	}

	public class UserProperty
	{
		readonly UserProperties owner;
		readonly string name;
		object value;

		internal UserProperty(UserProperties owner, string name, object value)
		{
			this.owner = owner;
			this.name = name;
			this.value = value;
		}

		public string Name { get { return name; } }

		public object Value
		{
			get { lock (this) return value; }
			set {
				bool changed;
				lock (this) {
					changed = !Equals(this.value, value);
					this.value = value;
				}
				if (changed)
					owner.Changed();
			}
		}

		public void Delete()
		{
			owner.Remove(this);
		}
	}

	public class Links : IEnumerable
	{
		readonly ItemBase item;
		readonly List<Link> list = new List<Link>();

		internal Links(ItemBase item)
		{
			this.item = item;
		}

		public int Count { get { lock (list) return list.Count; } }
		public IEnumerator GetEnumerator() { lock (list) return list.ToArray().GetEnumerator(); }

		// Throws when the item is linked already.
		public Link Add(object Item)
		{
			ItemBase target = Item as ItemBase;
			if (target == null)
				throw new COMException("Only Outlook items can be linked.", unchecked((int)0x80070057));
			Link link = new Link(target);
			lock (list) {
				if (list.Any(l => l.Item == target || (target.EntryID != "" && ((ItemBase)l.Item).EntryID == target.EntryID)))
					throw new COMException("The item is already linked.", unchecked((int)0x80040109));
				list.Add(link);
			}
			item.Touch();
			return link;
		}

		// 1-based.
		public void Remove(object Index)
		{
			lock (list)
				list.Remove(Host.At(list, Index));
			item.Touch();
		}
	}

	public class Link
	{
		readonly ItemBase item;

		internal Link(ItemBase item)
		{
			this.item = item;
		}

		public object Item { get { return item; } }

		public string Name
		{
			get {
				ContactItem contact = item as ContactItem;
				return (contact != null) ? contact.FullName : item.Subject;
			}
		}
	}
}
