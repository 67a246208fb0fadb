using System;
using System.Collections;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Redemption;
using outlook = Microsoft.Office.Interop.Outlook;

namespace Galvotro {
	public class ToolbarWrapper : IDisposable {
		private outlook.Inspector inspector = null;
		private string name;
		private GalvotroToolbar parent = null;

		// Local properties used for temporarily holding the status of the attached controls until the toolbar gets displayed by Outlook
		private System.Collections.Hashtable localProperties = null;

		/// <summary>
		/// The default constructor 
		/// </summary>
		public ToolbarWrapper( ) {

		}

		public ToolbarWrapper( string name ) {
			this.name = name;
		}

		public virtual void Dispose( ) {
			Connect.logMessage("+++ToolbarWrapper.Delete() entry");
			
			// Only drops the references; the COM objects themselves are not released here.
			inspector = null;
			parent = null;

			localProperties = null;

			Connect.logMessage("---ToolbarWrapper.Delete() exit");
		}

		protected outlook.Inspector Inspector {
			get {
				return inspector;
			}
			set {
				inspector = value;
			}
		}

		protected string Name {
			get {
				return name;
			}
			set {
				name = value;
			}
		}

		protected GalvotroToolbar Parent {
			get {
				return parent;
			}
			set {
				parent = value;
			}
		}

		/// <summary>
		/// Returns the toolbar this object wraps, getting it out of the Inspector object stored internally
		/// </summary>
		/// <returns>The CommandBar object from the Inspector object's CommandBars property</returns>
		public CommandBar GetCommandBar( ) {
			CommandBar res;

			if (inspector != null)
				try {
					// Throws when no bar of this name exists, and that case is turned into null.
					res = inspector.CommandBars[Name] as CommandBar;
				} catch ( System.Exception ) {
					res = null;
				}
			else
				res = null;

			return res;
		}

		/// <summary>
		/// Given a control type to help disambiguate CommandBarControls, find it in the CommandBar's Controls collection - preferred method
		/// </summary>
		/// <param name="type">a CommandBarControl Type for diambiguation, if neccessary, of controls in CommandBar's Contorl list</param>
		/// <param name="tag">The tag to be searched for in CommandBar.FindControl, according to the help the tag is BUGGY and does an improper substring search</param>
		/// <returns>Contol List Item to be set/cleared</returns>
		public CommandBarControl GetControlItem( MsoControlType type, string tag ) {
			CommandBar cb = GetCommandBar( );
			// FindControl matches the tag by substring, so tags that contain one another can match
			// the wrong control.
			return ((cb != null) ? cb.FindControl( type, Missing.Value, tag, Missing.Value, Missing.Value ) : null);
		}

		/// <summary>
		/// Joins the GUIDs with newline characters, with no separator at the ends. For example,
		/// ["a","b"] gives "a\nb", and an empty list gives "".
		/// </summary>
		public static string ConvertListToString( System.Collections.ArrayList list ) {
			string res = "";
			foreach (string guid in list) {
				if (res != "")
					res += "\n";
				res += guid;
			}
			return res;
		}

		/// <summary>
		/// Always returns a list, which is empty when the user cancels or the dialog fails. The
		/// given list is never modified.
		/// </summary>
		public static System.Collections.ArrayList AskForWho( System.Collections.ArrayList who ) {
			MAPIUtils mapiUtils = Connect.getApp().CreateObject( "psRedemption.psMAPIUtils" ) as MAPIUtils;

			// Create an empty recipients list 
			SafeMailItem rmail = Connect.getApp().CreateObject( "psRedemption.psSafeMailItem" ) as SafeMailItem;
			// A new mail item is used only to hold recipients for the address book dialog.
			rmail.Item = Connect.getApp().CreateItem( outlook.OlItemType.olMailItem );
			SafeRecipients rs = null;

			// Copy the given contacts to the recipient list for the address book UI
			if (who != null) {
				SafeContactItem sci = Connect.getApp().CreateObject( "psRedemption.psSafeContactItem" ) as SafeContactItem;
				foreach (string guid in who) {
					outlook.ContactItem ci = Connect.db.MapContactGuidToContact( guid );
					sci.Item = ci;
					string email = sci.Email1Address;
					try {
						// Contacts whose address cannot be added are skipped silently.
						rmail.Recipients.Add( email );
					} catch (System.Exception ) {
						continue;
					}
				}
				Connect.ReleaseComObject( sci, "SafeContactItem" );
				// rs stays null when who is null, so the dialog opens with no preselected names.
				rs = rmail.Recipients;
			}

			SafeRecipients selected = null;
			try {
				// Give the recipients collection to the built-in address-book UI
				mapiUtils.AddressBookFilter = "Contacts";

				selected = mapiUtils.AddressBook(
					rs,
					"Select Names...",
					false,
					true,
					1,
					"Who",
					Missing.Value,
					Missing.Value,
					Connect.getApp( ).ActiveWindow( )
					);
			} catch (System.Exception ) {
			}

			System.Collections.ArrayList res = new System.Collections.ArrayList( );
			if (selected != null) {
				try {
					if (Connect.olNS != null) {
						// Lookups of contacts from recipients run inside a session logon; the
						// finally block logs off even if a lookup throws.
						Connect.olNS.Logon( Missing.Value, Missing.Value, false, false );
						foreach ( SafeRecipient r in selected) {
							string entryId = null;
							outlook.ContactItem ci = Connect.ContactFromSafeRecipient( r, ref entryId );
							if (ci != null) {
								res.Add( Connect.db.GetGuid( ci ) );
							} else {
								// Recipients with no matching contact are logged and left out of
								// the result.
								Connect.logMessage( "AskForWho: didn't find contact for \"" + r.AddressEntry.Name + "\" with entryid " + entryId );
							}
						}
					}
				} catch (System.Exception ) {
				} finally {
					if (Connect.olNS != null)
						Connect.olNS.Logoff( );
				}
			}

			// Release the safe recipient (that could have been created by a COM wrapper function in Redemption)
			mapiUtils.Cleanup( );

			Connect.ReleaseComObject( rmail, "SafeMailItem" );
			Connect.ReleaseComObject( selected, "SafeRecipients" );

			return res;
		}
	}
}
