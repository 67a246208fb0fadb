/*
 * Supplies fixed display data: entry lists and pixel widths for combo boxes, plus constant ids
 * from four properties. Each list method builds a new ArrayList per call, so callers may change it
 * freely.
 */
using System.Collections;

namespace Galvotro
{
	public class OutlookInfo
	{
		public OutlookInfo()
		{
		}

		public ArrayList GetFlagRequestStrings()
		{
			ArrayList	flagRequests = new ArrayList();

			flagRequests.Add("Call");
			flagRequests.Add("Do Not Forward");
			flagRequests.Add("eMail");
			flagRequests.Add("Forward");
			flagRequests.Add("Instant Message");
			flagRequests.Add("No Response Necessary");
			flagRequests.Add("Read");
			flagRequests.Add("Reply");
			flagRequests.Add("Reply To All");
			flagRequests.Add("Review");

			return flagRequests;
		}

		public int GetFlagRequestComboWidth()	{ return 140; }

		public ArrayList GetHoursInDayStrings()
		{
			ArrayList	hourList = new ArrayList();

			// Index equals the 24-hour hour: 0 is 12 AM, 12 is 12 PM. One-digit hours get a
			// leading space so all entries are five characters wide.
			hourList.Add("12 AM");
			hourList.Add(" 1 AM");
			hourList.Add(" 2 AM");
			hourList.Add(" 3 AM");
			hourList.Add(" 4 AM");
			hourList.Add(" 5 AM");
			hourList.Add(" 6 AM");
			hourList.Add(" 7 AM");
			hourList.Add(" 8 AM");
			hourList.Add(" 9 AM");
			hourList.Add("10 AM");
			hourList.Add("11 AM");
			hourList.Add("12 PM");
			hourList.Add(" 1 PM");
			hourList.Add(" 2 PM");
			hourList.Add(" 3 PM");
			hourList.Add(" 4 PM");
			hourList.Add(" 5 PM");
			hourList.Add(" 6 PM");
			hourList.Add(" 7 PM");
			hourList.Add(" 8 PM");
			hourList.Add(" 9 PM");
			hourList.Add("10 PM");
			hourList.Add("11 PM");

			return hourList;
		}
		public int GetHoursInDayComboWidth()	{ return 75; }
		/// <summary>
		/// As an index into GetHoursInDayStrings, 17 picks " 5 PM".
		/// </summary>
		public int GetHoursInDayDefault()		{ return 17; }

		public ArrayList GetReminderDays()
		{
			ArrayList reminderDays = new ArrayList();

			// Index 0 means no reminder and 1 and 2 are relative days; the weekdays after them run
			// Monday to Sunday in fixed order, not counted from today.
			reminderDays.Add("None");
			reminderDays.Add("Today");
			reminderDays.Add("Tomorrow");
			reminderDays.Add("Monday");
			reminderDays.Add("Tuesday");
			reminderDays.Add("Wednesday");
			reminderDays.Add("Thursday");
			reminderDays.Add("Friday");
			reminderDays.Add("Saturday");
			reminderDays.Add("Sunday");
			return reminderDays;
		}

		public int GetReminderDaysComboWidth()	{ return 85; }


		public int ClearedFlagFaceID
		{
            get { return 9642; }
		}

		public int SetFlagFaceID
		{
            get { return 7466; }
		}

		public int TaskFaceID
		{
            get { return 837; }
		}

		public int ApptFaceID
		{
            get { return 1106; }
		}
	}
}
