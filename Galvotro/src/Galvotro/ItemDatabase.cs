/*
 * Keeps a local SQLite database, opened through ODBC, that links Outlook items to generated GUIDs
 * and stores conversations, typed associations, per-item properties, configuration values and
 * pending folder mappings for them. Each item's GUID lives on the item itself, in an
 * x-galvotro-itemid header or user property, and the itemid table maps that GUID to the item's
 * current entry and store IDs so MapGuidToItem can reopen it. Initialize must run first: it opens
 * the connection, creates the mutex that the database methods take through LockDatabase, creates
 * any missing tables and starts a background worker that deletes rows for items that no longer
 * exist. Static helpers read and write headers, user properties, categories and task fields across
 * the Outlook item types, and Shutdown stops the worker before it closes the connection.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Collections;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using System.Data.Odbc;
using System.Diagnostics;

using System.Threading;

using Exception = System.Exception;

namespace Galvotro
{
    /// <summary>
    /// Holds one ODBC connection and one mutex shared by every thread that uses it. The calling
    /// thread, the vacuum worker and the pending-map thread all take LockDatabase before touching
    /// dbConn. Nested calls such as SetProperty calling DeleteProperty take the same lock again on
    /// the same thread.
    /// </summary>
    public class ItemDatabase
    {
        #region Database opening, closing, locking

        /// <summary>
        /// Created in Initialize rather than in the constructor, and set to null by Shutdown, so
        /// database methods can only run between those two calls. A Mutex is owned by the thread
        /// that waits on it and that thread may take it again, which lets a method that holds the
        /// lock call another locking method. Every WaitOne needs its own ReleaseMutex on the same
        /// thread.
        /// </summary>
        private Mutex databaseLock;

        /// <summary>
        /// The single connection used by every command. Initialize opens it, and Shutdown closes
        /// and clears it.
        /// </summary>
        private OdbcConnection dbConn = null;

        // Run the vacuum in the background
        private BackgroundVacuum m_dbVacuum = null;

        // For debugging, monitor the lock depth
        private int lockcount = 0;

        /// <summary>
        /// A full MAPI property tag in the form taken by the int overload of GetItemHeader. Its low
        /// word 0x001E is the same type code 30 that the string-header methods OR into the ID they
        /// look up.
        /// </summary>
        public const int PR_INTERNET_MESSAGE_ID = 0x1035001E;

        public ItemDatabase()
        {
            // The vacuum helper is only created here. It is started at the end of Initialize, once
            // the connection and the lock exist.
            m_dbVacuum = new BackgroundVacuum(this);
        }

        public void LockDatabase()
        {
            // Blocks until the calling thread owns the mutex. Each call must be paired with
            // UnlockDatabase on the same thread, including on error paths, which is why many
            // callers release it in a finally block.
            databaseLock.WaitOne();
            // Raised after the mutex is acquired and lowered before it is released, so the depth
            // only changes while the lock is held.
            lockcount++;
        }

        public void UnlockDatabase()
        {
            lockcount--;
            databaseLock.ReleaseMutex();
        }

        public bool BlockVacuum()
        {
            // Takes the vacuum's own lock, keeps it until UnblockVacuum and flags the current pass
            // to restart. The thread rule is described at BackgroundVacuum.BlockVacuum.
            return (m_dbVacuum.BlockVacuum());
        }

        public bool UnblockVacuum()
        {
            // Must run on the same thread that called BlockVacuum, because only the owner of a
            // mutex may release it.
            return (m_dbVacuum.UnblockVacuum());
        }

        // Append a positional query parameter; a null value is stored as an empty string
        private static void AddParameter(OdbcCommand st, string value)
        {
            // The parameter name is not used by ODBC. Values bind to the ? marks strictly in the
            // order they are added, so callers must add them in the same order as the placeholders
            // appear.
            st.Parameters.AddWithValue("?", value != null ? value : "");
        }

        private void InstallOdbc()
        {
            // Runs the ODBC installer that sits next to the executable and waits for it to exit.
            // Initialize therefore retries the connection only after the installer has finished.
            try
            {
                Process install = new Process();
                install.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
                install.StartInfo.CreateNoWindow = false;
                install.StartInfo.ErrorDialog = false;
                // Connect.myExecutablePath is concatenated directly, so it must end with a path
                // separator.
                install.StartInfo.FileName = Connect.myExecutablePath + @"instq.exe";
                install.StartInfo.UseShellExecute = false;
                install.StartInfo.WorkingDirectory = Connect.myExecutablePath;
                install.Start();
                // Blocks the caller for as long as the installer runs; during Initialize that
                // caller is the thread opening the database.
                install.WaitForExit();
            }
            catch (System.ComponentModel.Win32Exception se)
            {
                // 2 = file not found, 5 = access denied
                if (se.NativeErrorCode == 2)
                {
                    // File-not-found shows only the system message. Error codes other than 2 and 5
                    // fall through with no message, and Initialize still makes its second attempt.
                    MessageBox.Show(se.Message, "Installing ODBC");
                }
                else if (se.NativeErrorCode == 5)
                {
                    MessageBox.Show(se.Message + ". You do not have permission to run this file.", "Installing ODBC");
                }
            }
        }

        public void Initialize(string dir)
        {
            // Opens the database file in dir, which the SQLite driver creates if it is absent. It
            // then creates any missing tables and starts the vacuum worker. It must be called once
            // before any other database method.
            int tries;

            // dir is concatenated directly, so it must end with a path separator. For example
            // "C:\\data\\" gives "C:\\data\\galvotro.db".
            string dbName = dir + "galvotro.db";
            Connect.logMessage("ItemDatabase.Initialize() dbName = " + dbName);

            // At most two attempts are made. A failure with tries 0 runs the ODBC installer and
            // loops again. A failure with tries 1 shows the exception, and the loop then ends
            // without another try.
            for (tries = 0; tries < 2; tries++)
            {
                try
                {
                    // The SQLite ODBC driver is chosen by its registered name, and DATABASE holds
                    // a file path rather than a data source name.
                    string ODBCstring = "DRIVER={SQLite ODBC (UTF-8) Driver};" +
                        "DATABASE=" + dbName;
                    dbConn = new OdbcConnection(ODBCstring);
                    dbConn.Open();
                    // Leaves the loop on the first successful Open, so the installer is never run
                    // once a connection works.
                    break;
                }
                catch (Exception e)
                {
                    if (tries != 0)
                    {
                        MessageBox.Show(e.ToString(), "Opening Database ODBC - no ODBC found");
                    }
                    else
                    {
                        InstallOdbc();
                    }
                }
            }

            // The database lock must be initiailized before any of these initialize fucntions, because
            // these may call LockDatabase
            databaseLock = new Mutex();

            // Each of these runs a CREATE TABLE whose failure is swallowed. An existing table is
            // left untouched and only missing ones are created. The order among them does not
            // matter, because none of the shown schemas refers to another table.
            InitializeItemIdDatabase();
            InitializeAssociationDatabase();
            InitializePropertyDatabase();
            InitializeConversationDatabase();
            InitializeConfigInfoDatabase();
            InitializePendingMapDatabase();

            // Start the background database vacuum
            m_dbVacuum.Start();
        }

        private void InitializeItemIdDatabase()
        {
            // Creates the table that maps each GUID to the Outlook store and entry IDs the item
            // had when last seen. id is the rowid alias that SQLite assigns.
            OdbcCommand st = dbConn.CreateCommand();
            st.CommandText =
                "CREATE TABLE itemid ( " +
                        "id INTEGER PRIMARY KEY, " +
                        "guid TEXT,  " +
                        "store TEXT,  " +
                        "entry TEXT)";
            try
            {
                // Throws when the table already exists, and the empty catch turns this into a
                // create-if-missing step.
                st.ExecuteNonQuery();
            }
            catch (Exception)
            {
            }
            // Disposed outside the try, so the command is freed whether CREATE succeeded or not.
            st.Dispose(); st = null;
        }

        private void InitializeAssociationDatabase()
        {
            // Creates the table of typed links between two GUIDs. A link is stored once and is
            // matched in either column order by the association queries.
            OdbcCommand st = dbConn.CreateCommand();
            st.CommandText = "CREATE TABLE associations ( " +
                        "id INTEGER PRIMARY KEY, " +
                        "type TEXT, " +
                        "guid1 TEXT, " +
                        "guid2 TEXT)";
            try
            {
                st.ExecuteNonQuery();
            }
            catch (Exception)
            {
            }
            st.Dispose(); st = null;
        }

        public void ShutdownVacuum()
        {
            // Stops and joins the worker but leaves m_dbVacuum set. A later Shutdown then calls
            // Stop again, which returns false because the worker is already stopped.
            m_dbVacuum.Stop();
        }

        public void Shutdown()
        {
            // Stop the background database vacuum
            m_dbVacuum.Stop();
            // Teardown order matters. The vacuum thread is stopped and joined first, because it
            // uses dbConn and both locks. The pending-map thread is then told to stop, and only
            // after that is the connection closed.
            m_dbVacuum = null;

            // Clearing this field is the only stop signal the pending-map thread gets. The thread
            // notices it after its current sleep, and Shutdown does not wait for that thread.
            m_pendingMapThread = null;

            // From here on, any LockDatabase call throws NullReferenceException, so nothing may
            // use the database after Shutdown.
            databaseLock = null;

            Connect.logMessage("ItemDatabase.Shutdown() disposing of dbConn");

            dbConn.Close();
            dbConn.Dispose(); dbConn = null;

            Connect.logMessage("ItemDatabase.Shutdown() complete, returning");
        }

        public string GetGuidWithoutUpdating(object item)
        {
            // Never writes a new GUID onto an item that lacks one. When the item already has a
            // GUID and its Outlook IDs can be read, GetGuid still refreshes its itemid row.
            return (GetGuid(item, false));
        }

        public string GetGuid(object item)
        {
            // Writes a fresh GUID into the item's header first when it has none.
            return GetGuid(item, true);
        }

        #endregion

        #region Conversation database methods

        private void InitializeConversationDatabase()
        {
            // Creates the table of (topic, GUID) rows that group items sharing a canonical
            // subject. The id order records the order of insertion.
            OdbcCommand st = dbConn.CreateCommand();

            st.CommandText =
                "CREATE TABLE conversations ( id INTEGER PRIMARY KEY, topic TEXT,  guid TEXT)";
            try
            {
                st.ExecuteNonQuery();
            }
            catch (Exception)
            {
            }
            st.Dispose(); st = null;
        }

        public bool HaveConversationTopicWithItem(string topic, string guid)
        {
            // The result is true only when a row with this exact quotified topic and this GUID
            // exists. A null topic or a query error gives false.
            bool found = false;

            // The lock is taken before the null check, so the unlock at the end always has a
            // matching lock.
            LockDatabase();

            if (topic != null)
            {
                OdbcCommand st = dbConn.CreateCommand();
                st.CommandText = "SELECT guid FROM conversations WHERE topic=? AND guid=?";
                // Topics are stored in quotified form, so a lookup must quotify in the same way to
                // match them.
                AddParameter(st, Quotify(topic));
                AddParameter(st, guid);

                OdbcDataReader r = null;

                try
                {
                    r = st.ExecuteReader();
                    // HasRows answers the question without reading any row.
                    found = r.HasRows;
                }
                catch (Exception e)
                {
                    String message = String.Format("HaveConversationTopicWithItem topic={0}\n{1}\n", Quotify(topic), e.ToString());
                    Connect.logMessage(message);
                }
                finally
                {
                    if (r != null)
                    {
                        r.Close();
                        r = null;
                    }
                }

                st.Dispose(); st = null;
            }

            UnlockDatabase();

            return found;
        }

        public ArrayList FindConversationItemsByTopic(string topic)
        {
            // Returns the GUIDs filed under topic, newest first. It returns null when topic is
            // null, when nothing matches, or when the query fails.
            LockDatabase();

            ArrayList items = null;

            if (topic != null)
            {
                OdbcCommand st = dbConn.CreateCommand();
                st.CommandText = "SELECT guid FROM conversations WHERE topic=? ORDER by id";
                AddParameter(st, Quotify(topic));
                OdbcDataReader r = null;
                try
                {
                    // The list is created inside the try so that a failure while reading ends in
                    // null instead of a partial list.
                    items = new ArrayList();
                    r = st.ExecuteReader();
                    while (r.Read())
                    {
                        String guid = r.GetString(0);
                        items.Add(guid);
                    }
                    // An empty result is turned into null, so callers cannot tell "no rows" apart
                    // from "error".
                    if (items.Count == 0)
                    {
                        items = null;
                    }
                    else
                    {
                        // The query returns rows in ascending id order, oldest first, and
                        // reversing the list gives newest first. For example, rows with ids 1 (A),
                        // 2 (B) and 3 (C) come back as [C, B, A].
                        items.Reverse();
                    }
                }
                catch (Exception e)
                {
                    String message = String.Format("FindConversationItemsByTopic topic={0}\n{1}\n", Quotify(topic), e.ToString());
                    Connect.logMessage(message);
                    items = null;
                }
                finally
                {
                    if (r != null)
                    {
                        r.Close();
                        r = null;
                    }
                }
                st.Dispose(); st = null;
            }

            UnlockDatabase();

            return items;
        }

        // Topics are stored with their double quotes replaced by <q>
        private String Quotify(String str)
        {
            // A null argument throws, and every caller checks topic for null before calling. For
            // example, the text a"b is stored as a<q>b.
            return str.Replace("\"", "<q>");
        }

        public bool AddConversationTopic(object item)
        {
            // Files the item under its own canonical subject.
            return AddConversationTopic(item, GetConversation(item));
        }

        public bool AddConversationTopic(object item, String topic)
        {
            // Adds a (topic, GUID) row unless the same pair already exists, and returns true only
            // when a row was inserted. The item must already have a GUID, because this method
            // never creates one.
            bool added = false;

            // A null GUID means the item was never given one, and in that case nothing is stored.
            String guid = GetGuidWithoutUpdating(item);

            // Don't store duplicate conversations
            if (topic != null && guid != null && !HaveConversationTopicWithItem(topic, guid))
            {
                // The duplicate check above takes and releases the lock by itself, so this second
                // lock covers only the insert.
                LockDatabase();

                OdbcCommand st = dbConn.CreateCommand();

                try
                {
                    // Passing NULL for id makes SQLite assign the next rowid. That keeps the id
                    // order that FindConversationItemsByTopic relies on.
                    st.CommandText = "INSERT INTO conversations (id, topic, guid) values (NULL, ?, ?)";
                    AddParameter(st, Quotify(topic));
                    AddParameter(st, guid);
                    st.ExecuteNonQuery();
                    added = true;
                }
                catch (Exception e)
                {
                    String message = String.Format("AddConversationTopic INSERT topic={0} guid={1}\n{2}\n", topic, guid, e.ToString());
                    Connect.logMessage(message);
                }

                st.Dispose(); st = null;

                UnlockDatabase();
            }
            return added;
        }

        public bool DeleteConversationByItem(object item)
        {
            // Removes the item's row from its conversation together with every row that follows it
            // in the newest-first list, that is, every row inserted before it. For example, with
            // [C, B, A] and the item B, the rows for B and A are deleted and C stays. It returns
            // true when the item's GUID was found in the list.
            bool deletedOne = false;
            String guid = GetGuidWithoutUpdating(item);
            // The topic is recomputed from the item's current subject. If the subject has changed
            // since the row was added, a different topic is searched.
            String topic = GetConversation(item);

            if (guid != null && topic != null)
            {
                ArrayList guids = FindConversationItemsByTopic(topic);
                if (guids == null)
                {
                    // No rows for the topic, or a read error: there is nothing to delete.
                    guids = new ArrayList();
                }

                // Once the item's GUID has been seen, deletedOne stays true, so every later GUID
                // in the list is deleted as well.
                foreach (String conv_guid in guids)
                {
                    if (conv_guid == guid)
                    {
                        deletedOne = true;
                    }

                    if (deletedOne)
                    {
                        DeleteConversationByTopic(topic, conv_guid);
                    }
                }
            }
            return deletedOne;
        }

        public bool DeleteConversationByTopic(string topic)
        {
            // Deletes every row for the topic, whatever GUID it holds.
            return DeleteConversationByTopic(topic, null);
        }

        public bool DeleteConversationByTopic(string topic, string guid)
        {
            // With a GUID this deletes only that one pairing; with a null GUID it deletes the
            // whole topic. It returns true when at least one row was removed, and false on a null
            // topic, no match or an error.
            bool deleted = false;

            if (topic != null)
            {
                LockDatabase();

                OdbcCommand st = dbConn.CreateCommand();

                try
                {
                    if (guid != null)
                    {
                        st.CommandText = "DELETE FROM conversations WHERE topic=? AND guid=?";
                        AddParameter(st, Quotify(topic));
                        AddParameter(st, guid);
                    }
                    else
                    {
                        st.CommandText = "DELETE FROM conversations WHERE topic=?";
                        AddParameter(st, Quotify(topic));
                    }
                    // ExecuteNonQuery returns the number of rows affected, so zero means nothing
                    // matched.
                    deleted = (st.ExecuteNonQuery() != 0);
                }
                catch (Exception)
                {
                }

                st.Dispose(); st = null;
                UnlockDatabase();
            }
            return deleted;
        }

        /// <summary>
        /// Strip FW:, FWD:, RE: and [...] from the subject (repeatedly), returning the remaining subject.
        /// </summary>
        /// <param name="subject"></param>
        /// <returns></returns>
        public static string TrimSubject(string subject, bool agressive)
        {
            // Returns null for a null subject. In aggressive mode the result is the canonical
            // conversation key used by GetConversation: punctuation becomes spaces, reply and
            // forward prefixes are stripped, runs of spaces shrink to one and the text is
            // lowercased. For example, RE: Fwd: [Team] Plan! becomes team plan.
            String trimmedSubject = null;

            if (subject != null)
            {
                trimmedSubject = subject.Trim();

                // Very agressive subject trim replaces the not-so-interesting characters with blanks
                int count, pos;

                if (agressive)
                {
                    do
                    {
                        // Each pass replaces one punctuation character with a space, so the string
                        // length never changes, and the loop ends when IndexOfAny finds none.
                        // Brackets are in this set, so in this mode the text inside [...] survives
                        // as words and only the brackets go.
                        pos = trimmedSubject.IndexOfAny("!@#$%^&*()-_=+{}[]\\|:;`~'\",.<>/?".ToCharArray());
                        if (pos >= 0)
                        {
                            trimmedSubject = trimmedSubject.Substring(0, pos) + " " + trimmedSubject.Substring(pos + 1);
                        }
                    } while (pos >= 0);
                }

                // Each pass strips one prefix, and the loop repeats until none is left, so stacked
                // prefixes such as Re: Fw: Re: are all removed.
                do
                {
                    count = 0;

                    // Trimming on each pass exposes the next prefix. For example, after RE: is
                    // removed from RE: Fwd: x, the leading space is trimmed and Fwd: matches on
                    // the next pass.
                    trimmedSubject = trimmedSubject.Trim();

                    // Remove leading '[' and trailing ']' characters
                    if (!agressive)
                    {
                        bool changed;
                        String retStr;
                        do
                        {
                            changed = false;
                            // Removes only leading [ characters, not the text they enclose. For
                            // example, [[ RE: x ]] becomes RE: x ]] once this loop has also
                            // trimmed the exposed whitespace.
                            retStr = trimmedSubject.TrimStart("[".ToCharArray());
                            if (retStr != trimmedSubject)
                            {
                                // An empty char array makes TrimStart remove whitespace, so a
                                // space between brackets does not stop the next pass from finding
                                // another [.
                                trimmedSubject = retStr.TrimStart(new char[0]);
                                changed = true;
                            }
                        } while (changed);
                        do
                        {
                            changed = false;
                            // Does the same for trailing ] characters, so RE: x ]] becomes RE: x.
                            retStr = trimmedSubject.TrimEnd("]".ToCharArray());
                            if (retStr != trimmedSubject)
                            {
                                trimmedSubject = retStr.TrimEnd(new char[0]);
                                changed = true;
                            }
                        } while (changed);
                    }

                    // The prefix tests ignore case, but the removal below works on the
                    // original-case string at the same offsets.
                    String lowersub = trimmedSubject.ToLower();

                    // A prefix counts only when it is followed by a space or a colon, so words
                    // such as Review or Fwdxyz are left as they are.
                    if (lowersub.StartsWith("fwd ") || 
                        lowersub.StartsWith("fwd:"))
                    {
                        // Four characters: fwd plus its separator.
                        count = 4;
                    }
                    else if (lowersub.StartsWith("fw ") || 
                        lowersub.StartsWith("re ") || 
                        lowersub.StartsWith("fw:") || 
                        lowersub.StartsWith("re:"))
                    {
                        // Three characters: fw or re plus its separator.
                        count = 3;
                    }
                    else
                    {
                        count = 0;
                    }

                    if (count != 0)
                    {
                        // Removes the prefix from the original-case string. The next pass trims
                        // the space that often follows a colon.
                        trimmedSubject = trimmedSubject.Remove(0, count);
                    }
                } while (count != 0);

                if (agressive)
                {

                    do
                    {
                        // Each pass deletes one space from the first double space, until none is
                        // left, so any run of spaces shrinks to one. For example, three spaces
                        // become two and then one.
                        pos = trimmedSubject.IndexOf("  ");
                        if (pos >= 0)
                        {
                            trimmedSubject = trimmedSubject.Substring(0,pos) + trimmedSubject.Substring(pos+1);
                        }
                    } while (pos >= 0);

                    // Lowercasing comes last so that the key does not depend on case.
                    trimmedSubject = trimmedSubject.ToLower();
                }
            }

            return trimmedSubject;
        }

        public static string TrimSubject(string subject)
        {
            // Light trim: strips prefixes and end brackets but keeps punctuation and case.
            return TrimSubject(subject, false);
        }

        public static string CanonicalizeSubject(string subject)
        {
            // Aggressive trim, used as the conversation key.
            return TrimSubject(subject, true);
        }

        /// <summary>
        /// Get the subject of an item, trim it of FW:, RE:, etc., and canonicalize it
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public static string GetConversation(object item)
        {
            // Reads Subject only from post, mail, appointment, task and contact items. Any other
            // type, or a COM error while reading Subject, gives a null subject and therefore a
            // null topic.
            string subject;

            try
            {
                if (item is PostItem)
                {
                    subject = (item as PostItem).Subject;
                }
                else if (item is MailItem)
                {
                    subject = (item as MailItem).Subject;
                }
                else if (item is AppointmentItem)
                {
                    subject = (item as AppointmentItem).Subject;
                }
                else if (item is TaskItem)
                {
                    subject = (item as TaskItem).Subject;
                }
                else if (item is ContactItem)
                {
                    subject = (item as ContactItem).Subject;
                }
                else
                {
                    subject = null;
                }
            }
            catch (Exception)
            {
                subject = null;
            }

            return (CanonicalizeSubject(subject));
        }

        #endregion

        #region ItemID database methods and GUID methods

        public string GetGuid(object item, bool updateIfNeeded)
        {
            // Returns the GUID stored in the item's x-galvotro-itemid header, and creates one only
            // when updateIfNeeded is true. In both modes it refreshes the itemid row so the GUID
            // maps to the IDs Outlook reports for the item now.
            string guid = GetItemHeader(item, "x-galvotro-itemid");

            if (updateIfNeeded)
            {
                if (guid == null || guid.Length == 0)
                {
                    // need a globally unique id for this item
                    Guid g = Guid.NewGuid();
                    guid = g.ToString();
                    // Guid.ToString gives 36 characters including four dashes. Removing the dashes
                    // leaves 32 hex digits.
                    guid = guid.Replace("-", "");

                    // The header on the item is the lasting copy of the GUID. The database only
                    // records where that item can be found.
                    SetItemHeader(item, "x-galvotro-itemid", guid);
                }
            }

            // Update the database, if needed
            string entry, store;
            // GetOutlookIdFromItem fails for an unsupported type or when either ID is null, and
            // the database is then left unchanged.
            if (guid != null && GetOutlookIdFromItem(item, out entry, out store))
            {
                RemapItemWithGuid(guid, entry, store);
            }

            return (guid);
        }

        public ArrayList MapListOfContactGuidsToNames(ArrayList guidlist)
        {
            // Maps each GUID to a contact's full name and keeps positions. A GUID that cannot be
            // mapped, or that maps to something other than a contact, gives a null entry.
            ArrayList newlist = new ArrayList();

            foreach (string guid in guidlist)
            {
                newlist.Add(MapContactGuidToName(guid));
            }

            return (newlist);
        }

        public string MapListOfContactGuidsToNameString(ArrayList guidList)
        {
            // Joins the names with "; " and skips nulls at the start; a null after the first name
            // adds an empty segment. For example, [null, A, B] gives A; B, while [A, null] gives A
            // followed by a separator. It returns null when the list is empty or every name is
            // null.
            ArrayList names = MapListOfContactGuidsToNames(guidList);
            String retstring = null;

            if (names != null)
            {
                foreach (String name in names)
                {
                    if (retstring == null)
                    {
                        retstring = name;
                    }
                    else
                    {
                        retstring = retstring + "; " + name;
                    }
                }
            }

            return (retstring);
        }

        public string MapContactGuidToName(string guid)
        {
            // Returns null when the GUID cannot be mapped or maps to something other than a
            // contact.
            String retName = null;
            Object item;
            if (MapGuidToItem(guid, out item))
            {
                if (item is ContactItem)
                {
                    retName = (item as ContactItem).FullName;
                }
            }
            return (retName);
        }

        public ContactItem MapContactGuidToContact(string guid)
        {
            ContactItem retContact = null;
            Object item;
            if (MapGuidToItem(guid, out item))
            {
                if (item is ContactItem)
                {
                    retContact = (item as ContactItem);
                }
            }
            return (retContact);
        }

        // item is an out variable that returns an Item object
        public bool MapGuidToItem(string itemGuid, out object item)
        {
            // Looks up the stored store and entry IDs and asks Outlook for the item. found is true
            // only when Outlook returns a non-null item. A missing row, a NULL column that makes
            // GetString throw, or an Outlook error all give false with item set to null.
            LockDatabase();

            bool found = false;
            item = null;

            OdbcCommand st = dbConn.CreateCommand();
            st.CommandText = "SELECT store,entry FROM itemid WHERE guid=?";
            AddParameter(st, itemGuid);
            OdbcDataReader r = null;

            try
            {
                String store, entry;

                r = st.ExecuteReader();

                if (r.Read())
                {
                    store = r.GetString(0);
                    entry = r.GetString(1);

                    try
                    {
                        // Each Logon here is paired with the Logoff in the finally, whether or not
                        // GetItemFromID throws.
                        Connect.olNS.Logon(Missing.Value, Missing.Value, false, false);
                        // The arguments go entry ID first and store ID second, the reverse of the
                        // SELECT column order.
                        item = Connect.olNS.GetItemFromID(entry, store);
                        found = item != null;
                    }
                    catch (Exception)
                    {
                        item = null;
                    }
                    finally
                    {
                        Connect.olNS.Logoff();
                    }
                }
                else
                {
                    // Item doesn't exist in database, so treat this as a failure
                    item = null;
                }
            }
            catch (Exception)
            {
                item = null;
                found = false;
            }
            finally
            {
                if (r != null)
                {
                    r.Close();
                    r = null;
                }
                st.Dispose(); st = null;
            }

            UnlockDatabase();
            return (found);
        }

        public bool RemapItemWithGuid(string itemGuid, string entryID, string storeID)
        {
            // Leaves exactly one row for the GUID, pointing at these IDs. It returns true after
            // replacing the rows, and false when that exact row already exists or when an error
            // occurs.
            LockDatabase();

            bool retval = false;

            OdbcCommand st = dbConn.CreateCommand();
            try
            {
                // All three columns must match, so a changed entry or store ID counts as not found
                // and triggers the replacement below.
                st.CommandText = "SELECT id FROM itemid WHERE guid=? AND entry=? AND store=?";
                AddParameter(st, itemGuid);
                AddParameter(st, entryID);
                AddParameter(st, storeID);
                OdbcDataReader r = null;
                bool bFound;

                try
                {
                    r = st.ExecuteReader();
                    bFound = r.HasRows;
                }
                catch( Exception )
                {
                    bFound = false;
                }
                finally
                {
                    if( r != null )
                    {
                        r.Close();
                    }
                }

                if (!bFound)
                {
                    // delete old entry if present, and add this one
                    st.Parameters.Clear();
                    // Deleting every row for the GUID before the insert keeps at most one row per
                    // GUID on this path.
                    st.CommandText = "DELETE FROM itemid WHERE guid=?";
                    AddParameter(st, itemGuid);
                    st.ExecuteNonQuery();
                    st.Parameters.Clear();
                    // The column order here is guid, store, entry, so the parameters follow that
                    // order rather than the SELECT's order.
                    st.CommandText = "INSERT INTO itemid (guid, store, entry) values (?, ?, ?)";
                    AddParameter(st, itemGuid);
                    AddParameter(st, storeID);
                    AddParameter(st, entryID);
                    st.ExecuteNonQuery();
                    retval = true;
                }
            }
            catch (Exception e)
            {
                Connect.logMessage("ItemDatabase.RemapItemWithGuid: " + e.ToString());
            }
            finally
            {
                st.Dispose(); st = null;
            }

            UnlockDatabase();

            return retval;
        }

        #endregion

        #region Associations database methods

        public bool DeleteItemAssociation(object item1, object item2, string assoctype)
        {
            // Removes the link only when both items already have GUIDs. An item without one cannot
            // be linked, so this method never writes a new GUID onto it.
            bool success;

            // To remove the association, it has to be found, not created.
            string g1 = GetGuidWithoutUpdating(item1);
            string g2 = GetGuidWithoutUpdating(item2);
            if (g1 != null && g2 != null)
            {
                // Both GUIDs are known to be non-null here, so GetGuid returns the same values; it
                // also refreshes their itemid rows.
                success = DeleteItemAssociation(GetGuid(item1), GetGuid(item2), assoctype);
            }
            else
            {
                success = false;
            }
            return success;
        }

        public bool DeleteItemAssociation(string guid1, string guid2)
        {
            // Uses the tasklink association type by default.
            return DeleteItemAssociation(guid1, guid2, "tasklink");
        }

        public bool DeleteItemAssociation(string guid1, string guid2, string assoctype)
        {
            OdbcCommand st;

            // Deletes the link of this type in either direction. It returns true when any row was
            // removed, and false when none matched or the delete failed.
            Connect.logMessage("DeleteItemAssocation: guid1=" + guid1 + " guid2=" + guid2 + " type=" + assoctype);

            LockDatabase();

            st = dbConn.CreateCommand();
            st.CommandText = "DELETE  FROM associations WHERE ("
                        + "(guid1=? AND guid2=?) OR (guid1=? AND guid2=?)) " +
                        "AND type=?";
            // The order guid1, guid2, guid2, guid1 matches the two bracketed pairs, so rows stored
            // as A-B and as B-A both match.
            AddParameter(st, guid1);
            AddParameter(st, guid2);
            AddParameter(st, guid2);
            AddParameter(st, guid1);
            AddParameter(st, assoctype);
            int rowsDeleted;

            try
            {
                rowsDeleted = st.ExecuteNonQuery();
            }
            catch (Exception)
            {
                rowsDeleted = 0;
            }

            st.Dispose(); st = null;

            UnlockDatabase();

            return (rowsDeleted != 0);
        }

        public bool AddItemAssociation(object item1, object item2, string assoctype)
        {
            // Gives both items GUIDs if they lack them, then links those GUIDs. The logging step
            // is wrapped in its own try so a failure while describing the items cannot stop the
            // link from being added.
            String guid1 = GetGuid(item1);
            String guid2 = GetGuid(item2);

            try
            {
                Connect.logMessage("AddItemAssociation between " + guid1 + "(" + ItemDatabase.GetItemType(item1) + ") and " + guid2 + "(" + ItemDatabase.GetItemType(item2) + ")");
            }
            catch (Exception e)
            {
                Connect.logMessage("AddItemAssociation exception: " + e.ToString());
            }
            return AddItemAssociation(guid1, guid2, assoctype);
        }

        public bool AddItemAssociation(string guid1, string guid2, string assoctype)
        {
            // Creates a typed link unless one already exists in either direction. It returns true
            // when the link was already present or was inserted, and false only when the insert
            // throws.
            LockDatabase();

            bool retval;
            OdbcCommand st = dbConn.CreateCommand();

            st.CommandText = "SELECT id FROM associations WHERE ("
                        + "(guid1=? AND guid2=?) "
                        + "OR (guid1=? AND guid2=?)) "
                        + "AND type=?";
            AddParameter(st, guid1);
            AddParameter(st, guid2);
            AddParameter(st, guid2);
            AddParameter(st, guid1);
            AddParameter(st, assoctype);
            bool needToCreate;
            OdbcDataReader r = null;

            try
            {
                r = st.ExecuteReader();
                // A failed lookup counts as absent, so a query error leads to an insert attempt
                // rather than to skipping it.
                needToCreate = !r.HasRows;
            }
            catch ( Exception )
            {
                needToCreate = true;
            }
            finally
            {
                if( r != null )
                {
                    r.Close();
                }
            }

            if (needToCreate)
            {
                try
                {
                    // The SELECT bound five positional parameters and the INSERT takes three, so
                    // the old ones must be cleared first.
                    st.Parameters.Clear();
                    st.CommandText = "INSERT INTO associations ("
                        + "guid1, guid2, type) values (?, ?, ?)";
                    AddParameter(st, guid1);
                    AddParameter(st, guid2);
                    AddParameter(st, assoctype);
                    st.ExecuteNonQuery();
                    retval = true;
                }
                catch (Exception)
                {
                    retval = false;
                }
            }
            else
            {
                retval = true;
            }

            st.Dispose(); st = null;

            UnlockDatabase();

            return retval;
        }

        private void RemoveRecordsByIds(ArrayList records)
        {
            // Deletes every row that refers to the given GUIDs from the itemid, associations (both
            // columns), properties and conversations tables. An empty list does nothing, and the
            // configinfo and pendingmap tables are not touched.
            LockDatabase();

            if (records.Count != 0)
            {
                // All five deletes run during one hold of the lock, so no other caller can see a
                // GUID that has been removed from only some tables.
                VacuumTable("itemid", "guid", records);
                VacuumTable("associations", "guid1", records);
                VacuumTable("associations", "guid2", records);
                VacuumTable("properties", "guid", records);
                VacuumTable("conversations", "guid", records);
            }

            UnlockDatabase();
        }

        private void VacuumTable(string tablename, string idname, ArrayList records)
        {
            // Builds one DELETE with an OR term per GUID and binds the GUIDs in the same order.
            // For example, [g1, g2] on itemid gives DELETE from itemid WHERE guid==? OR guid==?. A
            // failure is logged, and the caller still goes on to the remaining tables.
            OdbcCommand st = dbConn.CreateCommand();
            try
            {
                String whereclause = null;
                foreach (string guid in records)
                {
                    if (whereclause == null)
                    {
                        // The first GUID starts the statement and each later one adds OR, so the
                        // clause holds exactly one placeholder per AddParameter call.
                        whereclause = String.Format("DELETE from {0} WHERE ", tablename);
                    }
                    else
                    {
                        whereclause += " OR ";
                    }
                    // SQLite accepts == as an equality test. The table and column names are
                    // inserted as text; the only caller passes fixed names.
                    whereclause += String.Format("{0}==?", idname);
                    AddParameter(st, guid);
                }
                st.CommandText = whereclause;
                st.ExecuteNonQuery();

                st.Parameters.Clear();
                // Clears the GUID parameters before the command is reused for the VACUUM
                // statement, which takes no parameters.
                st.CommandText = String.Format("VACUUM {0}", tablename);
                st.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                Connect.logMessage("ItemDatabase.VacuumTable: " + e.ToString());
            }

            st.Dispose(); st = null;
        }

        public void DeleteDolinkAssociation(Object item)
        {
            // Uses only a GUID the item already has, because an item without one has no links to
            // remove.
            DeleteDolinkAssociation(GetGuidWithoutUpdating(item));
        }

        public void DeleteDolinkAssociation(String guid)
        {
            // Removes every dolink association that touches guid, with one delete per linked GUID.
            // A null guid, or a lookup that fails, removes nothing.
            if (guid != null)
            {
                ArrayList items = LocateAllItemsFromGuid(guid, "dolink");
                if (items != null)
                {
                    foreach (String linkedGuid in items)
                    {
                        DeleteItemAssociation(guid,linkedGuid,"dolink");
                    }
                }
            }
        }

        public object LocateItemFromItem(object item)
        {
            // Uses the tasklink association type by default.
            return LocateItemFromItem(item, "tasklink");
        }

        public object LocateItemFromItem(object item, string assoctype)
        {
            // Returns a linked item of type assoctype that is not flagged deleted, trying the
            // linked GUIDs from the last one listed to the first; it returns null when there is
            // none. The whole search runs under the lock, which the nested database calls take
            // again.
            LockDatabase();

            object retval = null;

            try
            {
                Connect.logMessage("LocateItemFromItem(" + assoctype + ") calling GetGuid()");
                String itemGuid = GetGuidWithoutUpdating(item);

                if (itemGuid != null)
                {
                    // Deal with the special case in which this item needed updating, but wasn't present in the
                    // folder tracking queue for updates, when running in default mode.
                    FolderEventHandler.ProcessFolderTrackingQueue(item, itemGuid);

                    // Returns an empty list when nothing is linked, and null on a query error.
                    ArrayList items = LocateAllItemsFromGuid(itemGuid, assoctype);
                    if (items != null)
                    {
                        try
                        {
                            // The loop stops at the first item that maps and is not flagged
                            // deleted. MapGuidToItem sets retval to null when it fails, and a
                            // deleted item is nulled below, so in either case the loop moves on to
                            // the next GUID.
                            for (int i = items.Count - 1; (i >= 0) && (retval == null); i--)
                            {
                                Connect.logMessage("LocateItemFromItem: MapGuidToItem with IsDeletedTest " + i + " of " + items.Count);
                                // IsDeletedItem calls GetProperty, which calls GetGuid on the
                                // linked item and may write a GUID header onto it.
                                if (MapGuidToItem(items[i] as string, out retval) &&
                                    IsDeletedItem(retval))
                                {
                                    retval = null;
                                }
                            }
                        }
                        catch (Exception e)
                        {

                            Connect.logMessage("ItemDatabase.LocateItemFromItem: " + e.ToString());
                        }
                    }
                }
            }
            finally
            {
                UnlockDatabase();
            }

            return (retval);
        }

        /// <summary>
        /// This routine returns the list of GUIDs associated with the specified guid by the given
        /// association type.  On a database error it returns null.
        /// </summary>
        /// <param name="itemGuid"></param>
        /// <returns></returns>
        public System.Collections.ArrayList LocateAllItemsFromGuid(String itemGuid, string assoctype)
        {
            // The lock is taken before the null check so the unlock below always has a matching
            // lock. A null GUID returns null, the same result as an error.
            LockDatabase();

            System.Collections.ArrayList guids = null;

            if (itemGuid != null)
            {
                OdbcCommand st = dbConn.CreateCommand();
                // One query covers both columns, and each row then contributes the GUID at its
                // other end.
                st.CommandText = "SELECT guid1,guid2 FROM associations WHERE (guid1=? OR guid2=?) AND type=?";
                AddParameter(st, itemGuid);
                AddParameter(st, itemGuid);
                AddParameter(st, assoctype);
                OdbcDataReader r = null;

                try
                {
                    guids = new ArrayList();

                    r = st.ExecuteReader();

                    while (r.Read())
                    {
                        String guid1 = r.GetString(0);
                        String guid2 = r.GetString(1);

                        // A link from a GUID to itself adds that same GUID, because guid2 then
                        // equals itemGuid.
                        if (guid1 == itemGuid)
                        {
                            guids.Add(guid2);
                        }
                        else
                        {
                            guids.Add(guid1);
                        }
                    }
                    // Closed and nulled here so the finally block does not close it a second time.
                    r.Close(); r = null;
                }
                catch (Exception e)
                {
                    guids = null;
                    Connect.logMessage("ItemDatabase.LocateAllItemsFromGuid: " + e.ToString());
               }
               finally
               {
                   if( r != null )
                   {
                       r.Close();
                       r = null;
                   }
               }
               st.Dispose(); st = null; 
            }

            UnlockDatabase();

            return guids;
        }

        #endregion

        #region Property database methods

        private void InitializePropertyDatabase()
        {
            // Creates the per-item name/value table. One GUID may hold several rows for the same
            // name, which the list methods rely on.
            OdbcCommand st = dbConn.CreateCommand();

            st.CommandText =
                "CREATE TABLE properties ( id INTEGER PRIMARY KEY, guid TEXT,  name TEXT,  value TEXT)";
            try
            {
                st.ExecuteNonQuery();
            }
            catch (Exception)
            {
            }
            st.Dispose(); st = null;
        }

        public bool SetProperty(object item, string name, string val)
        {
            // Replaces every value of name for the item with the single value val, and returns
            // true only when the insert succeeds. The item is given a GUID if it has none.
            LockDatabase();

            bool success = false;

            try
            {
                // DeleteProperty takes the lock again on this thread, which the mutex allows.
                // Deleting first means GetProperty's first row will be the value set here.
                DeleteProperty(item, name);

                Connect.logMessage("SetProperty() calling GetGuid()");
                String guid = GetGuid(item);
                if (guid != null)
                {
                    String ds = String.Format("SetProperty: GUID {0}, Property '{1}' = '{2}'",
                        guid, name, val);
                    Connect.logMessage(ds);
                    OdbcCommand st = dbConn.CreateCommand();
                    try
                    {
                        st.CommandText = "INSERT INTO properties (id, guid, name, value) values (NULL, ?, ?, ?)";
                        AddParameter(st, guid);
                        AddParameter(st, name);
                        AddParameter(st, val);
                        st.ExecuteNonQuery();
                        success = true;
                    }
                    catch (Exception e)
                    {
                        String s = String.Format("SetProperty INSERT guid={0} name={1} value={2}\n{3}\n", guid, name, val, e.ToString());
                        Connect.logMessage(s);
                    }
                    finally
                    {
                        st.Dispose(); st = null;
                    }
                }
                else
                {
                    Connect.logMessage("SetProperty: Unable to find GUID");
                }
            }
            finally
            {
                UnlockDatabase();
            }

            return success;
        }

        /// <summary>
        /// SetPropertyList sets the value of a multivalued property, replacing any previous values.
        /// </summary>
        /// <param name="item"></param>
        /// <param name="name"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        public bool SetPropertyList(object item, string name, ArrayList val)
        {
            // Replaces every value of name for the item with the strings in val, one row per
            // element in list order. An empty val leaves the property with no rows. The loop stops
            // at the first insert that reports no row written.
            LockDatabase();

            bool success = true;

            try
            {
                DeleteProperty(item, name);

                Connect.logMessage("SetProperty() calling GetGuid()");
                String guid = GetGuid(item);
                if (guid != null)
                {
                    Connect.logMessage(String.Format("SetProperty: GUID {0}, Property '{1}' = '{2}'",
                        guid, name, val));
                    OdbcCommand st = dbConn.CreateCommand();
                    try
                    {
                        for (int i = 0; success && (i < val.Count); i++)
                        {
                            st.Parameters.Clear();
                            st.CommandText = "INSERT INTO properties (id, guid, name, value) values (NULL, ?, ?, ?)";
                            AddParameter(st, guid);
                            AddParameter(st, name);
                            // An element that is not a string becomes null through as, and
                            // AddParameter then stores an empty string.
                            AddParameter(st, val[i] as string);
                            if (st.ExecuteNonQuery() == 0)
                            {
                                success = false;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Connect.logMessage(String.Format("SetProperty INSERT guid={0} name={1} value={2}\n{3}\n", guid, name, val, e.ToString()));
                        success = false;
                    }
                    finally
                    {
                        st.Dispose(); st = null;
                    }
                }
                else
                {
                    Connect.logMessage("SetProperty: Unable to find GUID");
                }
            }
            finally
            {
                UnlockDatabase();
            }

            return success;
        }

        public string GetProperty(object item, string name)
        {
            // Returns the first stored value of name for the item, or null when there is none or
            // the read fails. The item is given a GUID if it has none.
            LockDatabase();

            String propVal = null;
            String guid = null;

            try
            {
                Connect.logMessage("GetProperty() calling GetGuid()");
                guid = GetGuid(item);
                if (guid != null)
                {
                    OdbcCommand st = dbConn.CreateCommand();
                    st.CommandText = "SELECT value FROM properties WHERE guid=? AND name=?";
                    AddParameter(st, guid);
                    AddParameter(st, name);
                    OdbcDataReader r = null;

                    try
                    {
                        r = st.ExecuteReader();

                        // Only the first row is read. For a property written by SetPropertyList,
                        // that is whichever row the query happens to return first.
                        if (r.Read())
                        {
                            propVal = r.GetString(0);
                        }
                    }
                    catch (Exception e)
                    {
                        String s = String.Format("GetProperty id={0} name={1}\n{2}\n", guid, name, e.ToString());
                        Connect.logMessage(s);
                    }
                    finally
                    {
                        if( r != null )
                        {
                            r.Close();
                        }
                    }

                    st.Dispose(); st = null;
                }
                else
                {
                    Connect.logMessage("GetProperty: Unable to find GUID for item " + item);
                }
            }
            finally
            {
                UnlockDatabase();
            }

            Connect.logMessage(String.Format("GetProperty: Item = '{0}' (GUID {1}):  Property '{2}' = '{3}'",
                    item as string, guid, name, propVal != null ? propVal : "*Not Found*"));

            return (propVal);
        }

        public ArrayList GetPropertyList(object item, string name)
        {
            // Returns every value of name for the item, or null when there are none. If a read
            // error happens partway through, the values read before it are kept.
            LockDatabase();

            ArrayList propList = new ArrayList();

            try
            {
                Connect.logMessage("GetProperty() calling GetGuid()");
                String guid = GetGuid(item);

                if (guid != null)
                {
                    Connect.logMessage(String.Format("GetProperty: Item = '{0}' (GUID {1}):  Property '{2}'",
                            item as string, guid, name));

                    OdbcCommand st = dbConn.CreateCommand();
                    st.CommandText = "SELECT value FROM properties WHERE guid=? AND name=?";
                    AddParameter(st, guid);
                    AddParameter(st, name);
                    OdbcDataReader r = null;

                    try
                    {
                        r = st.ExecuteReader();
                        while (r.Read())
                        {
                            String propVal = r.GetString(0);
                            propList.Add(propVal);
                        }
                    }
                    catch (Exception e)
                    {
                        String s = String.Format("GetProperty id={0} name={1}\n{2}\n", guid, name, e.ToString());
                        Connect.logMessage(s);
                    }
                    finally
                    {
                        if( r != null )
                        {
                            r.Close();
                        }
                    }

                    st.Dispose(); st = null;
                }
                else
                {
                    Connect.logMessage("GetProperty: Unable to find GUID for item " + item);
                }
            }
            finally
            {
                UnlockDatabase();
            }

            // An empty result is turned into null, the same not-found value that GetProperty uses.
            if (propList.Count == 0)
            {
                propList = null;
            }

            return (propList);
        }

        public bool DeleteAllPropertiesNamed(string name)
        {
            // Deletes name for every item, and returns true when at least one row was removed.
            LockDatabase();

            bool goodwork = false;

            Connect.logMessage("DeleteAllPropertiesNamed()");

            OdbcCommand st = dbConn.CreateCommand();

            try
            {
                st.CommandText = "DELETE FROM properties WHERE name=?";
                AddParameter(st, name);
                goodwork = (st.ExecuteNonQuery() != 0);
            }
            catch (Exception)
            {
            }

            st.Dispose(); st = null;

            UnlockDatabase();

            return goodwork;
        }

        public bool DeleteProperty(object item, string name)
        {
            // Deletes every value of name for the item and returns true when rows were removed.
            // Like the other property methods it calls GetGuid, so even a delete can write a GUID
            // onto the item.
            LockDatabase();

            bool goodwork = false;

            try
            {
                Connect.logMessage("DeleteProperty() calling GetGuid()");
                String guid = GetGuid(item);
                if (guid != null)
                {
                    Connect.logMessage(String.Format("DeleteProperty: Item = '{0}' (GUID {1}, Property '{2}'",
                            item as string, guid, name));
                    OdbcCommand st = dbConn.CreateCommand();

                    try
                    {
                        st.CommandText = "DELETE FROM properties WHERE guid=? AND name=?";
                        AddParameter(st, guid);
                        AddParameter(st, name);
                        goodwork = (st.ExecuteNonQuery() != 0);
                    }
                    catch (Exception)
                    {
                    }

                    st.Dispose(); st = null;
                }
                else
                {
                    Connect.logMessage("DeleteProperty: Unable to find GUID for item " + item);
                }
            }
            finally
            {
                UnlockDatabase();
            }

            return goodwork;
        }
        #endregion

        #region Methods to set Outlook properties that are used to track state

        /// <summary>
        /// StringContains allows use to query a comma-delimited string to see if a field matches an expression.
        /// The standard "IndexOf" test doesn't work, as it would succeed with a field called "block" searching for "lock"
        /// </summary>
        /// <param name="items"></param>
        /// <param name="field"></param>
        /// <returns></returns>
        public static bool StringContains(string items, string field)
        {
            // Splits on commas and compares each piece exactly. For example, with items a,block, a
            // search for lock gives false and a search for block gives true. A null list contains
            // nothing.
            if (items != null)
            {
                String[] splitfields = items.Split(',');

                foreach (String splitfield in splitfields)
                {
                    if (splitfield == field)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Set the Outlook Categories of an item to a new value
        /// </summary>
        /// <param name="item"></param>
        /// <param name="category"></param>
        /// <returns></returns>
        public static bool SetCategories(object item, string category)
        {
            // Adds category to a mail or post item's comma-separated Categories when
            // StringContains does not find it there, and returns whether it did. Other item types
            // are left unchanged, and nothing is saved here.
            bool changed = false;
            if (item is MailItem)
            {
                MailItem mailItem = item as MailItem;
                if (!StringContains(mailItem.Categories, category))
                {
                    if (mailItem.Categories == null || mailItem.Categories.Length == 0)
                    {
                        mailItem.Categories = category;
                    }
                    else
                    {
                        // Appends with a comma and a space, so Work becomes Work, Home.
                        mailItem.Categories = mailItem.Categories + ", " + category;
                    }
                    changed = true;
                }
            }
            else if (item is PostItem)
            {
                PostItem postItem = item as PostItem;
                if (!StringContains(postItem.Categories, category))
                {
                    if (postItem.Categories == null || postItem.Categories.Length == 0)
                    {
                        postItem.Categories = category;
                    }
                    else
                    {
                        postItem.Categories = postItem.Categories + ", " + category;
                    }
                    changed = true;
                }
            }
            return changed;
        }

        public static bool SetOutlookProperty(object item, string name, string val)
        {
            // Sets a text user property without adding it to the folder's fields.
            return SetOutlookProperty(item, name, val, false, Missing.Value);
        }

        public static bool SetOutlookProperty(object item, string name, string val, bool addToFolderFields, object displayFormat)
        {
            // Adds (val non-null) or deletes (val null) a text user property on post, mail,
            // appointment, task and contact items, and does nothing when the current value already
            // equals val. It returns whether the values differed. Failures are logged rather than
            // thrown, and nothing is saved here.
            Connect.logMessage("SetOutlookProperty() calling GetOutlookProperty() for " + name);
            // A missing property reads as null, so setting null on an item that lacks the property
            // reports no change.
            String origVal = GetOutlookProperty(item, name) as String;

            // String != compares the contents, so equal text is not written again.
            bool changed = (origVal != val);
            if (changed)
            {
                try
                {
                    if (item is PostItem)
                    {
                        if (val == null)
                        {
                            Connect.logMessage(String.Format("SetOutlookProperty: Removing Post Item Property '{0}'", name));
                            UserProperty userProp;
                            userProp = (item as PostItem).UserProperties.Find(name, Missing.Value);
                            // Reaching this line with val null means GetOutlookProperty returned a
                            // string, so Find is expected to return the property.
                            userProp.Delete();
                        }
                        else
                        {
                            Connect.logMessage(String.Format("SetOutlookProperty: Adding Post Item Property '{0}' = '{1}'", name, val));
                            (item as PostItem).UserProperties.Add(name, OlUserPropertyType.olText, addToFolderFields, displayFormat).Value = val;
                        }
                    }
                    else if (item is MailItem)
                    {
                        if (val == null)
                        {
                            Connect.logMessage(String.Format("SetOutlookProperty: Removing Mail Item Property '{0}'", name));
                            UserProperty userProp;
                            userProp = (item as MailItem).UserProperties.Find(name, Missing.Value);
                            userProp.Delete();
                        }
                        else
                        {
                            Connect.logMessage(String.Format("SetOutlookProperty: Adding Mail Item Property '{0}' = '{1}'", name, val));
                            (item as MailItem).UserProperties.Add(name, OlUserPropertyType.olText, addToFolderFields, displayFormat).Value = val;
                        }
                    }
                    else if (item is AppointmentItem)
                    {
                        if (val == null)
                        {
                            Connect.logMessage(String.Format("SetOutlookProperty: Removing Appointment Item Property '{0}'", name));
                            UserProperty userProp;
                            userProp = (item as AppointmentItem).UserProperties.Find(name, Missing.Value);
                            userProp.Delete();
                        }
                        else
                        {
                            Connect.logMessage(String.Format("SetOutlookProperty: Adding Appointment Item Property '{0}' = '{1}'", name, val));
                            (item as AppointmentItem).UserProperties.Add(name, OlUserPropertyType.olText, addToFolderFields, displayFormat).Value = val;
                        }
                    }
                    else if (item is TaskItem)
                    {
                        if (val == null)
                        {
                            Connect.logMessage(String.Format("SetOutlookProperty: Removing Task Item Property '{0}'", name));
                            UserProperty userProp;
                            userProp = (item as TaskItem).UserProperties.Find(name, Missing.Value);
                            userProp.Delete();
                        }
                        else
                        {
                            Connect.logMessage(String.Format("SetOutlookProperty: Adding Task Item Property '{0}' = '{1}'", name, val));
                            (item as TaskItem).UserProperties.Add(name, OlUserPropertyType.olText, addToFolderFields, displayFormat).Value = val;
                        }
                    }
                    else if (item is ContactItem)
                    {
                        if (val == null)
                        {
                            Connect.logMessage(String.Format("SetOutlookProperty: Removing Contact Item Property '{0}'", name));
                            UserProperty userProp;
                            userProp = (item as ContactItem).UserProperties.Find(name, Missing.Value);
                            userProp.Delete();
                        }
                        else
                        {
                            Connect.logMessage(String.Format("SetOutlookProperty: Adding Contact Item Property '{0}' = '{1}'", name, val));
                            (item as ContactItem).UserProperties.Add(name, OlUserPropertyType.olText, addToFolderFields, displayFormat).Value = val;
                        }
                    }
                }
                catch (Exception e)
                {
                    Connect.logMessage(String.Format("SetOutlookProperty name={0} value={1}\n{2}\n", name, val, e.ToString()));
                }
            }

            return (changed);
        }

        public static object GetOutlookProperty(object item, string name)
        {
            // Returns the user property's raw Value, or null for an unsupported type, a missing
            // property or any COM error. When Find returns null, reading userProp.Value in the log
            // line throws, and the catch turns that into the null result.
            UserProperty userProp = null;
            try
            {
                if (item is PostItem)
                {
                    userProp = (item as PostItem).UserProperties.Find(name, Missing.Value);
                    Connect.logMessage(String.Format("GetOutlookProperty: Post Item   Property '{0}' = '{1}'", name, userProp.Value as string));
                }
                else if (item is MailItem)
                {
                    userProp = (item as MailItem).UserProperties.Find(name, Missing.Value);
                    Connect.logMessage(String.Format("GetOutlookProperty: Mail Item   Property '{0}' = '{1}'", name, userProp.Value as string));
                }
                else if (item is AppointmentItem)
                {
                    userProp = (item as AppointmentItem).UserProperties.Find(name, Missing.Value);
                    Connect.logMessage(String.Format("GetOutlookProperty: Appointment Item   Property '{0}' = '{1}'", name, userProp.Value as string));
                }
                else if (item is TaskItem)
                {
                    userProp = (item as TaskItem).UserProperties.Find(name, Missing.Value);
                    Connect.logMessage(String.Format("GetOutlookProperty: Task Item   Property '{0}' = '{1}'", name, userProp.Value as string));
                }
                else if (item is ContactItem)
                {
                    userProp = (item as ContactItem).UserProperties.Find(name, Missing.Value);
                    Connect.logMessage(String.Format("GetOutlookProperty: Contact Item   Property '{0}' = '{1}'", name, userProp.Value as string));
                }
                else
                {
                    Connect.logMessage("GetOutlookProperty: Item is not Post, Mail, Appointment, or Task, no '" + name + "' property to get");
                    userProp = null;
                }
            }
            catch (Exception)
            {
                Connect.logMessage("GetOutlookProperty: Exception reading property '" + name + "', no property to get");
                userProp = null;
            }
            return (userProp != null ? userProp.Value : null);
        }

        public static bool GetOutlookIdFromItem(object item, out string entryID, out string storeID)
        {
            // Returns true only for a supported item type whose EntryID and parent-folder StoreID
            // are both non-null. The out values are never null on return: a missing one comes back
            // as an empty string.
            bool retval = true;

            try
            {
                if (item is PostItem)
                {
                    PostItem postItem = (item as PostItem);

                    entryID = postItem.EntryID;
                    // If Parent is not a MAPIFolder, as gives null and reading StoreID throws. The
                    // catch then clears both IDs, and the result is false.
                    storeID = (postItem.Parent as MAPIFolder).StoreID;
                }
                else if (item is MailItem)
                {
                    MailItem mailItem = (item as MailItem);

                    entryID = mailItem.EntryID;
                    storeID = (mailItem.Parent as MAPIFolder).StoreID;
                }
                else if (item is AppointmentItem)
                {
                    AppointmentItem apptItem = (item as AppointmentItem);

                    entryID = apptItem.EntryID;
                    storeID = (apptItem.Parent as MAPIFolder).StoreID;
                }
                else if (item is TaskItem)
                {
                    TaskItem taskItem = (item as TaskItem);
                    entryID = taskItem.EntryID;
                    storeID = (taskItem.Parent as MAPIFolder).StoreID;
                }
                else if (item is ContactItem)
                {
                    ContactItem contactItem = (item as ContactItem);
                    entryID = contactItem.EntryID;
                    storeID = (contactItem.Parent as MAPIFolder).StoreID;
                }
                else
                {
                    retval = false;
                    entryID = null;
                    storeID = null;
                }
            }
            catch (Exception)
            {
                entryID = null;
                storeID = null;
            }

            // Also covers the catch path, which leaves retval true but both IDs null.
            if (entryID == null)
            {
                entryID = "";
                retval = false;
            }

            if (storeID == null)
            {
                storeID = "";
                retval = false;
            }

            return retval;
        }

        // Take two routines for munging the Outlook task status between the database format and the Outlook format,
        // and add some feature to allow the calling routines to get/set the appropriate datastore item
        // representing the item
        public static string TaskStatusFromTask(OlTaskStatus status)
        {
            // Maps each status to its display string, and any value other than the four named
            // above olTaskWaiting is reported as Waiting on someone else. TaskStatusToTask
            // reverses this exactly for the five strings.
            string retstr;

            switch (status)
            {
                case OlTaskStatus.olTaskComplete:
                    retstr = "Completed";
                    break;
                case OlTaskStatus.olTaskDeferred:
                    retstr = "Deferred";
                    break;
                case OlTaskStatus.olTaskInProgress:
                    retstr = "In Progress";
                    break;
                case OlTaskStatus.olTaskNotStarted:
                    retstr = "Not Started";
                    break;
                case OlTaskStatus.olTaskWaiting:
                default:
                    retstr = "Waiting on someone else";
                    break;
            }

            return retstr;
        }

        public static OlTaskStatus TaskStatusToTask(string status)
        {
            // Matching is exact and case-sensitive. Any other string, including null, gives
            // olTaskWaiting.
            OlTaskStatus retval;

 	        switch (status)
	        {
		        case "Completed":
		            retval = OlTaskStatus.olTaskComplete;
                    break;
		        case "Deferred":
		            retval = OlTaskStatus.olTaskDeferred;
                    break;
		        case "In Progress":
		            retval = OlTaskStatus.olTaskInProgress;
                    break;
		        case "Not Started":
		            retval = OlTaskStatus.olTaskNotStarted;
                    break;
		        default: // aka "Waiting on someone else"
		            retval = OlTaskStatus.olTaskWaiting;
                    break;
	        }

            return retval;
        }

        public bool SetTaskInProgress(TaskItem task)
        {
            // Reopens only tasks that are not complete.
            return SetTaskInProgress(task, false);
        }

        /// <summary>
        /// Set a TaskItem to be marked "In Progress" starting /now/.
        /// </summary>
        /// <param name="task"></param>
        /// <param name="force"></param>
        /// <returns></returns>
        public bool SetTaskInProgress(TaskItem task, bool force)
        {
            // A completed task is only reopened when forced.
            if (task.Status == OlTaskStatus.olTaskComplete && !force)
            {
                return false;
            }

            try
            {
                // Sets the status and the start time, then saves at once. It returns false when
                // the task was complete and not forced, or when saving throws.
                task.Status = OlTaskStatus.olTaskInProgress;
                task.StartDate = DateTime.Now;
                task.Save();
            }
            catch (Exception e)
            {
                Connect.logMessage("ItemDatabase.SetTaskInProgress: " + e.ToString());
                return false;
            }

            return true;
        }

        // The same can't be said for priorities!!! Sheesh.
        public static string TaskPriorityFromTask(OlImportance importance)
        {
            // A three-way mapping in which anything other than High or Low counts as Normal in
            // both directions, so the two methods round-trip.
            string retstr;

            switch (importance)
            {
                case OlImportance.olImportanceHigh:
                    retstr = "High";
                    break;
                case OlImportance.olImportanceLow:
                    retstr = "Low";
                    break;
                case OlImportance.olImportanceNormal:
                default:
                    retstr = "Normal";
                    break;
            }

            return retstr;
        }

        public static OlImportance TaskPriorityToTask(string priority)
        {
            // The match is exact and case-sensitive; null or any other text gives normal
            // importance.
            OlImportance retval;

            switch (priority)
            {
                case "High":
                    retval = OlImportance.olImportanceHigh;
                    break;
                case "Low":
                    retval = OlImportance.olImportanceLow;
                    break;
                default: // aka "Normal"
                    retval = OlImportance.olImportanceNormal;
                    break;
            }

            return retval;
        }

        public static string GetFromStringFromItem(object item)
        {
            // Reads the sender name through a Redemption safe wrapper, and returns null for
            // anything other than a mail item.
            String retstr = null;

            if (item is MailItem)
            {
                Redemption.SafeMailItem safeItem = Connect.getApp().CreateObject("psRedemption.psSafeMailItem") as Redemption.SafeMailItem;

                safeItem.Item = item;
                retstr = safeItem.SenderName;
                // The wrapped item is detached before the wrapper is released.
                safeItem.Item = null;
                Connect.ReleaseComObject(safeItem, "SafeMailItem");
            }

            return retstr;
        }
        public static string GetToStringFromItem(object item)
        {
            String retstr = null;

            if (item is MailItem)
            {
                Redemption.SafeMailItem safeItem = Connect.getApp().CreateObject("psRedemption.psSafeMailItem") as Redemption.SafeMailItem;

                safeItem.Item = item;
                retstr = safeItem.To;
                safeItem.Item = null;
                Connect.ReleaseComObject(safeItem, "SafeMailItem");
            }

            return retstr;
        }

        /// <summary>
        /// Set the Internet header fields of an item.  Forced mode is required to 1) add fields to items that
        /// have not been serialized into EAM files, and 2) remove items that have because Outlook supplies a Find method
        /// for UserProperties objects, but not others.
        /// </summary>
        /// <param name="item"></param>
        /// <param name="header"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        public static bool SetItemHeaderForced(object item, string header, string val)
        {
            // Forced only changes the path taken for post items; see SetItemHeaderWithFlag.
            return SetItemHeaderWithFlag(item, header, val, true);
        }

        public static bool SetItemHeader(object item, string header, string val)
        {
            // Unforced: post items go through user properties, and mail items go through the
            // wrapper.
            return SetItemHeaderWithFlag(item, header, val, false);
        }

        /// <summary>
        /// Set the Internet header fields of an item.  Forced mode is required to 1) add fields to items that
        /// have not been serialized into EAM files, and 2) remove items that have because Outlook supplies a Find method
        /// for UserProperties objects, but not others.
        /// </summary>
        /// <param name="item"></param>
        /// <param name="header"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        public static bool SetItemHeaderWithFlag(object item, string header, string val, bool forced)
        {
            // Chooses the storage by item type. Mail items always, and post items only when
            // forced, go through a Redemption wrapper that reads and writes a named property found
            // by header name. Every other case, including unforced posts, uses a text user
            // property through SetOutlookProperty. Returns true when the value changed.
            // GetItemHeaderWithFlag makes the same choice, so a read with the same forced flag
            // uses the same path.
            bool changed = false;

            // Forced methods are REALLY REALLY SLOW.  They must be used only when 1) items are being added but haven't been serialized yet, which
            // generally only happens during initialization, or 2) items are being removed from the header (for example, the MTACKed header is
            // removed when an item is dirty)

            if (forced && item is PostItem)
            {
                Redemption.SafePostItem safeItem = Connect.getApp().CreateObject("psRedemption.psSafePostItem") as Redemption.SafePostItem;

                safeItem.Item = item;

                // GetIDsFromNames returns the ID of the named property for this property set and
                // header name.
                int dispID = safeItem.GetIDsFromNames("{00020386-0000-0000-C000-000000000046}", header);
                // PT_STRING8
                dispID = dispID | 30;

                // Read first so that an equal value is not written again and the result reports no
                // change.
                String origVal = safeItem.get_Fields(dispID) as String;

                if (origVal != val)
                {
                    safeItem.set_Fields(dispID, val);
                    changed = true;
                }

                safeItem.Item = null;

                Connect.ReleaseComObject(safeItem, "SafePostItem");
                safeItem = null;
            }
            else if (item is MailItem)
            {
                Redemption.SafeMailItem safeItem = Connect.getApp().CreateObject("psRedemption.psSafeMailItem") as Redemption.SafeMailItem;
                safeItem.Item = item;

                // Mail items take this path whether or not forced is set.
                int dispID = safeItem.GetIDsFromNames("{00020386-0000-0000-C000-000000000046}", header);
                // PT_STRING8
                dispID = dispID | 30;

                String origVal = safeItem.get_Fields(dispID) as String;

                if (origVal != val)
                {
                    safeItem.set_Fields(dispID, val);
                    changed = true;
                }

                safeItem.Item = null;

                Connect.ReleaseComObject(safeItem, "SafeMailItem");
                safeItem = null;
            }
            else
            {
                // Non-mail items, and post items when forced is off, keep the header as a user
                // property.
                changed = SetOutlookProperty(item, header, val);
            }

            return changed;
        }

        public static string GetItemHeaderForced(object item, string header, string val)
        {
            // The val argument is not read. A forced read reaches post items through the wrapper.
            return GetItemHeaderWithFlag(item, header, true);
        }
        
        public static string GetItemHeader(object item, string header)
        {
            // Unforced read, matching SetItemHeader.
            return GetItemHeaderWithFlag(item, header, false);
        }

        public static string GetItemHeaderWithFlag(object item, string header, bool forced)
        {
            // Uses the same storage choice as SetItemHeaderWithFlag, and returns null when the
            // header is absent or is not a string.
            String retval;

            if (forced && item is PostItem)
            {
                Redemption.SafePostItem safeItem = Connect.getApp().CreateObject("psRedemption.psSafePostItem") as Redemption.SafePostItem;
                safeItem.Item = item;

                int dispID = safeItem.GetIDsFromNames("{00020386-0000-0000-C000-000000000046}", header);
                // PT_STRING8
                dispID = dispID | 30;

                retval = safeItem.get_Fields(dispID) as String;

                safeItem.Item = null;

                Connect.ReleaseComObject(safeItem, "SafePostItem");
                safeItem = null;
            }
            else if (item is MailItem)
            {
                Redemption.SafeMailItem safeItem = Connect.getApp().CreateObject("psRedemption.psSafeMailItem") as Redemption.SafeMailItem;
                safeItem.Item = item;

                int dispID = safeItem.GetIDsFromNames("{00020386-0000-0000-C000-000000000046}", header);
                // PT_STRING8
                dispID = dispID | 30;

                retval = safeItem.get_Fields(dispID) as String;

                safeItem.Item = null;

                Connect.ReleaseComObject(safeItem, "SafeMailItem");
                safeItem = null;
            }
            else
            {
                // GetOutlookProperty returns the raw value, and as String turns a value that is
                // not a string into null.
                retval = GetOutlookProperty(item, header) as String;
            }

            return retval;
        }

        public static string GetItemHeader(object item, int header)
        {
            // Reads a full property tag such as PR_INTERNET_MESSAGE_ID. When not forced, only mail
            // items are read.
            return GetItemHeaderWithFlag(item, header, false);
        }

        public static string GetItemHeaderWithFlag(object item, int header, bool forced)
        {
            // Returns null for every type except mail items, and post items when forced. header is
            // used directly as the property tag, with no name lookup.
            String retval = null;

            if (forced && item is PostItem)
            {
                Redemption.SafePostItem safeItem = Connect.getApp().CreateObject("psRedemption.psSafePostItem") as Redemption.SafePostItem;
                safeItem.Item = item;

                retval = safeItem.get_Fields(header) as String;

                safeItem.Item = null;

                Connect.ReleaseComObject(safeItem, "SafePostItem");
                safeItem = null;
            }
            else if (item is MailItem)
            {
                Redemption.SafeMailItem safeItem = Connect.getApp().CreateObject("psRedemption.psSafeMailItem") as Redemption.SafeMailItem;
                safeItem.Item = item;

                retval = safeItem.get_Fields(header) as String;

                safeItem.Item = null;

                Connect.ReleaseComObject(safeItem, "SafeMailItem");
                safeItem = null;
            }

            return retval;
        }

        /// <summary>
        /// Boolean property to determine whether underlying Item has been deleted (in the database, not necessarily in Outlook)
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public bool IsDeletedItem(object item)
        {
            // Any stored IsDeleted value counts, and SetDeleted stores T. Calling this can write a
            // GUID onto the item through GetProperty.
            return (GetProperty(item, "IsDeleted")) != null;
        }

        public void SetDeleted(object item, bool val)
        {
            // Setting the flag stores a marker row, and clearing it deletes that row, so
            // IsDeletedItem then finds nothing.
            if (val)
            {
                SetProperty(item, "IsDeleted", "T");
            }
            else
            {
                DeleteProperty(item, "IsDeleted");
            }
        }

        #endregion

        #region Methods to treat some Outlook item types as identical objects

        public static void DeleteOutlookItem(object item)
        {
            // Only task, post, mail and appointment items are acted on; any other object is
            // ignored.
            if (item is TaskItem)
            {
                (item as TaskItem).Delete();
            }
            else if (item is PostItem)
            {
                (item as PostItem).Delete();
            }
            else if (item is MailItem)
            {
                (item as MailItem).Delete();
            }
            else if (item is AppointmentItem)
            {
                (item as AppointmentItem).Delete();
            }
        }

        public static void SaveAndCloseOutlookItem(object item)
        {
            // Closes with save for the same four types; any other object is ignored.
            if (item is TaskItem)
            {
                (item as TaskItem).Close(OlInspectorClose.olSave);
            }
            else if (item is PostItem)
            {
                (item as PostItem).Close(OlInspectorClose.olSave);
            }
            else if (item is MailItem)
            {
                (item as MailItem).Close(OlInspectorClose.olSave);
            }
            else if (item is AppointmentItem)
            {
                (item as AppointmentItem).Close(OlInspectorClose.olSave);
            }
        }

        public static bool SaveOutlookItem(object item)
        {
            // Saves without closing.
            return SaveOutlookItem(item, false);
        }

        public static bool IsItemSaved(object item)
        {
            // Objects of any other type report true, so callers treat them as having nothing to
            // save.
            bool saved = true;

            if (item is TaskItem)
            {
                saved = (item as TaskItem).Saved;
            }
            else if (item is PostItem)
            {
                saved = (item as PostItem).Saved;
            }
            else if (item is MailItem)
            {
                saved = (item as MailItem).Saved;
            }
            else if (item is AppointmentItem)
            {
                saved = (item as AppointmentItem).Saved;
            }

            return (saved);
        }

        public static bool SaveOutlookItem(object item, bool closeFlag)
        {
            // Saves only when the item reports unsaved changes, and returns whether a save
            // happened. With closeFlag the item is closed with a save prompt whether or not it was
            // saved here.
            bool saved = false;

            if (item is TaskItem)
            {
                TaskItem i = item as TaskItem;
                if (!i.Saved)
                {
                    // GetGuid in the log text may write a new GUID header onto the item just
                    // before it is saved.
                    Connect.logMessage("SaveOutlookItem (" + Connect.db.GetGuid(item) + "): Saving Task");
                    i.Save();
                    saved = true;
                }
                if (closeFlag)
                {
                    i.Close(OlInspectorClose.olPromptForSave);
                }
            }
            else if (item is PostItem)
            {
                PostItem i = item as PostItem;
                if (!i.Saved)
                {
                    Connect.logMessage("SaveOutlookItem (" + Connect.db.GetGuid(item) + "): Saving Post");
                    i.Save();
                    saved = true;
                }
                if (closeFlag)
                {
                    i.Close(OlInspectorClose.olPromptForSave);
                }
            }
            else if (item is MailItem)
            {
                MailItem i = item as MailItem;
                if (!i.Saved)
                {
                    Connect.logMessage("SaveOutlookItem (" + Connect.db.GetGuid(item) + "): Saving Mail");
                    i.Save();
                    saved = true;
                }
                if (closeFlag)
                {
                    i.Close(OlInspectorClose.olPromptForSave);
                }
            }
            else if (item is AppointmentItem)
            {
                AppointmentItem i = item as AppointmentItem;
                if (!i.Saved)
                {
                    i.Save();
                    saved = true;
                }
                if (closeFlag)
                {
                    i.Close(OlInspectorClose.olPromptForSave);
                }
            }

            return saved;
        }

        public static string GetItemType(object item)
        {
            // Names the type for log messages. A null item gives NULL pointer instead of throwing.
            string retval;

            if (item == null)
            {
                retval = "NULL pointer";
            }
            else if (item is TaskItem)
            {
                retval = "Task";
            }
            else if (item is PostItem)
            {
                retval = "Post";
            }
            else if (item is MailItem)
            {
                retval = "Mail";
            }
            else if (item is AppointmentItem)
            {
                retval = "Appointment";
            }
            else if (item is ContactItem)
            {
                retval = "Contact";
            }
            else if ( item is Redemption.SafeContactItem )
            {
                retval = "SafeContactItem";
            }
            else
            {
                retval = "Unknown";
            }
            return retval;
        }

        public MAPIFolder GetParentFolderPropertyOf(object item)
        {
            // Reopens the folder whose ID is stored in the item's ParentFolder property. It
            // returns null when the property is absent or Outlook cannot find the folder.
            MAPIFolder parentFolder = null;

            // GetProperty calls GetGuid, so this lookup can give the item a GUID.
            string parentFolderId = GetProperty(item, "ParentFolder");

            if (parentFolderId != null)
            {
                try
                {
                    parentFolder = Connect.olNS.GetFolderFromID(parentFolderId, Missing.Value);
                }
                catch (Exception)
                {
                    parentFolder = null;
                }
            }
            return parentFolder;
        }

        public static string GetParentFolderNameOf(object item)
        {
            MAPIFolder parentFolder = GetParentFolderOf(item);
            string s = null;

            if (parentFolder != null)
            {
                s = parentFolder.Name;
            }

            return s;
        }

        public static MAPIFolder GetParentFolderOf(object item)
        {
            // Returns null for contacts and for any type not listed below.
            MAPIFolder folder = null;

            // For an answered MailItem, the "correct" parent folder Id is the
            // SaveSentFolder, not the current folder
            if (item is PostItem)
            {
                folder = (item as PostItem).Parent as MAPIFolder;
            }
            else if (item is MailItem)
            {
                // When no save-sent folder is returned, the item's current folder is used instead.
                folder = (item as MailItem).SaveSentMessageFolder;
                if (folder == null)
                {
                    folder = (item as MailItem).Parent as MAPIFolder;
                }
            }
            else if (item is TaskItem)
            {
                folder = (item as TaskItem).Parent as MAPIFolder;
            }
            else if (item is AppointmentItem)
            {
                folder = (item as AppointmentItem).Parent as MAPIFolder;
            }

            return folder;
        }

        #endregion

        #region Config database methods
        private void InitializeConfigInfoDatabase()
        {
            // Creates the key/value settings table. SetConfigInfo keeps one row per propname.
            OdbcCommand st = dbConn.CreateCommand();

            st.CommandText =
                "CREATE TABLE configinfo ( id INTEGER PRIMARY KEY, propname TEXT,  value TEXT)";
            try
            {
                st.ExecuteNonQuery();
            }
            catch (Exception)
            {
            }
            st.Dispose(); st = null;
        }
        public bool SetConfigInfo(string propname, string value)
        {
            // Stores value under propname and replaces any previous row; a null value only
            // deletes. It returns true when the insert succeeds or there was nothing to insert. A
            // failed delete is ignored.
            LockDatabase();

            bool goodwork = false;
            OdbcCommand st;

            st = dbConn.CreateCommand();

            try
            {
                // Deleting before inserting keeps at most one row per name, so the first row
                // GetConfigInfo reads is the current value.
                st.CommandText = "DELETE FROM configinfo WHERE propname=?";
                AddParameter(st, propname);
                st.ExecuteNonQuery();
            }
            catch (Exception)
            {
            }

            st.Dispose(); st = null;

            if (value != null)
            {
                st = dbConn.CreateCommand();

                try
                {
                    st.CommandText = "INSERT INTO configinfo (id, propname, value) values (NULL, ?, ?)";
                    AddParameter(st, propname);
                    AddParameter(st, value);
                    st.ExecuteNonQuery();
                    goodwork = true;
                }
                catch (Exception)
                {
                }
                st.Dispose(); st = null;
            }
            else
            {
                goodwork = true;
            }

            UnlockDatabase();

            return goodwork;
        }

        public bool GetConfigInfoFlag(string propname, bool defaultvalue)
        {
            // Reads a y/n flag and saves the default the first time, so later reads return that
            // default. Any stored text other than y reads as false.
            string strval = GetConfigInfo(propname);

            if (strval == null)
            {
                // For example, an absent name with defaultvalue true stores y and returns true.
                strval = defaultvalue ? "y" : "n";
                SetConfigInfo(propname, strval);
            }

            return (strval == "y");
        }

        public string GetConfigInfo(string propname)
        {
            // Returns null when propname is absent or the read fails.
            LockDatabase();

            String propVal = null;
            OdbcCommand st;

            st = dbConn.CreateCommand();
            st.CommandText = "SELECT value FROM configinfo WHERE propname=?";
            AddParameter(st, propname);
            OdbcDataReader r = null;

            try
            {
                r = st.ExecuteReader();

                if (r.Read())
                {
                    propVal = r.GetString(0);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if( r != null )
                {
                    r.Close();
                }
            }

            st.Dispose(); st = null;

            UnlockDatabase();

            return propVal;
        }
        #endregion

        #region Pendingmap database methods
        private void InitializePendingMapDatabase()
        {
            // Creates the table of GUIDs that are waiting to be matched to an item in a given
            // folder path.
            OdbcCommand st = dbConn.CreateCommand();

            st.CommandText =
                "CREATE TABLE pendingmap ( id INTEGER PRIMARY KEY, guid TEXT,  folderpath TEXT)";
            try
            {
                st.ExecuteNonQuery();
            }
            catch (Exception)
            {
            }
            st.Dispose(); st = null;
        }
        public bool SetPendingMap(string guid, string folderpath)
        {
            // Records that guid should be found in folderpath, replacing any earlier path. A null
            // path removes the entry, which is what PendingMapUpdate does once the item is found.
            LockDatabase();

            bool goodwork = false;
            OdbcCommand st;

            st = dbConn.CreateCommand();

            try
            {
                st.CommandText = "DELETE FROM pendingmap WHERE guid=?";
                AddParameter(st, guid);
                st.ExecuteNonQuery();
            }
            catch (Exception)
            {
            }

            st.Dispose(); st = null;

            if (folderpath != null)
            {
                st = dbConn.CreateCommand();

                try
                {
                    st.CommandText = "INSERT INTO pendingmap (id, guid, folderpath) values (NULL, ?, ?)";
                    AddParameter(st, guid);
                    AddParameter(st, folderpath);
                    st.ExecuteNonQuery();
                    goodwork = true;
                }
                catch (Exception)
                {
                }
                st.Dispose(); st = null;
            }
            else
            {
                goodwork = true;
            }

            UnlockDatabase();

            return goodwork;
        }

        public string GetPendingMap(string guid)
        {
            // Returns the folder path recorded for guid, or null.
            LockDatabase();

            String propVal = null;
            OdbcCommand st;

            st = dbConn.CreateCommand();
            st.CommandText = "SELECT folderpath FROM pendingmap WHERE guid=?";
            AddParameter(st, guid);
            OdbcDataReader r = null;

            try
            {
                r = st.ExecuteReader();

                if (r.Read())
                {
                    propVal = r.GetString(0);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if( r != null )
                {
                    r.Close();
                }
            }

            st.Dispose(); st = null;

            UnlockDatabase();

            return propVal;
        }

        public ArrayList GetAllPendingMaps()
        {
            // Returns every pending (guid, folder path) pair and never returns null. On a read
            // error it returns whatever was read before the error, which may be nothing.
            ArrayList items = new ArrayList();

            LockDatabase();

            OdbcCommand st = dbConn.CreateCommand();
            st.CommandText = "SELECT guid,folderpath FROM pendingmap";
            OdbcDataReader r = null;

            try
            {
                r = st.ExecuteReader();

                while (r.Read())
                {
                    // The PendingMap constructor takes the GUID first and the folder path second.
                    items.Add(new PendingMap(r.GetString(0), r.GetString(1)));
                }
            }
            catch (Exception)
            {
                Connect.logMessage("GetAllPendingMaps failed to read database");
            }
            finally
            {
                if( r != null )
                {
                    r.Close();
                }
            }

            st.Dispose(); st = null; 

            UnlockDatabase();

            return items;
        }

        /// <summary>
        /// Non-null while the update thread runs. The thread clears it when it exits, and Shutdown
        /// clears it to make the thread stop.
        /// </summary>
        private Thread m_pendingMapThread = null;
        public void StartPendingUpdateThread()
        {
            // Starts the update thread unless one is already running, so calls made while it runs
            // are ignored.
            if (m_pendingMapThread == null)
            {
                m_pendingMapThread = new Thread(new ThreadStart(PendingMapUpdate));
                m_pendingMapThread.Name = "PendingMapUpdate";
                m_pendingMapThread.Start();
            }
        }

        public void PendingMapUpdate()
        {
            // Polls every 5 seconds for up to 30 rounds, about 150 seconds in all. Each round maps
            // every pending GUID to the mail item in the recorded folder that carries that GUID,
            // then drops the pending entry. The loop stops early when m_pendingMapThread is
            // cleared.
            int times = 30;

            while (times != 0 && (m_pendingMapThread != null))
            {
                System.Threading.Thread.Sleep(5000);
                // Checked again after the sleep so a Shutdown during the wait ends the thread
                // before it touches the database.
                if (m_pendingMapThread == null)
                    break;

                // Goes through Connect.db rather than this, so it works on the instance held
                // there.
                ArrayList items = Connect.db.GetAllPendingMaps();
                foreach (PendingMap map in items)
                {
                    MAPIFolder folder = ItemDatabase.FindFolderByName(map.folderpath);

                    if (folder != null)
                    {
                        foreach (Object obj in folder.Items)
                        {
                            // Only mail items are checked, and the first item whose header matches
                            // ends the scan of that folder.
                            if (obj is MailItem && GetItemHeader(obj, "x-galvotro-itemid") == map.guid)
                            {
                                String entryID, storeID;

                                // An entry stays pending when the item's Outlook IDs cannot be
                                // read, so the next round tries it again.
                                if (GetOutlookIdFromItem(obj, out entryID, out storeID))
                                {
                                    Connect.db.RemapItemWithGuid(map.guid, entryID, storeID);
                                    SetPendingMap(map.guid, null);
                                }
                                break;
                            }
                        }
                    }
                }

                times--;
            }

            // Cleared on exit so that StartPendingUpdateThread can start a new run.
            m_pendingMapThread = null;
        }

        // Given a directory path, find the MAPIFolder item representing it, or return null
        public static MAPIFolder FindFolderByName(String folderpath)
        {
            // Starts at the session's top-level folders and descends one path part at a time.
            Folders folders = Connect.olNS.Folders;

            // Parts 0 and 1 are skipped, which fits a path that begins with two backslashes. For
            // example, \\Top\Inbox\Projects splits into empty, empty, Top, Inbox, Projects: Top
            // and Inbox are descended into, and Projects is looked up last.
            string[] dirs = folderpath.Split('\\');
            // A path of one or two parts skips this loop, and its last part is looked up among the
            // top-level folders.
            for (int i = 2; i < dirs.Length - 1; i++)
            {
                try
                {
                    // The Folders indexer throws when the name is missing, which ends the search
                    // with null.
                    MAPIFolder folder = folders[dirs[i]];
                    folders = folder.Folders;
                }
                catch (Exception)
                {
                    return null;
                }
            }

            MAPIFolder finalfolder;

            try
            {
                finalfolder = folders[dirs[dirs.Length - 1]];
            }
            catch (Exception)
            {
                finalfolder = null;
            }

            return finalfolder;
        }

        public static object FindItemByGuid(string guid)
        {
            // Searches each top-level folder tree depth-first and returns the first item whose
            // x-galvotro-itemid user property equals guid, or null.
            Object retObject = null;

            foreach (MAPIFolder folder in Connect.olNS.Folders)
            {
                retObject = FindItemByGuidInFolder(folder, guid);
                if (retObject != null)
                {
                    break;
                }
            }

            return retObject;
        }

        public static object FindItemByGuidInFolder(MAPIFolder f, string guid)
        {
            Object retObject = null;
            try
            {
                Folders folders = f.Folders;
                Items items = f.Items;

                // Items.Find applies an Outlook filter on the user property named in brackets. The
                // GUID is placed inside single quotes, which suits the 32 hex digits that GetGuid
                // creates.
                retObject = items.Find(
                    String.Format("[x-galvotro-itemid] = '{0}'", guid));

                // If not in a item, check each sub-folder
                if (retObject == null)
                {
                    // Subfolders are searched only when this folder has no match.
                    foreach (MAPIFolder folder in folders)
                    {
                        retObject = FindItemByGuidInFolder(folder, guid);
                        if (retObject != null)
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // An error inside a folder abandons that folder and its subtree, and the caller
                // goes on to the next sibling.
                Connect.logMessage("ItemDatabase.FindItemByGuidInFolder: " + e);
            }

            return retObject;
        }

        #endregion

        #region Background vacuum thread
        /// <summary>
        /// Progress callback for manual vacuuming. It receives one status line per step and null
        /// once the run ends.
        /// </summary>
        public delegate void NotifyEvent(String s);

        public void ManualVacuum(NotifyEvent notify)
        {
            // Runs a manual vacuum on its own thread. If one is already running, it asks the user
            // whether to cancel that run instead.
            m_dbVacuum.RunVacuumManually(notify);
        }

        /// <summary>
        /// Removes database rows for items Outlook can no longer open and for GUIDs that are
        /// missing from the itemid table. It works either continuously on a worker thread or once
        /// on a manual thread. Both kinds of run share the three work lists below, which is why
        /// VacuumManually stops the worker first.
        /// </summary>
        private class BackgroundVacuum
        {
            /// <summary>
            /// The worker's loop flag: set by Start, cleared by Stop, and checked between every
            /// step of RunVacuum.
            /// </summary>
            private bool m_bIsRunning;

            private ItemDatabase m_db = null;
            /// <summary>
            /// itemid rows fetched for existence checks, taken from the front one at a time.
            /// </summary>
            private ArrayList m_ItemRecords = new ArrayList();
            /// <summary>
            /// GUIDs judged dead, taken from the front one at a time by RemoveOneItem.
            /// </summary>
            private ArrayList m_RecordIds = new ArrayList();
            /// <summary>
            /// GUIDs read from associations and properties, checked against itemid from the front.
            /// A GUID appears once for each row that holds it.
            /// </summary>
            private ArrayList m_GuidList = new ArrayList();
            /// <summary>
            /// Set by RunVacuumManually before the manual thread starts, and called from that
            /// thread.
            /// </summary>
            private ItemDatabase.NotifyEvent notifyEvent;

            private Thread m_Thread = null;
            private Thread m_ManualThread = null;

            /// <summary>
            /// One itemid row. A row with a NULL store or entry never becomes a listed ItemRecord,
            /// because FetchItemIDs sends its GUID to the dead list instead.
            /// </summary>
            private class ItemRecord
            {
                public String m_GUID;
                public String m_StoreID;
                public String m_EntryID;

                public ItemRecord()
                {
                    m_GUID = null;
                    m_StoreID = null;
                    m_EntryID = null;
                }

                public ItemRecord(String GUID, String StoreID, String EntryID)
                {
                    m_GUID = GUID;
                    m_StoreID = StoreID;
                    m_EntryID = EntryID;
                }
            }

            /// <summary>
            /// Guards bVacuumReset. BlockVacuum holds this lock across the caller's work, so the
            /// worker's next TestVacuumReset waits until UnblockVacuum is called.
            /// </summary>
            private Mutex vacuumLock = new Mutex();
            /// <summary>
            /// Set by BlockVacuum and cleared at the start of each pass. While it is set, the
            /// worker abandons its pass and starts over.
            /// </summary>
            private bool bVacuumReset = false;
            /// <summary>
            /// Set from the UI thread by RunVacuumManually to stop the manual run's loops.
            /// </summary>
            private bool m_bCancelVacuum = false;


            public BackgroundVacuum(ItemDatabase db)
            {
                m_db = db;
                m_bIsRunning = false;
                bVacuumReset = false;
            }

            public bool BlockVacuum()
            {
                // Blocks until the vacuum lock is free and then keeps it. UnblockVacuum must be
                // called later on this same thread, because a Mutex can only be released by its
                // owner. Always returns true.
                vacuumLock.WaitOne();
                bVacuumReset = true;
                return (true);
            }

            public bool UnblockVacuum()
            {
                // ReleaseMutex throws ApplicationException when the calling thread does not own
                // the lock.
                vacuumLock.ReleaseMutex();
                return (true);
            }

            /// <summary>
            /// Reading leaves the flag set until the next pass clears it, so a step loop that breaks
            /// on it is followed by a restart.
            /// </summary>
            private bool TestVacuumReset()
            {
                bool retval = false;

                // Waiting here is what pauses the worker while another thread holds the lock
                // through BlockVacuum.
                vacuumLock.WaitOne();

                retval = bVacuumReset;

                vacuumLock.ReleaseMutex();

                return retval;
            }

            private void FetchItemIDs()
            {
                // Loads every itemid row into m_ItemRecords under the database lock. Rows whose
                // store or entry column is NULL go straight to m_RecordIds instead.
                m_db.LockDatabase();

                OdbcDataReader r = null;
                OdbcCommand st = null;
                

                try
                {
                    st = m_db.dbConn.CreateCommand();
                    st.CommandText = "SELECT guid,store,entry FROM itemid";

                    r = st.ExecuteReader();

                    while (r.Read())
                    {
                        ItemRecord newRecord = new ItemRecord();
                        newRecord.m_GUID = r.GetString(0);

                        try
                        {
                            // A NULL column makes GetString throw InvalidCastException, which
                            // sends this GUID to the dead list.
                            newRecord.m_StoreID = r.GetString(1);
                            newRecord.m_EntryID = r.GetString(2);
                            m_ItemRecords.Add(newRecord);
                        }
                        catch (System.InvalidCastException)
                        {
                            Connect.logMessage("BackgroundVacuum.FetchItemIDs() item fails to return at least one string, adding to dead items " + newRecord.m_GUID);
                            m_RecordIds.Add(newRecord.m_GUID);
                        }
                    }
                    // Closed and nulled before the finally runs, so the reader is not closed
                    // twice.
                    r.Close(); r = null; 
                }
                catch (Exception e)
                {
                    Connect.logMessage("BackgroundVacuum.FetchItemIDs: " + e.ToString());
                }
                finally
                {
                    if( r != null )
                    {
                        r.Close();
                    }
                    if( st != null )
                    {
                        st.Dispose();
                    }
                }

                m_db.UnlockDatabase();
            }

            private bool CheckExistenceOfOneItem()
            {
                // Takes the next record and asks Outlook for the item; an exception from
                // GetItemFromID marks the GUID dead. The return value says whether records remain,
                // so the last record is checked by the call that returns false: with 3 records,
                // the calls return true, true, false.
                if (m_ItemRecords.Count == 0)
                    return false;

                ItemRecord record = (m_ItemRecords[0] as ItemRecord);
                m_ItemRecords.RemoveAt(0);

                // Records from FetchItemIDs have both IDs set; this check guards the public fields
                // against null.
                if (record.m_StoreID != null && record.m_EntryID != null)
                {
                    try
                    {
                        Connect.olNS.Logon(Missing.Value, Missing.Value, false, false);
                        Connect.olNS.GetItemFromID(record.m_EntryID, record.m_StoreID);
                    }
                    catch (Exception)
                    {
                        Connect.logMessage("BackgroundVacuum.CheckExistenceOfOneItem() no associated item for this item, adding to dead items " + record.m_GUID);
                        m_RecordIds.Add(record.m_GUID);
                    }
                    finally
                    {
                        Connect.olNS.Logoff();
                    }
                }

                return m_ItemRecords.Count != 0;
            }

            private bool RemoveOneItem()
            {
                // Removes one dead GUID from every table per call, each in its own lock hold, so
                // other database users can run between removals. Like CheckExistenceOfOneItem, it
                // returns whether more GUIDs remain.
                if (m_RecordIds.Count == 0)
                    return false;

                ArrayList guids = new ArrayList();
                guids.Add(m_RecordIds[0]);
                m_RecordIds.RemoveAt(0);

                m_db.RemoveRecordsByIds(guids);
                guids.Clear();

                return m_RecordIds.Count != 0;
            }

            private void ReadGuidsFromAssociations()
            {
                // Adds both GUIDs of every association row to m_GuidList. A NULL column ends the
                // read early, keeping the GUIDs read so far.
                m_db.LockDatabase();

                OdbcDataReader r = null;
                OdbcCommand st = null;
                st = m_db.dbConn.CreateCommand();
                st.CommandText = "SELECT guid1,guid2 FROM associations";

                try
                {
                    r = st.ExecuteReader();

                    while (r.Read())
                    {
                        m_GuidList.Add(r.GetString(0));
                        m_GuidList.Add(r.GetString(1));
                    }
                }
                catch (Exception)
                {
                    Connect.logMessage("BackgroundVacuum.ReadGuidsFromAssociations() no guids in association");
                }
                finally
                {
                    if( r != null )
                    {
                        r.Close();
                    }
                    st.Dispose();
                    m_db.UnlockDatabase();
                }
            }

            private void ReadGuidsFromProperties()
            {
                // Adds the GUID of every property row, so a GUID with several properties is added
                // several times.
                m_db.LockDatabase();

                OdbcDataReader r = null;
                OdbcCommand st = null;
                st = m_db.dbConn.CreateCommand();
                st.CommandText = "SELECT guid from properties";

                try
                {
                    r = st.ExecuteReader();

                    while (r.Read())
                    {
                        m_GuidList.Add(r.GetString(0));
                    }
                }
                catch (Exception)
                {
                    Connect.logMessage("BackgroundVacuum.ReadGuidsFromProperties() no guids in properties");
                }
                finally
                {
                    if( r != null )
                    {
                        r.Close();
                    }
                    st.Dispose();
                    m_db.UnlockDatabase();
                }
            }

            private bool CheckDanglingItemID()
            {
                // Takes the next GUID and queues it as dead when no itemid row holds it or when
                // the lookup fails. Returns whether more GUIDs remain.
                if (m_GuidList.Count == 0)
                    return false;

                String guid = m_GuidList[0] as string;
                m_GuidList.RemoveAt(0);

                m_db.LockDatabase();

                OdbcDataReader r = null;
                OdbcCommand st = null;
                st = m_db.dbConn.CreateCommand();
                st.CommandText = "SELECT id FROM itemid WHERE guid=?";
                ItemDatabase.AddParameter(st, guid);

                bool found;
                try
                {
                    r = st.ExecuteReader();
                    found = r.HasRows;
                }
                catch (Exception)
                {
                    found = false;
                }
                finally
                {
                    if( r != null )
                    {
                        r.Close();
                    }
                    st.Dispose();
                }

                m_db.UnlockDatabase();

                if (!found)
                {
                    m_RecordIds.Add(guid);
                }

                return m_GuidList.Count != 0;
            }

            private void RunVacuum()
            {
                // The worker loop. Each pass runs only when the registry setting allows it, and
                // has seven steps with short sleeps between them: fetch the itemid rows, drop
                // those Outlook cannot open, collect GUIDs from associations and properties, then
                // drop those without an itemid row. Every wait point checks m_bIsRunning to exit
                // and the reset flag to restart the pass.
                while (m_bIsRunning)
                {
                    if (PermitVacuum())
                    {
                        // Clearing the flag under the lock starts a clean pass; any BlockVacuum
                        // from here on flags this pass.
                        vacuumLock.WaitOne();
                        bVacuumReset = false;
                        vacuumLock.ReleaseMutex();
                        
                        // Leftovers from an abandoned pass are discarded so every pass works from
                        // fresh data.
                        m_ItemRecords.Clear();
                        m_RecordIds.Clear();
                        m_GuidList.Clear();

                        if (!m_bIsRunning)
                        {
                            return;
                        }

                        // A continue starts the pass again from step 1. A break inside a step loop
                        // leaves the flag set, so the check that follows the break restarts too.
                        if (TestVacuumReset()) continue;

                        Connect.logMessage("RunVacuum() step 1: Fetching all item IDs");
                        FetchItemIDs();
                        System.Threading.Thread.Sleep(1000);

                        if (!m_bIsRunning)
                        {
                            return;
                        }

                        if (TestVacuumReset()) continue;

                        Connect.logMessage("RunVacuum() step 2: Checking existence of all fetched item IDs");
                        // Checks one item every half second so the Outlook calls are spread out;
                        // see CheckExistenceOfOneItem for how its return value works.
                        while (CheckExistenceOfOneItem())
                        {
                            if (!m_bIsRunning)
                            {
                                return;
                            }

                            if (TestVacuumReset()) break;

                            System.Threading.Thread.Sleep(500);

                            if (!m_bIsRunning)
                            {
                                return;
                            }

                            if (TestVacuumReset()) break;
                        }

                        if (TestVacuumReset()) continue;

                        if (!m_bIsRunning)
                        {
                            return;
                        }

                        if (TestVacuumReset()) continue;

                        System.Threading.Thread.Sleep(1000);
                        if (!m_bIsRunning)
                        {
                            return;
                        }

                        if (TestVacuumReset()) continue;

                        Connect.logMessage("RunVacuum() step 3: Removing all incomplete or nonexistent items from the database");

                        // Removes the GUIDs that step 2 found dead, one every half second.
                        while (RemoveOneItem())
                        {
                            if (!m_bIsRunning)
                            {
                                return;
                            }

                            if (TestVacuumReset()) break;

                            System.Threading.Thread.Sleep(500);

                            if (!m_bIsRunning)
                            {
                                return;
                            }

                            if (TestVacuumReset()) break;
                        }

                        if (TestVacuumReset()) continue;

                        if (!m_bIsRunning)
                        {
                            return;
                        }

                        if (TestVacuumReset()) continue;

                        System.Threading.Thread.Sleep(1000);
                        if (!m_bIsRunning)
                        {
                            return;
                        }

                        if (TestVacuumReset()) continue;

                        Connect.logMessage("RunVacuum() step 4: Reading all item GUIDs from the Associations table");

                        // Steps 4 and 5 fill m_GuidList for the check in step 6.
                        ReadGuidsFromAssociations();
                        if (!m_bIsRunning)
                        {
                            return;
                        }

                        if (TestVacuumReset()) continue;

                        System.Threading.Thread.Sleep(1000);
                        if (!m_bIsRunning)
                        {
                            return;
                        }

                        if (TestVacuumReset()) continue;

                        Connect.logMessage("RunVacuum() step 5: Reading all item GUIDs from the Properties table");

                        ReadGuidsFromProperties();
                        if (!m_bIsRunning)
                        {
                            return;
                        }

                        if (TestVacuumReset()) continue;

                        System.Threading.Thread.Sleep(1000);
                        if (!m_bIsRunning)
                        {
                            return;
                        }

                        if (TestVacuumReset()) continue;

                        Connect.logMessage("RunVacuum() step 6: Checking all item GUIDs for reference in the ItemID table");

                        // Each GUID found in associations or properties without an itemid row is
                        // queued as dead.
                        while (CheckDanglingItemID())
                        {
                            if (!m_bIsRunning)
                            {
                                return;
                            }

                            if (TestVacuumReset()) break;

                            System.Threading.Thread.Sleep(500);

                            if (!m_bIsRunning)
                            {
                                return;
                            }

                            if (TestVacuumReset()) break;
                        }

                        if (TestVacuumReset()) continue;

                        if (!m_bIsRunning)
                        {
                            return;
                        }

                        if (TestVacuumReset()) continue;

                        System.Threading.Thread.Sleep(1000);

                        if (!m_bIsRunning)
                        {
                            return;
                        }

                        if (TestVacuumReset()) continue;

                        Connect.logMessage("RunVacuum() step 7: Removing all dangling items from the database");

                        // Reuses RemoveOneItem on the list that step 6 built; step 3 emptied it
                        // unless the pass was restarted.
                        while (RemoveOneItem())
                        {
                            if (!m_bIsRunning)
                            {
                                return;
                            }

                            if (TestVacuumReset()) break;

                            System.Threading.Thread.Sleep(500);

                            if (!m_bIsRunning)
                            {
                                return;
                            }

                            if (TestVacuumReset()) break;
                        }

                        if (TestVacuumReset()) continue;

                        if (!m_bIsRunning)
                        {
                            return;
                        }
                    }

                    // Sleep for 1 second
                    System.Threading.Thread.Sleep(1000);
                }
            }

            public bool Start()
            {
                // Starts the worker unless it is already running, in which case it returns false.
                // The spin waits until the new thread has started.
                if (m_bIsRunning)
                {
                    return false;
                }

                Connect.logMessage("BackgroundVacuum.Start() starting new vacuuming worker thread");

                m_bIsRunning = true;

                m_Thread = new Thread(new ThreadStart(RunVacuum));

                m_Thread.Name = "Vacuum";
                m_Thread.Start();
                while (!m_Thread.IsAlive) ;

                Connect.logMessage("BackgroundVacuum.Start() new worker thread running");

                return (true);
            }

            public bool Stop()
            {
                // Clears the loop flag and joins the worker, so once this returns no vacuum
                // database call is in progress. It returns false if the worker was not running,
                // which VacuumManually uses to decide whether to restart it.
                if (!m_bIsRunning)
                {
                    return false;
                }

                Connect.logMessage("BackgroundVacuum.Stop() stopping vacuuming worker thread");

                m_bIsRunning = false;
                // Must not be called by a thread that holds the vacuum lock through BlockVacuum or
                // holds the database lock. The worker may be waiting on that lock, and Join would
                // then never return. Otherwise Join waits at most for the current sleep or
                // database step.
                m_Thread.Join();

                Connect.logMessage("BackgroundVacuum.Stop() worker thread stopped");

                return (true);
            }

            private bool PermitVacuum()
            {
                // True only when the AllowVacuum value exists under the product's key in
                // HKEY_CURRENT_USER and is a nonzero integer. A missing key or value, a value that
                // is not an integer, or any registry error gives false. It is read at the start of
                // every pass, so a change takes effect on the next pass.
                try
                {
                    Microsoft.Win32.RegistryKey GalvotroKey;

                    GalvotroKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Tapestry Software\\Galvotro", true);
                    if (GalvotroKey == null)
                    {
                        return false;
                    }

                    object val = GalvotroKey.GetValue("AllowVacuum");
                    GalvotroKey.Close();
                    if (val != null)
                    {
                        // The unboxing cast throws for a value that is not a DWORD, such as a
                        // string, and the catch then returns false.
                        int value = (int)val;
                        return value != 0;
                    }
                }
                catch (Exception)
                {
                    return false;
                }
                return false;
            }

            public void VacuumManually()
            {
                // The background worker shares the lists, so it is stopped for the run and started
                // again after it.
                bool backgroundWasRunning = Stop();

                m_ItemRecords.Clear();
                m_RecordIds.Clear();
                m_GuidList.Clear();

                m_bCancelVacuum = false;

                FetchItemIDs();

                int step;
                int total;

                total = m_ItemRecords.Count;
                while (!m_bCancelVacuum && CheckExistenceOfOneItem())
                {
                    // Progress counts the record just checked once the next call returns. With
                    // total 3, the two messages read 2 of 3 and then 3 of 3, and the last call
                    // returns false without a message.
                    step = total - m_ItemRecords.Count + 1;
                    notifyEvent("Testing valid " + step + " of " + total);
                }

                total = m_RecordIds.Count;
                while (!m_bCancelVacuum && RemoveOneItem())
                {
                    step = total - m_RecordIds.Count + 1;
                    notifyEvent("Removing unused " + step + " of " + total);
                }

                // These run even after a cancel, and they fill m_GuidList for the next stage.
                ReadGuidsFromAssociations();
                ReadGuidsFromProperties();

                total = m_GuidList.Count;
                while (!m_bCancelVacuum && CheckDanglingItemID())
                {
                    step = total - m_GuidList.Count + 1;
                    notifyEvent("Checking dangling " + step + " of " + total);
                }

                total = m_RecordIds.Count;
                while (!m_bCancelVacuum && RemoveOneItem())
                {
                    step = total - m_RecordIds.Count + 1;
                    notifyEvent("Removing dangling " + step + " of " + total);
                }

                // The worker is restarted only if Stop found it running.
                if (backgroundWasRunning)
                {
                    Start();
                }

                // A null message tells the receiver the run is over. m_ManualThread is cleared
                // after that, so a new run cannot start before the old one has reported its end.
                notifyEvent(null);
                m_ManualThread = null;
            }

            public void RunVacuumManually(ItemDatabase.NotifyEvent notify)
            {
                // Called from the UI. A request made while a run is active asks whether to cancel
                // it instead of starting another run. The notify delegate is stored for the new
                // run and must not be null, because VacuumManually calls it without checking.
                if (m_ManualThread != null)
                {
                    if (MessageBox.Show("Vacuuming is already in progress.  Do you wish to stop it?",
                        "Galvotro", MessageBoxButtons.YesNo) == DialogResult.Yes)
                    {
                        m_bCancelVacuum = true;
                    }
                }
                else
                {
                    notifyEvent = notify;
                    // The spin after Start waits until the thread is running, so the next request
                    // sees m_ManualThread set.
                    m_ManualThread = new Thread(new ThreadStart(VacuumManually));
                    m_ManualThread.Name = "VacuumManually";
                    m_ManualThread.Start();
                    while (!m_ManualThread.IsAlive) ;
                }
            }
        }
        #endregion
    }
}
