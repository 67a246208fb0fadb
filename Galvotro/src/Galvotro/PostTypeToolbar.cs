/*
 * Builds an inspector command bar with a post-type combo box, a contacts combo box and two
 * buttons, and tracks edits so the parent toolbar can be told of changes. PostType maps combo text
 * to list indexes 1 to 5 and records the index it sets. IsPostTypeChanged compares the combo
 * against that record and then updates it. Contacts holds contact guids, fills the combo with
 * their names and sets contactsChanged. Add must run first, since the properties and handlers look
 * up the controls it creates.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Outlook = Microsoft.Office.Interop.Outlook;
using Extensibility;

namespace Galvotro
{
	/// <summary>
	/// PostTypeToolbar.  You can create multiple PostTypeToolbars.
	/// </summary>
	public class PostTypeToolbar : ToolbarWrapper
	{
        private string Id;

        public static string ItemName = "Galvotro PostType";
        private CommandBarHandler commandBarHandler;
        private ArrayList contacts;

        /// <summary>
        /// Destroys the controls before the base cleanup. Unlike the task toolbar's Dispose, an
        /// exception from Destroy is not caught here.
        /// </summary>
        public override void Dispose()
        {
            Connect.logMessage("+++PostTypeToolbar.Dispose() entry");

            if (commandBarHandler != null)
            {
                commandBarHandler.Destroy();
                commandBarHandler = null;
            }

            base.Dispose();

            Connect.logMessage("---PostTypeToolbar.Dispose() exit");
		}

		/// <summary>
		/// The index last recorded by the PostType setter or by IsPostTypeChanged; 0 means none has
		/// been recorded yet.
		/// </summary>
		private int oldPostTypeIndex = 0;
		/// <summary>
		/// Set by the Contacts setter whenever the list is replaced; nothing in this class resets
		/// it.
		/// </summary>
		public bool contactsChanged = false;

		public PostTypeToolbar(string id) : base(ItemName)
		{
            Id = id;
        }

        public void Add(Outlook.Inspector inspector, GalvotroToolbar parent)
        {
            Inspector = inspector;
            Parent = parent;
            commandBarHandler = new CommandBarHandler(inspector.CommandBars, ItemName);
            // Listed in the order the PostType setter maps to indexes 1 to 5.
            CommandBarComboBox postType = commandBarHandler.AddComboBox("Post Type", "PostType" + Id, 120, new _CommandBarComboBoxEvents_ChangeEventHandler(combo_PostTypeChanged));
            foreach (string s in new string[] { "Call", "Meeting", "Instant Message", "Follow Up", "Other" })
                postType.AddItem(s, System.Reflection.Missing.Value);
            commandBarHandler.AddComboBox("Contacts", "ContactsCombo" + Id, 150, new _CommandBarComboBoxEvents_ChangeEventHandler(combo_ContactsChange));
            commandBarHandler.AddButton("Contacts", "Contacts" + Id, 0, new _CommandBarButtonEvents_ClickEventHandler(btn_ContactsClick));
            commandBarHandler.AddButton("Guid Search", "GuidSearch" + Id, 0, new _CommandBarButtonEvents_ClickEventHandler(guidSearch_Click));
        }
		
		public string PostType
		{
			// Returns null when the lookup throws or finds no control; otherwise it returns the
			// combo's current text.
			get
			{
				CommandBarComboBox t = null;
				
				try
                {
                    t = commandBarHandler.FindControl(Microsoft.Office.Core.MsoControlType.msoControlDropdown, "PostType" + Id) as CommandBarComboBox;
                }
                catch (Exception e)
                {
                    Connect.logMessage("PostTypeToolbar.get_PostType: " + e);
                    return null;
                }

				if (t == null)
					return null;
				else
					return t.Text;
			}
			set
			{
				CommandBarComboBox t = null;

				try
                {
                    t = commandBarHandler.FindControl(Microsoft.Office.Core.MsoControlType.msoControlDropdown, "PostType" + Id) as CommandBarComboBox;
                }
                catch (Exception e)
                {
                    Connect.logMessage("PostTypeToolbar.set_PostType: " + e);
                    return;
                }

				if (t != null)
				{
					// Any value other than the first four, including null and "Other", selects
					// index 5. For example, "Meeting" gives 2. Recording the index means a later
					// IsPostTypeChanged reports no change for a value set here.
					int index = 5;
					if (value == "Call")
						index = 1;
					else if (value == "Meeting")
						index = 2;
					else if (value == "Instant Message")
						index = 3;
					else if (value == "Follow Up")
						index = 4;
					oldPostTypeIndex = index;
					t.ListIndex = index;
				}
			}
		}

		public bool IsPostTypeChanged()
		{
			CommandBarComboBox t = null;

			try
            {
                 t = commandBarHandler.FindControl(MsoControlType.msoControlDropdown, "PostType" + Id) as CommandBarComboBox;
            }
            catch (Exception e)
            {
                Connect.logMessage("PostTypeToolbar.IsPostTypeChanged: " + e);
                return false;
            }

			// If no control is found, t is null and reading ListIndex throws
			// NullReferenceException outside the try. Updating the record means each change is
			// reported once.
			bool changed = oldPostTypeIndex != t.ListIndex;
			oldPostTypeIndex = t.ListIndex;
			return changed;
		}
		
		public ArrayList Contacts
		{
			get
			{
				return contacts;
			}
			set
			{
				// The lookup runs before the comparison, even when the value is unchanged.
				CommandBarComboBox t = commandBarHandler.FindControl(MsoControlType.msoControlDropdown, "ContactsCombo" + Id) as CommandBarComboBox;
				
				// Compares references only. A different list with the same guids counts as a
				// change, but editing the same list object does not. Assigning null empties the
				// combo.
				if (contacts != value)
				{
					contacts = value;
                    contactsChanged = true;
                    if (t != null)
                    {
                        t.Clear();
                        if (value != null)
                        {
                            foreach (string guid in contacts)
                            {
                                t.AddItem(Connect.db.MapContactGuidToName(guid), System.Reflection.Missing.Value);
                            }
                            // Combo indices start at 1, so this selects the first contact. An
                            // empty list has nothing to select.
                            if (contacts.Count > 0)
                                t.ListIndex = 1;
                        }
                    }
				}
			}
		}

        /// <summary>
        /// Offers the current contacts as the starting choice. A null answer leaves everything
        /// unchanged. For posts, the contact names are also written to the PostContact property.
        /// </summary>
        private void btn_ContactsClick(Microsoft.Office.Core.CommandBarButton Ctrl, ref bool CancelDefault)
        {
            if (Connect.AskHtmlQuestionWhileComposing())
            {
                ArrayList who = ToolbarWrapper.AskForWho(Contacts);

                if (who != null)
                {
                    Connect.logMessage("btn_ContactsClick: Replacing old Contacts = '" + Contacts + "' with '" + who + "'");
                    Contacts = who;
                    Parent.Changed();
                    if (Parent.GetItem() is Outlook.PostItem)
                    {
                        ItemDatabase.SetOutlookProperty(Parent.GetItem(), "PostContact",
                            Connect.db.MapListOfContactGuidsToNameString(who), true, Type.Missing);
                    }
                }
            }
        }

        private void combo_ContactsChange(Microsoft.Office.Core.CommandBarComboBox Ctrl)
        {
            Parent.Changed();
        }

        /// <summary>
        /// The change is passed to the parent only after AskHtmlQuestionWhileComposing returns true
        /// and the index really differs from the recorded one.
        /// </summary>
        private void combo_PostTypeChanged(Microsoft.Office.Core.CommandBarComboBox Ctrl)
        {
            if (Connect.AskHtmlQuestionWhileComposing())
            {
                if (IsPostTypeChanged())
                {
                    Parent.Changed();
                }
            }
        }

        /// <summary>
        /// Treats the post's subject as a guid and reports where the matching item is stored. If
        /// the item is not a PostItem, the cast gives null and the Subject read throws; nothing
        /// here catches it.
        /// </summary>
        private void guidSearch_Click(Microsoft.Office.Core.CommandBarButton button, ref bool cancel)
        {
            string guid = (Parent.GetItem() as Outlook.PostItem).Subject;
            object item = ItemDatabase.FindItemByGuid(guid);
            if (item != null)
            {
                string entryID, storeID;
                ItemDatabase.GetOutlookIdFromItem(item, out entryID, out storeID);
                MessageBox.Show(string.Format("Guid {0} is located in entry {1}, store {2}", 
                    guid, entryID, storeID));
            }
            else
                MessageBox.Show("Not found");
        }
	}
}
