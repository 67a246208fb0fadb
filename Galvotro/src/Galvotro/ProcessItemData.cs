/*
 * Holds an action name, an Outlook item and a folder as one record, compares two records field by
 * field, and clears all three fields on Release.
 */
using System;

using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;

namespace Galvotro
{
	public class ProcessItemData
	{
		public String action;
		public Object item;
		public MAPIFolder folder;

		public ProcessItemData(String action, Object item, MAPIFolder folder)
		{
			this.action = action;
			this.item = item;
			this.folder = folder;
		}

		/// <summary>
		/// Delegates to the instance Equals of item1.
		/// </summary>
		public static bool Equals(object item1, object item2)
		{
			ProcessItemData pItem1 = item1 as ProcessItemData;
			return pItem1.Equals(item2) ;
		}

		public override bool Equals(object item)
		{
			ProcessItemData pItem = item as ProcessItemData;
			// The action strings are compared by value, while item and folder are compared by
			// reference.
			return pItem != null &&
							(pItem.action == action) &&
							(pItem.item == this.item) &&
							(pItem.folder == folder);
		}

		public void Release()
		{
			action = null;
			item = null;
			folder = null;
		}
	}
}
