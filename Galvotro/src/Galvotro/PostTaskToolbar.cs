/*
 * Builds an Outlook inspector command bar for a post or mail item, with eight buttons that act on
 * the item held by the parent toolbar: linking a new task, opening a new post or mail in the
 * item's folder, doing or undoing its task, and posting or sending it. Add must run before any
 * click, because it stores the inspector and parent and creates the CommandBarHandler the buttons
 * live on. Dispose destroys that handler and releases the task kept by the last Link Task click.
 * FromDateToWhen and ToDate convert between dates and the words shown for them, and map the date
 * 4501-01-01 to and from "None". A static synchronized list collects the guids of tasks being
 * created across all instances.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Outlook = Microsoft.Office.Interop.Outlook;
using Extensibility;

namespace Galvotro
{
    /// <summary>
    /// PostTaskToolbar.  You can create multiple PostTaskToolbars.
    /// </summary>
	public class PostTaskToolbar : ToolbarWrapper
	{
        /// <summary>
        /// Appended to every control tag, so the controls of instances built with different ids
        /// carry different tags.
        /// </summary>
        private string Id;

        /// <summary>
        /// Used as the command bar name both for the base class and for the CommandBarHandler
        /// created in Add.
        /// </summary>
        public static string ItemName = "Galvotro PostTask";
        private CommandBarHandler commandBarHandler;

		/// <summary>
		/// Runs the base cleanup first, then destroys the command bar, then releases the linked
		/// task. A failure in Destroy is only logged, so the task below is still released.
		/// </summary>
		public override void Dispose()
        {
            Connect.logMessage("+++PostTaskToolbar.Delete() entry");

            base.Dispose();

            try
            {
                if (commandBarHandler != null)
                {
                    commandBarHandler.Destroy();
                    commandBarHandler = null;
                }
            }
            catch (Exception e)
            {
                Connect.logMessage("PostTaskToolbar.Delete: " + e);
            }

            Connect.logMessage("---PostTaskToolbar.Delete() exit");

            if (TaskBeingCreated != null)
            {
                Connect.ReleaseComObject(TaskBeingCreated, "TaskBeingCreated");
                TaskBeingCreated = null;
            }
		}

        /// <summary>
        /// This can't be an Outlook.TaskItem because that would cause us to block on attempts 
        /// to set it to null while trying to pass it around overseer.
        /// </summary>
        public object TaskBeingCreated = null;
        /// <summary>
        /// Static and shared by every instance. It is wrapped as synchronized so that clicks on
        /// different toolbars can add to the same list.
        /// </summary>
        public static ArrayList tasksBeingCreated = null;

		public PostTaskToolbar(string id) : base(ItemName)
		{
            Id = id;

            // Only the first constructor creates the list; later instances reuse it.
            if (tasksBeingCreated == null)
            {
                tasksBeingCreated = ArrayList.Synchronized(new ArrayList());
            }
        }

        /// <summary>
        /// Stores the inspector and parent that every click handler reads through Parent. It then
        /// creates the handler on the inspector's command bars and adds the eight buttons, each
        /// tagged with its name plus Id and wired to its click method.
        /// </summary>
        public void Add(Outlook.Inspector inspector, GalvotroToolbar parent)
        {
            Inspector = inspector;
            Parent = parent;
            OutlookInfo oi = new OutlookInfo();
            commandBarHandler = new CommandBarHandler(inspector.CommandBars, ItemName);
            commandBarHandler.AddButton("Link Task", "LinkTask" + Id, oi.TaskFaceID, new _CommandBarButtonEvents_ClickEventHandler(btn_LinkTaskClick));
            commandBarHandler.AddButton("Galvotro", "Galvotro" + Id, 0, new _CommandBarButtonEvents_ClickEventHandler(btn_GalvotroClick));
            commandBarHandler.AddButton("Mailstream", "Mailstream" + Id, 0, new _CommandBarButtonEvents_ClickEventHandler(btn_MailstreamClick));
            commandBarHandler.AddButton("Do Task", "DoTask" + Id, Connect.faceForTask, new _CommandBarButtonEvents_ClickEventHandler(btn_DoTaskClick));
            commandBarHandler.AddButton("Undo Task", "UndoTask" + Id, 0, new _CommandBarButtonEvents_ClickEventHandler(btn_UndoTaskClick));
            commandBarHandler.AddButton("Post Done", "PostDone" + Id, Connect.faceForCheckmark, new _CommandBarButtonEvents_ClickEventHandler(btn_PostDoneClick));
            commandBarHandler.AddButton("Back Post", "BackPost" + Id, 0, new _CommandBarButtonEvents_ClickEventHandler(btn_BackPostClick));
            commandBarHandler.AddButton("Back Task", "BackTask" + Id, 0, new _CommandBarButtonEvents_ClickEventHandler(btn_BackTaskClick));
        }

        /// <summary>
        /// Turns a date into the word shown for it. Its output is meant to be read back by ToDate:
        /// "None", "Today", "Tomorrow", a weekday name, or a short date string. As an example, if
        /// today is Wednesday and the date is Saturday, days is 3, and (3 + 3) % 7 = 6 gives
        /// "Saturday".
        /// </summary>
        public static string FromDateToWhen(DateTime date)
        {
            string output;
            // This exact date is treated as no date, and ToDate turns "None" back into it.
            if (date == new DateTime(4501, 1, 1))
            {
                output = "None";
            }
            else
            {
                DateTime today = DateTime.Today;
                TimeSpan difference = date.Date - today;
                // Days counts calendar days, so any time today, earlier or later, gives 0 and
                // reads "Today", and any time yesterday gives -1.
                int days = difference.Days;
                // Only today and the six days after it get a word. Past dates and dates 7 or more
                // days ahead fall back to the short date string, which ToDate parses back because
                // it starts with a digit.
                if (days < 0 || days > 6)
                    output = date.ToShortDateString();
                else if (days == 0)
                    output = "Today";
                else if (days == 1)
                    output = "Tomorrow";
                else
                {
                    // Adds the day gap to today's weekday and wraps modulo 7. For example, Friday
                    // (5) plus 3 days gives 8 % 7 = 1, Monday.
                    int offset = ((int) today.DayOfWeek + days) % 7;
                    switch (offset)
                    {
                        case 0: output = "Sunday"; break;
                        case 1: output = "Monday"; break;
                        case 2: output = "Tuesday"; break;
                        case 3: output = "Wednesday"; break;
                        case 4: output = "Thursday"; break;
                        case 5: output = "Friday"; break;
                        case 6: output = "Saturday"; break;
                        // offset is always 0 to 6 here, so this branch is not reached.
                        default: output = "Unknown"; break;
                    }
                }
            }
            return output;
        }

        /// <summary>
        /// Reverses FromDateToWhen and adds an hour. "None" gives 4501-01-01. A string starting
        /// with a digit is parsed as a date. Any other word counts forward from today to the named
        /// day and adds the hour. An empty day throws IndexOutOfRangeException at day[0], and a
        /// null day throws NullReferenceException there.
        /// </summary>
        public static DateTime ToDate(string day, string hour)
        {
            DateTime output;

            if (day == "None")
            {
                output = new DateTime(4501, 1, 1);
            }
            else if (day[0] >= '0' && day[0] <= '9')
            {
                // Parsed with the current culture. The hour argument is not applied on this path.
                output = DateTime.Parse(day);
            }
            else
            {
                int offset;
                output = DateTime.Today;
                if (day == "Today")
                    offset = 0;
                else if (day == "Tomorrow")
                    offset = 1;
                else
                {
                    // Starts as today's weekday, so a word that matches no case gives offset 0,
                    // which is today.
                    DayOfWeek dayOfWeek = output.DayOfWeek;
                    switch (day)
                    {
                        case "Monday":
                            dayOfWeek = DayOfWeek.Monday;
                            break;
                        case "Tuesday":
                            dayOfWeek = DayOfWeek.Tuesday;
                            break;
                        case "Wednesday":
                            dayOfWeek = DayOfWeek.Wednesday;
                            break;
                        case "Thursday":
                            dayOfWeek = DayOfWeek.Thursday;
                            break;
                        case "Friday":
                            dayOfWeek = DayOfWeek.Friday;
                            break;
                        case "Saturday":
                            dayOfWeek = DayOfWeek.Saturday;
                            break;
                        case "Sunday":
                            dayOfWeek = DayOfWeek.Sunday;
                            break;
                    }
                    // Counts the days forward to the named weekday, from 0 to 6, and the +7 keeps
                    // the difference from going negative. For example, on a Friday (5) "Monday"
                    // (1) gives (1 - 5 + 7) % 7 = 3, three days ahead. Naming today's own weekday
                    // gives 0.
                    offset = ((int) dayOfWeek - (int) output.DayOfWeek + 7) % 7;
                }
                output = output.AddDays(offset);

                // With no hour given, the default hour count from OutlookInfo is added to
                // midnight.
                if (hour == null || hour == "")
                {
                    OutlookInfo oi = new OutlookInfo();
                    output = output.AddHours(oi.GetHoursInDayDefault());
                }
                else
                {
                    hour = hour.Trim();
                    char[] splitChar = " ".ToCharArray();
                    // Expects "number AM" or "number PM" and splits on the first space. A value
                    // with no space leaves one element, so s[1] throws. A non-numeric first part
                    // makes Convert.ToInt16 throw. For example, "3 PM" gives 15, "12 PM" stays 12
                    // and "12 AM" gives 0. Any other suffix adds the number unchanged.
                    string[] s = hour.Split(splitChar, 2);
                    int n = Convert.ToInt16(s[0]);
                    if (s[1] == "PM")
                    {
                        if (n < 12)
                            n += 12;
                    }
                    else if (s[1] == "AM")
                    {
                        if (n == 12)
                            n = 0;
                    }
                    output = output.AddHours(n);
                }
            }

            return output;
        }
    
        /// <summary>
        /// Links a new task only when ItemDatabase finds a non-empty conversation for the parent's
        /// item; otherwise it explains that the Subject must be entered and committed first. Any
        /// exception is shown in a message box rather than thrown back to Outlook.
        /// </summary>
        private void btn_LinkTaskClick(Microsoft.Office.Core.CommandBarButton Ctrl, ref bool CancelDefault)
        {
            try
            {
                FocusHandler.UpdateFocus();

                string s = ItemDatabase.GetConversation(Parent.GetItem());
                if (s != null && s != "")
                {
                    // Keeps the new task so Dispose can release its COM reference, and records its
                    // guid in the shared, synchronized list that every toolbar uses. A task kept
                    // from an earlier click is released first.
                    if (TaskBeingCreated != null)
                        Connect.ReleaseComObject(TaskBeingCreated, "TaskBeingCreated");
                    TaskBeingCreated = Parent.OpenOtherItemForEdit();
                    tasksBeingCreated.Add(Connect.db.GetGuidWithoutUpdating(TaskBeingCreated));
                }
                else
                {
                    MessageBox.Show("Galvotro requires a Subject to link a task.  If you have not entered " +
                        "a Subject, enter one now, then click in the text field (Outlook does not save the " +
                        "Subject until you click out of the Subject field.)  Then click \"Link Task\" again.  If " +
                        "you've entered a Subject but have not clicked out of the Subject field, do that now " +
                        "and click \"Link Task\" again.", "Missing Subject", MessageBoxButtons.OK, 
                        MessageBoxIcon.Error);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString(), "PostTaskToolbar.btn_TaskClick");
            }
        }

        /// <summary>
        /// Opens a new post in the folder of the parent's item, with the item's trimmed subject.
        /// The folder is looked up first from the stored parent-folder property and then from the
        /// item's own parent; if both give null, nothing happens. An item that is not a PostItem is
        /// read as a MailItem. Any other type gives null there, and the resulting exception is
        /// caught and shown.
        /// </summary>
        private void btn_GalvotroClick(Microsoft.Office.Core.CommandBarButton Ctrl, ref bool CancelDefault)
        {
            if (Connect.AskHtmlQuestionWhileComposing())
            {
                try
                {
                    object sourceItem = Parent.GetItem();
                    Outlook.MAPIFolder folder = Connect.db.GetParentFolderPropertyOf(sourceItem);
                    if (folder == null)
                        folder = ItemDatabase.GetParentFolderOf(sourceItem);
                    if (folder != null)
                    {
                        Outlook.PostItem messageToOpen = folder.Items.Add(Outlook.OlItemType.olPostItem) as Outlook.PostItem;
                        if (sourceItem is Outlook.PostItem)
                            messageToOpen.Subject = ItemDatabase.TrimSubject((sourceItem as Outlook.PostItem).Subject);
                        else
                            messageToOpen.Subject = ItemDatabase.TrimSubject((sourceItem as Outlook.MailItem).Subject);

                        // false opens the window without blocking until it closes.
                        messageToOpen.Display(false);
                    }
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.ToString(), "PostTaskToolbar.btn_GalvotroClick");
                }
            }
        }

        /// <summary>
        /// Works like btn_GalvotroClick but creates a mail item. The sent copy of that mail is set
        /// to be saved into the same folder.
        /// </summary>
        private void btn_MailstreamClick(Microsoft.Office.Core.CommandBarButton Ctrl, ref bool CancelDefault)
        {
            if (Connect.AskHtmlQuestionWhileComposing())
            {
                try
                {
                    object sourceItem = Parent.GetItem();
                    Outlook.MAPIFolder folder = Connect.db.GetParentFolderPropertyOf(sourceItem);
                    if (folder == null)
                        folder = ItemDatabase.GetParentFolderOf(sourceItem);
                    if (folder != null)
                    {
                        Outlook.MailItem messageToOpen = folder.Items.Add(Outlook.OlItemType.olMailItem) as Outlook.MailItem;
                        if (sourceItem is Outlook.PostItem)
                            messageToOpen.Subject = ItemDatabase.TrimSubject((sourceItem as Outlook.PostItem).Subject);
                        else
                            messageToOpen.Subject = ItemDatabase.TrimSubject((sourceItem as Outlook.MailItem).Subject);

                        messageToOpen.SaveSentMessageFolder = folder;

                        messageToOpen.Display(false);
                    }
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.ToString(), "PostTaskToolbar.btn_MailstreamClick");
                }
            }
        }

        /// <summary>
        /// Passes the item to ExplorerEventHandler.DoTask; no checks or error handling are done
        /// here.
        /// </summary>
        private void btn_DoTaskClick(Microsoft.Office.Core.CommandBarButton Ctrl, ref bool CancelDefault)
        {
            ExplorerEventHandler.DoTask(Parent.GetItem());
        }

        /// <summary>
        /// Finds the task linked to the item through "dolink". If there is one, it sets the task
        /// back to not started and saves it, deletes the association, then saves the parent's item.
        /// With no linked task, nothing changes.
        /// </summary>
        private void btn_UndoTaskClick(Microsoft.Office.Core.CommandBarButton Ctrl, ref bool CancelDefault)
        {
            Outlook.TaskItem ti = Connect.db.LocateItemFromItem(Parent.GetItem(), "dolink") as Outlook.TaskItem;
            if (ti != null)
            {
                ti.Status = Outlook.OlTaskStatus.olTaskNotStarted;
                ti.Save();

                Connect.db.DeleteDolinkAssociation(ti);

                ItemDatabase.SaveOutlookItem(Parent.GetItem(), true);
            }
        }

        /// <summary>
        /// Handles only posts and mail; other item types are left alone. The SetComplete property
        /// is written first, while the item is still open for editing, and then the item is posted
        /// or sent. GalvotroToolbar.Changed is called for posts only, just before Post.
        /// </summary>
        private void btn_PostDoneClick(Microsoft.Office.Core.CommandBarButton Ctrl, ref bool CancelDefault)
        {
            object postItem = Parent.GetItem();

            if (postItem is Outlook.PostItem || postItem is Outlook.MailItem)
            {
                Connect.db.SetProperty(postItem, "SetComplete", "y");

                if (postItem is Outlook.PostItem)
                {
                    Connect.logMessage("PostDone: Posting post");
                    GalvotroToolbar.Changed(postItem);
                    (postItem as Outlook.PostItem).Post();
                }
                else if (postItem is Outlook.MailItem)
                {
                    Connect.logMessage("PostDone: Sending email");
                    (postItem as Outlook.MailItem).Send();
                }
            }
        }

        /// <summary>
        /// Back Post and Back Task pass the item to the matching ExplorerEventHandler method and do
        /// nothing else.
        /// </summary>
        private void btn_BackPostClick(Microsoft.Office.Core.CommandBarButton Ctrl, ref bool CancelDefault)
        {
            ExplorerEventHandler.DoBackPost(Parent.GetItem());
        }

        private void btn_BackTaskClick(Microsoft.Office.Core.CommandBarButton Ctrl, ref bool CancelDefault)
        {
            ExplorerEventHandler.DoBackTask(Parent.GetItem());
        }
	}
}
