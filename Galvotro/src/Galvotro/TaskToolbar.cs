/*
 * Builds an inspector command bar for task items, with ten buttons that act on the item held by
 * the parent toolbar. Five buttons overwrite the task's subject with a fixed word. The others
 * choose contacts, open the linked post or mail, run the task, unlink and delete the task, or mark
 * it personal. Add must run before any click, and Dispose destroys the handler before the base
 * cleanup. Most handlers do nothing when the item is not a TaskItem.
 */
using System;
using System.Collections;
using System.Windows.Forms;

using Microsoft.Office.Core;
using Outlook = Microsoft.Office.Interop.Outlook;
using Extensibility;

namespace Galvotro
{
    public class TaskToolbar : ToolbarWrapper
    {
        private string Id;

        public static string ItemName = "Galvotro TaskToolbar";
        private CommandBarHandler commandBarHandler;

        public override void Dispose()
        {
            Connect.logMessage("+++TaskToolbar.Dispose() entry");

            if (commandBarHandler != null)
            {
                commandBarHandler.Destroy();
                commandBarHandler = null;
            }

            base.Dispose();

            Connect.logMessage("---TaskToolbar.Dispose() exit");
        }

        public TaskToolbar(string id) : base(ItemName)
        {
            Id = id;
        }

        public void Add(Outlook.Inspector inspector, GalvotroToolbar parent)
        {
            Inspector = inspector;
            Parent = parent;
            commandBarHandler = new CommandBarHandler(inspector.CommandBars, ItemName);
            commandBarHandler.AddButton("Call", "Call" + Id, 0, new _CommandBarButtonEvents_ClickEventHandler(btn_CallClick));
            commandBarHandler.AddButton("Meeting", "Meeting" + Id, 0, new _CommandBarButtonEvents_ClickEventHandler(btn_MeetingClick));
            commandBarHandler.AddButton("Email", "Email" + Id, 0, new _CommandBarButtonEvents_ClickEventHandler(btn_EmailClick));
            commandBarHandler.AddButton("Follow Up", "FollowUp" + Id, 0, new _CommandBarButtonEvents_ClickEventHandler(btn_FollowupClick));
            commandBarHandler.AddButton("Waiting for Reply", "WaitReply" + Id, 0, new _CommandBarButtonEvents_ClickEventHandler(btn_WaitReplyClick));
            commandBarHandler.AddButton("Contacts", "Contacts" + Id, 0, new _CommandBarButtonEvents_ClickEventHandler(btn_ContactsClick));
            commandBarHandler.AddButton("View Post", "ViewPost" + Id, 0, new _CommandBarButtonEvents_ClickEventHandler(btn_ViewPostClick));
            commandBarHandler.AddButton("Do Task", "DoTask" + Id, Connect.faceForTask, new _CommandBarButtonEvents_ClickEventHandler(btn_DoTaskClick));
            commandBarHandler.AddButton("Unlink Task", "UnlinkTask" + Id, 0, new _CommandBarButtonEvents_ClickEventHandler(btn_UnlinkTaskClick));
            commandBarHandler.AddButton("Personal Task", "PersonalTask" + Id, 0, new _CommandBarButtonEvents_ClickEventHandler(btn_PersonalTaskClick));
        }

        /// <summary>
        /// Fills in the subject only when it is null; an empty string counts as already set.
        /// </summary>
        public void setTaskSubjectIfUndefined(string subject)
        {
            Outlook.TaskItem task = Parent.GetItem() as Outlook.TaskItem;
            if (task != null)
            {
                if (task.Subject == null)
                {
                    task.Subject = subject;
                }
            }
        }

        /// <summary>
        /// Writes only when the subject differs, so clicking the same word again leaves the task
        /// untouched.
        /// </summary>
        private void setTaskSubjectForced(string subject)
        {
            Outlook.TaskItem task = Parent.GetItem() as Outlook.TaskItem;
            if (task != null)
            {
                if (task.Subject != subject)
                {
                    task.Subject = subject;
                }
            }
        }


        private void btn_CallClick(Microsoft.Office.Core.CommandBarButton Ctrl, ref bool CancelDefault)
        {
            setTaskSubjectForced("Call");
        }

