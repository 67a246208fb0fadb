// Stand-in for Redemption (the Outlook Redemption COM library the add-in installs with it); the
// real one needs Outlook, a host program that cannot run here. Written for this project's tests
// and example, over the in-memory Outlook of Outlook.cs: the safe items read the wrapped item,
// named properties (set_Fields) are kept on that item, and the address book dialog is the host's.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Outlook;

namespace Redemption
{
	internal static class Safe
	{
		static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

		internal static ItemBase Wrap(object item)
		{
			if (item != null && !(item is ItemBase))
				throw new ArgumentException("Item must be an Outlook item.");
			return (ItemBase)item;
		}

		internal static ItemBase Need(ItemBase item)
		{
			if (item == null)
				throw new COMException("Item property has not been set.", unchecked((int)0x80004005));
			return item;
		}

		// One id per named property, placed in the upper 16 bits like a MAPI property tag.
		internal static int IdOf(string guid, string name)
		{
			string key = (guid ?? "").ToUpperInvariant() + "|" + name;
			lock (ids) {
				int id;
				if (!ids.TryGetValue(key, out id)) {
					id = 0x8000 + ids.Count;
					ids[key] = id;
				}
				return id << 16;
			}
		}

		internal static object Get(ItemBase item, int tag)
		{
			item = Need(item);
			lock (item.NamedProperties) {
				object v;
				return item.NamedProperties.TryGetValue(tag, out v) ? v : null;
			}
		}

		internal static void Set(ItemBase item, int tag, object value)
		{
			item = Need(item);
			lock (item.NamedProperties) {
				if (value == null)
					item.NamedProperties.Remove(tag);
				else
					item.NamedProperties[tag] = value;
			}
		}
	}

	[ComVisible(true), ProgId("psRedemption.psSafeMailItem")]
	public class SafeMailItem
	{
		ItemBase item;
		SafeRecipients recipients;

		public object Item
		{
			get { return item; }
			set {
				lock (this) {
					item = Safe.Wrap(value);
					recipients = null;
				}
			}
		}

		public string Body { get { return Safe.Need(item).Body; } }
		public string To { get { return Safe.Need(item).Get<string>("To"); } }
		public string SenderName { get { return Safe.Need(item).Get<string>("SenderName"); } }

		// The recipients of the wrapped mail; Add also adds the name to its To.
		public SafeRecipients Recipients
		{
			get {
				lock (this) {
					if (recipients == null)
						recipients = new SafeRecipients(Safe.Need(item));
					return recipients;
				}
			}
		}

		public int GetIDsFromNames(string guid, string name) { return Safe.IdOf(guid, name); }
		public object get_Fields(int PropTag) { return Safe.Get(item, PropTag); }
		public void set_Fields(int PropTag, object Value) { Safe.Set(item, PropTag, Value); }
	}

	[ComVisible(true), ProgId("psRedemption.psSafePostItem")]
	public class SafePostItem
	{
		ItemBase item;

		public object Item { get { return item; } set { item = Safe.Wrap(value); } }
		public string Body { get { return Safe.Need(item).Body; } }
		public int GetIDsFromNames(string guid, string name) { return Safe.IdOf(guid, name); }
		public object get_Fields(int PropTag) { return Safe.Get(item, PropTag); }
		public void set_Fields(int PropTag, object Value) { Safe.Set(item, PropTag, Value); }
	}

	[ComVisible(true), ProgId("psRedemption.psSafeContactItem")]
	public class SafeContactItem
	{
		ItemBase item;

		public object Item { get { return item; } set { item = Safe.Wrap(value); } }
		public string Email1Address { get { return Safe.Need(item).Get<string>("Email1Address"); } }
	}

	[ComVisible(true), ProgId("psRedemption.psMAPIUtils")]
	public class MAPIUtils
	{
		internal _Application app;

		public string AddressBookFilter { get; set; }