        private void btn_MeetingClick(Microsoft.Office.Core.CommandBarButton Ctrl, ref bool CancelDefault)
        {
            setTaskSubjectForced("Meeting");
        }

        private void btn_EmailClick(Microsoft.Office.Core.CommandBarButton Ctrl, ref bool CancelDefault)
        {
            setTaskSubjectForced("Email");
        }

        private void btn_FollowupClick(Microsoft.Office.Core.CommandBarButton Ctrl, ref bool CancelDefault)
        {
            setTaskSubjectForced("Follow Up");
        }

        private void btn_WaitReplyClick(Microsoft.Office.Core.CommandBarButton Ctrl, ref bool CancelDefault)
        {
            setTaskSubjectForced("Waiting for Reply");
        }

        /// <summary>
        /// Starts with no contacts preselected and ignores an empty selection. Tasks get contact
        /// links, posts get the names in PostContact, and other item types are left alone.
        /// </summary>
        private void btn_ContactsClick(Microsoft.Office.Core.CommandBarButton Ctrl, ref bool CancelDefault)
        {
            if (Connect.AskHtmlQuestionWhileComposing())
            {
                ArrayList who = ToolbarWrapper.AskForWho(null);

                if (who != null && who.Count != 0)
                {
                    if (Parent.GetItem() is Outlook.TaskItem)
                        GalvotroToolbar.SetContactLinks(Parent.GetItem(), who);
                    else if (Parent.GetItem() is Outlook.PostItem)
                        ItemDatabase.SetOutlookProperty(Parent.GetItem(), "PostContact", Connect.db.MapListOfContactGuidsToNameString(who), true, Type.Missing);
                }
            }
        }

        /// <summary>
        /// The located item is used only to check its type; the window opened is whatever the
        /// parent's OpenOtherItemForEdit returns. Exceptions are shown rather than thrown.
        /// </summary>
        private void btn_ViewPostClick(Microsoft.Office.Core.CommandBarButton Ctrl, ref bool CancelDefault)
        {
            try
            {
                object item = Connect.db.LocateItemFromItem(Parent.GetItem());
                if (item is Outlook.PostItem || item is Outlook.MailItem)
                {
                    Parent.OpenOtherItemForEdit();
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString(), "TaskToolbar.btn_ViewPostClick");
            }
        }

        private void btn_DoTaskClick(Microsoft.Office.Core.CommandBarButton Ctrl, ref bool CancelDefault)
        {
            Outlook.TaskItem task = Parent.GetItem() as Outlook.TaskItem;
            if (task != null)
            {
                ExplorerEventHandler.DoTask(task);
            }
        }

        /// <summary>
        /// The linked post or mail is marked read and saved before the link is removed. A non-task
        /// item does nothing.
        /// </summary>
        private void btn_UnlinkTaskClick(Microsoft.Office.Core.CommandBarButton Ctrl, ref bool CancelDefault)
        {
            Outlook.TaskItem task = Parent.GetItem() as Outlook.TaskItem;
            if (task != null)
            {
                object item = Connect.db.LocateItemFromItem(task);
                if (item is Outlook.PostItem)
                {
                    (item as Outlook.PostItem).UnRead = false;
                    (item as Outlook.PostItem).Save();
                }
                else if (item is Outlook.MailItem)
                {
                    (item as Outlook.MailItem).UnRead = false;
                    (item as Outlook.MailItem).Save();
                }

                // The link is removed before the task is deleted, so no association points to a
                // deleted item. The window is closed first, discarding, so the task is not saved
                // again and Close does not meet a deleted item.
                Connect.db.DeleteDolinkAssociation(task);

                task.Close(Outlook.OlInspectorClose.olDiscard);
                task.Delete();
            }
        }

        private void btn_PersonalTaskClick(Microsoft.Office.Core.CommandBarButton Ctrl, ref bool CancelDefault)
        {
            Outlook.TaskItem task = Parent.GetItem() as Outlook.TaskItem;
            if (task != null)
            {
                // Assigning the string replaces every category the task had with "Personal".
                task.Categories = "Personal";
            }
        }
    }
}