		// The dialog is the host's: the user picks every contact in the Contacts folder that has
		// an email address (only the first when OneAddress is true).
		public SafeRecipients AddressBook(object Recipients, object Title, object OneAddress, object ForceResolution, object RecipLists, object ToLabel, object CcLabel, object BccLabel, object ParentWindow)
		{
			_Application outlook = app ?? _Application.Last;
			if (outlook == null)
				throw new COMException("No MAPI session.", unchecked((int)0x80040111));
			MAPIFolder contacts = outlook.GetNamespace("MAPI").GetDefaultFolder(OlDefaultFolders.olFolderContacts);
			SafeRecipients chosen = new SafeRecipients(null);
			foreach (object o in contacts.Items) {
				ContactItem c = o as ContactItem;
				if (c == null)
					continue;
				string address = c.Email1Address;
				if (string.IsNullOrEmpty(address))
					continue;
				chosen.Append(new SafeRecipient(string.IsNullOrEmpty(c.FullName) ? address : c.FullName, address, c.EntryID));
				if (OneAddress is bool && (bool)OneAddress)
					break;
			}
			return chosen;
		}

		public void Cleanup()
		{
			app = null;
		}
	}

	public class SafeRecipients : IEnumerable
	{
		readonly ItemBase mail;
		readonly List<SafeRecipient> list = new List<SafeRecipient>();

		// From the mail's To, or empty (mail == null).
		internal SafeRecipients(ItemBase mail)
		{
			this.mail = mail;
			if (mail != null) {
				foreach (string name in (mail.Get<string>("To") ?? "").Split(';').Select(n => n.Trim()).Where(n => n != ""))
					list.Add(Resolve(name));
			}
		}

		public IEnumerator GetEnumerator() { lock (list) return list.ToArray().GetEnumerator(); }

		public SafeRecipient Add(string Name)
		{
			SafeRecipient r = Resolve(Name);
			string to;
			lock (list) {
				list.Add(r);
				to = string.Join("; ", list.Select(x => x.Name));
			}
			if (mail != null)
				mail.Set("To", to);
			return r;
		}

		internal void Append(SafeRecipient r)
		{
			lock (list)
				list.Add(r);
		}

		// A contact whose name or email address is Name, else an unresolved recipient.
		SafeRecipient Resolve(string name)
		{
			if (name == null)
				throw new COMException("A recipient needs a name.", unchecked((int)0x80070057));
			if (mail != null) {
				MAPIFolder contacts = mail.Session.GetDefaultFolder(OlDefaultFolders.olFolderContacts);
				foreach (object o in contacts.Items) {
					ContactItem c = o as ContactItem;
					if (c == null)
						continue;
					string address = (!string.IsNullOrEmpty(c.Email1Address) && string.Equals(c.Email1Address, name, StringComparison.OrdinalIgnoreCase)) ? c.Email1Address : null;
					if (address == null && string.Equals(c.FullName, name, StringComparison.OrdinalIgnoreCase))
						address = c.Email1Address;
					if (address != null)
						return new SafeRecipient(string.IsNullOrEmpty(c.FullName) ? address : c.FullName, address, c.EntryID);
				}
			}
			return new SafeRecipient(name, name.Contains("@") ? name : "", "");
		}
	}

	public class SafeRecipient
	{
		readonly AddressEntry entry;

		internal SafeRecipient(string name, string address, string id)
		{
			entry = new AddressEntry(id, name, address);
		}

		public string Name { get { return entry.Name; } }
		public string Address { get { return entry.Address; } }
		public AddressEntry AddressEntry { get { return entry; } }
	}

	public class AddressEntry
	{
		internal AddressEntry(string id, string name, string address)
		{
			ID = id;
			Name = name;
			Address = address;
		}

		// The contact's EntryID ("" for an address that is no contact).
		public string ID { get; private set; }
		public string Name { get; private set; }
		public string Address { get; private set; }
	}
}
