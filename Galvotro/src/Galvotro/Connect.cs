using Extensibility;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Office.Interop.Outlook;
using Office = Microsoft.Office.Core;
using Outlook = Microsoft.Office.Interop.Outlook;
using Redemption;
using Meldedex.Threading;

#region Read me for Add-in installation and setup information.
// When run, the Add-in wizard prepared the registry for the Add-in.
// At a later time, if the Add-in becomes unavailable for reasons such as:
//   1) You moved this project to a computer other than which is was originally created on.
//   2) You chose 'Yes' when presented with a message asking if you wish to remove the Add-in. 

//   3) Registry corruption.
// you will need to re-register the Add-in by building the GalvotroSetupV1 project,
// right click the project in the Solution Explorer, then choose install.
#endregion

namespace Galvotro
{
    /// <summary>
    ///   The object for implementing an Add-in.
    /// </summary>
    /// <seealso class='IDTExtensibility2' />
	[GuidAttribute("9721F03E-B9FA-4ea0-AA7A-218D763764B4"), ProgId("Galvotro.Connect")]
	public partial class Connect : Object, Extensibility.IDTExtensibility2
	{
	    
	    const string userPropSchema = "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/";
	    const string outlookProp62003Schema = "http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/";
	    const string outlookProp62008Schema = "http://schemas.microsoft.com/mapi/id/{00062008-0000-0000-C000-000000000046}/";
	    const string outlookProptagSchema = "http://schemas.microsoft.com/mapi/proptag/";

	    const string hrefSchema = "DAV:href";
	    const string prioritySchema = "urn:schemas:httpmail:importance";
	    const string completeSchema = "http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/811c000b";
	    const string iconSchema = "http://schemas.microsoft.com/mapi/proptag/0x0fff0102";
	    const string subjectSchema = "urn:schemas:httpmail:subject";
	    const string contactsSchema = "http://schemas.microsoft.com/mapi/id/{00062008-0000-0000-C000-000000000046}/8586001f";
	    const string duedateSchema = "http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/81050040";
	    const string statusSchema = "http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/81010003";

	    const string alignLeftStyle    = "padding-left:3px;;text-align:left";
	    const string alignRightStyle   = "padding-left:3px;;text-align:right";
	    const string alignCenterStyle  = "padding-left:3px;;text-align:center";

		public const bool HandlingMail = true;

		// mutex to serialize writes to the log file.
		private static Mutex logMutex;
		
		public static int faceForTask = 0x44c;
		public static int faceForComplete = 0;
		public static int faceForDeferred = 0;
		public static int faceForInProgress = 0x69e;
		public static int faceForNotStarted = 0x69e;
		public static int faceForWaiting = 0;
		public static int faceForCheckmark = 0x43f;

		private string buildDate;

		Office.CommandBarButton galvotroHelpButton = null;
		Office.CommandBarButton aboutGalvotroButton = null;
		public static string gsOlScratchpadFolderHolder;

		public static bool gbTrackItemImportance = true;
		public static bool gbTrackItemUnread = true;
		public static bool gbLogEnabled = false;

		private static Meldedex.Threading.Semaphore myShutdownSemaphore = null;
		
		private static Outlook.Application App = null;

		private Outlook.Inspectors Inspectors;
		private Outlook.Explorers Explorers;

		public static string myExecutablePath = @"C:\Program Files\Brightfield Works\Galvotro\";

		private object applicationObject;
		private object addInInstance;
		
		private string DbDirectory;
		public LicenseRegistration LicenseReg;

		public static ItemDatabase db = null;
		EventListener.Shutdown ConnectShutdown;

		public static bool inSync = false;
		public static Outlook.NameSpace olNS;
		Outlook.SyncObjectClass appSync;

		[DllImport("support.dll", EntryPoint = "MakeCOMString")]
		static extern string MakeCOMString(string instr, string passPhrase);


        
        #region Constructor
		/// <summary>
		///		Implements the constructor for the Add-in object.
		///		Place your initialization code within this method.
		/// </summary>
		public Connect()
		{
			ConnectShutdown = new EventListener.Shutdown(myShutdownSignal);		
		}

        #endregion

        #region Miscellaneous Methods
        public static Outlook._Application getApp()
        {
            return App;
        }

		public static void logMessage(string msg)
		{
			// if logging not enabled, just return
			if (!Connect.gbLogEnabled)
				return;

			// wait until no other thread is writing to the log file
			logMutex.WaitOne();

			try	{
				StreamWriter sw;
				DateTime tod;
				try {
					// open log file for append
					sw = new StreamWriter("c:/galvotro.log", true);
					// get current time
					tod = DateTime.Now;
					// write time, thread name and message
					sw.Write(tod.Hour.ToString("00")  + ":" + tod.Minute.ToString("00") + ":" + tod.Second.ToString("00") + "." + tod.Millisecond.ToString("000") + "(" + Thread.CurrentThread.Name + "): " + msg + "\n");
					sw.Close();
				}
				catch (System.Exception)
				{
					// a failed log write is dropped
				}
			}
			finally {
				// whatever happens, release my Mutex, otherwise everyone waiting on it will hang
				logMutex.ReleaseMutex();
			}
		}


		#endregion

		#region Implementation of IDTExtensibility2
		/// <summary>
		///		Implements the OnConnection method of the IDTExtensibility2 interface.
		///		Receives notification that the Add-in is being loaded.
		/// </summary>
		/// <param term='application'>
		///		Root object of the host application.
		/// </param>
		/// <param term='connectMode'>
		///		Describes how the Add-in is being loaded.
		/// </param>
		/// <param term='addInInst'>
		///		Object representing this Add-in.
		/// </param>
		/// <seealso class='IDTExtensibility2' />

        public void OnConnection(object application, Extensibility.ext_ConnectMode connectMode, object addInInst, ref System.Array custom)
		{
			// The thread name appears in every log line. Threads that are never named log an empty
			// name.
			Thread.CurrentThread.Name = "Main";

			// initialize the logging mutex
			logMutex = new Mutex();
			logMessage("--------------------------------------");
			logMessage("OnConnection");

			// Galvotro doesn't actually use these four variables, but they're kept around in case
			// I can get Galvotro to install as a standalone (i.e., non-Outlook) COM object.
			this.applicationObject = application;
			App = applicationObject as Outlook.Application;
			this.Inspectors = App.Inspectors;
			this.Explorers = App.Explorers;
			this.addInInstance = addInInst;

			//determine where my executable is located
			ProcessModuleCollection modules = Process.GetCurrentProcess().Modules;
			foreach (ProcessModule module in modules) {
				// The path ends in the 12-character "galvotro.dll". A module path shorter than 12
				// characters makes Substring throw, and the throw is not caught here.
				if (module.FileName.Substring(module.FileName.Length - 12, 12) == "galvotro.dll") {
					// Cutting the 12 characters of the file name keeps the folder with its
					// separator. Every help and file lookup that follows is built by adding a file
					// name to this value, so the value has to end with a separator.
					myExecutablePath = module.FileName.Substring(0, module.FileName.Length - 12);
					logMessage("Found my location: '" + myExecutablePath + "'");

					//determine my build date
					FileInfo fi = new FileInfo(myExecutablePath);
					System.DateTime dt = fi.LastWriteTime;
					buildDate = dt.ToShortDateString() + " " + dt.ToShortTimeString();
					break;
				};
			};
			logMessage("Build Date: " + buildDate);

			//if no Inspectors, no Explorers and no Items, we don't need anything else
			if (Inspectors.Count == 0 && App.Explorers.Count == 0)
				return;

			// create a semaphore to see that the Main thread finishes before it exits
			myShutdownSemaphore = new Meldedex.Threading.Semaphore();

			// create an EventListener to handle background thread tasks
			eventListener = new EventListener(App, ConnectShutdown);

			// On a startup load, Outlook calls OnStartupComplete itself. For any other connect
			// mode the startup work must be started here, or it never runs.
			if (connectMode != Extensibility.ext_ConnectMode.ext_cm_Startup)
			{
				logMessage("Connect.OnConnection() calling OnStartupComplete() -- connectMode = " + connectMode);
				OnStartupComplete(ref custom);
			};

		}

        private EventListener eventListener = null;


		/// <summary>
		///     Implements the OnDisconnection method of the IDTExtensibility2 interface.
		///     Receives notification that the Add-in is being unloaded.
		/// </summary>
		/// <param term='disconnectMode'>
		///     Describes how the Add-in is being unloaded.
		/// </param>
		/// <param term='custom'>
		///     Array of parameters that are host application specific.
		/// </param>
		/// <seealso class='IDTExtensibility2' />
		public void OnDisconnection(Extensibility.ext_DisconnectMode disconnectMode, ref System.Array custom)
		{
			logMessage("+++ OnDisconnection entry");
			// if the OnBeginShutdown() method didn't get called a the beginning of shutdown, call it now
			if (disconnectMode != Extensibility.ext_DisconnectMode.ext_dm_HostShutdown)
			{
				logMessage ("Calling OnBeginShutdown() because disconnectMode is " + disconnectMode);
				this.OnBeginShutdown(ref custom);
			}

			// OnConnection returned early because no window was open, so there is nothing to stop
			if (myShutdownSemaphore == null)
				return;

			// Until my shutdown finishes, wait in this OnDisconnection handler.  When the shutdown signal
			// is received from the EventListener class, it will release the semaphore, letting this thread continue.
			// Note that there might be up to two additional releases from EventListener processing in-progress
			// event queue items.  That's OK, we'll just leave the thread idle after this.
			myShutdownSemaphore.WaitOne();
			myShutdownSemaphore = null;

			// finish shutdown in the main thread
			myShutdown();
			logMessage("--- OnDisconnection exit");

			// Cleared after the last log line. Any later logMessage with logging enabled would
			// throw.
			logMutex = null;
		}

		/// <summary>
		///		Implements the OnAddInsUpdate method of the IDTExtensibility2 interface.
		///		Receives notification that the collection of Add-ins has changed.
		/// </summary>
		/// <param term='custom'>
		///		Array of parameters that are host application specific.
		/// </param>
		/// <seealso class='IDTExtensibility2' />		
		public void OnAddInsUpdate(ref System.Array custom)
		{
			logMessage("OnAddInsUpdate");
		}

		/// <summary>
		///		Implements the OnStartupComplete method of the IDTExtensibility2 interface.
		///		Receives notification that the host application has completed loading.
		/// </summary>
		/// <param term='custom'>
		///		Array of parameters that are host application specific.
		/// </param>
		/// <seealso class='IDTExtensibility2' />
		public void OnStartupComplete(ref System.Array custom)
		{
			// OnConnection returned early because no window was open, so there is nothing to start
			if (myShutdownSemaphore == null)
				return;

			logMessage("+++OnStartupComplete entry");
			olNS = App.GetNamespace("MAPI");
			LicenseReg = new LicenseRegistration();

			DbDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + Path.DirectorySeparatorChar + "Galvotro" + Path.DirectorySeparatorChar;
			try
			{
				// does nothing when the directory exists
				Directory.CreateDirectory(DbDirectory);
			}
			catch (System.Exception ex)
			{
				logMessage("OnStartupComplete: creating " + DbDirectory + ": " + ex);
			}
			InitializeGalvotroDatabase();

			try
			{
				// the flags OptionsPropertyPage.Apply stores
				gbLogEnabled = db.GetConfigInfoFlag("LogEnabled", false);
				gbTrackItemImportance = db.GetConfigInfoFlag("TrackImportance", true);
				gbTrackItemUnread = db.GetConfigInfoFlag("TrackUnread", true);
			}
			catch (System.Exception ex)
			{
				logMessage("OnStartupComplete: reading options: " + ex);
			}

			ShowLicenseStatus();

			logMessage("OnStartupComplete: initializing toolbars, item events, folders and views");
			GalvotroToolbar.Initialize(DbDirectory);
			ItemEventHandler.Initialize();
			AddScratchPadFolder();
			AddSpecialSearchFolders();
			AddGalvotroTaskView();
			AddActiveTasksView();
			AddGalvotroPostView();
			AddFolderEventHandlers();
			db.StartPendingUpdateThread();

			try
			{
				Inspectors.NewInspector += new Outlook.InspectorsEvents_NewInspectorEventHandler(Inspectors_NewInspector);
				Explorers.NewExplorer += new Outlook.ExplorersEvents_NewExplorerEventHandler(Explorers_NewExplorer);
				App.OptionsPagesAdd += new Outlook.ApplicationEvents_11_OptionsPagesAddEventHandler(addPropertyPage);
				olNS.OptionsPagesAdd += new Outlook.NameSpaceEvents_OptionsPagesAddEventHandler(olNS_OptionsPagesAdd);
				appSync = (Outlook.SyncObjectClass) olNS.SyncObjects[1];
				appSync.SyncStart += new Outlook.SyncObjectEvents_SyncStartEventHandler(Sync_Start);
				appSync.SyncEnd += new Outlook.SyncObjectEvents_SyncEndEventHandler(Sync_End);
				appSync.OnError += new Outlook.SyncObjectEvents_OnErrorEventHandler(Sync_OnError);
			}
			catch (System.Exception ex)
			{
				logMessage("OnStartupComplete: adding event handlers: " + ex);
			}

			// the explorers opened later get theirs from Explorers_NewExplorer
			foreach (Outlook.Explorer explorer in Explorers)
			{
				try
				{
					new ExplorerEventHandler(explorer, this);
				}
				catch (System.Exception ex)
				{
					logMessage("OnStartupComplete: ExplorerEventHandler: " + ex);
				}
			}

			try
			{
				Office.CommandBarPopup helpMenu = App.ActiveExplorer().CommandBars.ActiveMenuBar.FindControl(Office.MsoControlType.msoControlPopup, 30010, Missing.Value, Missing.Value, Missing.Value) as Office.CommandBarPopup;
				galvotroHelpButton = helpMenu.Controls.Add(Office.MsoControlType.msoControlButton, Missing.Value, Missing.Value, Missing.Value, true) as Office.CommandBarButton;
				galvotroHelpButton.Caption = "Galvotro Help";
				galvotroHelpButton.Click += new Office._CommandBarButtonEvents_ClickEventHandler(galvotroHelp_Click);
				aboutGalvotroButton = helpMenu.Controls.Add(Office.MsoControlType.msoControlButton, Missing.Value, Missing.Value, Missing.Value, true) as Office.CommandBarButton;
				aboutGalvotroButton.Caption = "About Galvotro";
				aboutGalvotroButton.Click += new Office._CommandBarButtonEvents_ClickEventHandler(aboutGalvotro_Click);
			}
			catch (System.Exception ex)
			{
				logMessage("OnStartupComplete: adding Help menu items: " + ex);
			}
			logMessage("---OnStartupComplete exit");
		}
        #endregion

        #region Protected Methods
        private void ShowLicenseStatus()
        {
            // When the licence is invalid, the user only sees a message. Trial users also see the
            // HTML format prompt outside compose.
            if (!LicenseReg.isValid())
            {
                logMessage("OnStartupComplete: Galvotro not licensed, unable to start");
                MessageBox.Show("Your Galvotro addin does not have a valid license.  To find out more about licensing, or to purchase a license,go to http://www.galvotro.example", "Galvotro Not Licensed");
            }
            else if (LicenseReg.isTrial())
            {
				logMessage("OnStartupComplete: Galvotro evaluation license");
                MessageBox.Show("Your Galvotro addin is using an evaluation license, which will time out in " + LicenseReg.daysLeft() + " days. To find out more about licensing, or to purchase a license,go to http://www.galvotro.example", "Galvotro Evaluation License");
                AskHtmlQuestionWhileNotComposing();
            };

        }


        private void galvotroHelp_Click(Microsoft.Office.Core.CommandBarButton button, ref bool cancel)
        {
            try
            {
                Control cForm = new System.Windows.Forms.Control();
                // A bare Control is passed only to satisfy ShowHelp's parent parameter. If the CHM
                // cannot be opened, the fallback text is shown instead.
                Help.ShowHelp(cForm, myExecutablePath + "Galvotro_Help.chm");
            }
            catch (System.Exception)
            {
                MessageBox.Show("Help information goes here");
            }
        }


        private void aboutGalvotro_Click(Microsoft.Office.Core.CommandBarButton button, ref bool cancel)
        {
            string msg = "You are using Galvotro V1.0.\r\n\r\nCopyright 2008, Brightfield Works, Inc.\r\nAll rights reserved.";
            if (!LicenseReg.isValid())
                msg += "\r\n\r\nYour trial license has expired.";
            else if (LicenseReg.isTrial())
                msg += "\r\n\r\nYour trial license will expire in " + LicenseReg.daysLeft() + " days.";
            MessageBox.Show(msg, "About Galvotro");
        }

        private void InitializeGalvotroDatabase()
        {
            try {
                db = new ItemDatabase();
                // A failed initialisation is only logged, and db keeps the new, uninitialised
                // instance. Later calls such as GetConfigInfo then run against that instance.
                db.Initialize(DbDirectory);
            }
            catch (System.Exception ex)
            {
				logMessage("db.Initialize() exception creating database: " + ex);
            }
        }
        public static void AddFolderEventHandlers()
        {
            try
            {
                //do folder event handlers
                logMessage("OnStartupComplete: calling FolderEventHandler.Initialize()");
                FolderEventHandler.Initialize();
                // Folder cleanup stays locked while handlers are attached to every top-level
                // store, and is unlocked again on an exception.
                FolderEventHandler.LockFolderCleanup();
                try
                {
                    foreach (MAPIFolder folder in Connect.olNS.Folders)
                    {
                        FolderEventHandler.AddEventsForFoldersAndItems(folder);
                    }
                }
                finally
                {
                    FolderEventHandler.UnlockFolderCleanup();
                }

            }
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Add folder events failed");
            }
        }
        public static void ReleaseComObject(object obj, string info)
        {
            // Only real COM objects have a runtime callable wrapper to release.
            if (System.Runtime.InteropServices.Marshal.IsComObject(obj))
                System.Runtime.InteropServices.Marshal.ReleaseComObject(obj);
        }

        #endregion

        public void OnBeginShutdown(ref System.Array custom)
        {
            logMessage("");
            logMessage("+++OnBeginShutdown Entry");
            logMessage("---OnBeginShutdown Exit");
        }
        
        public void Inspectors_NewInspector(Inspector inspector)
        {
            // Toolbars are attached to new message windows only while the licence is valid.
            if (LicenseReg.isValid()) {
                logMessage("");
                logMessage("+++Inspectors_NewInspector entry, calling GalvotroToolbar.Factory()");

                try
                {
                    GalvotroToolbar activeToolbar = GalvotroToolbar.Factory(inspector);
                    if (activeToolbar != null)
                    {
                        logMessage("Inspectors_NewInspector: activeToolbar != null, calling activeToolbar.Add()");
                        activeToolbar.Add(inspector);
                    }
                    else
                    {
                        // The inspector is released only when no toolbar is created. Otherwise the
                        // toolbar keeps the reference.
                        ReleaseComObject(inspector, "inspector");
                    }
                }
                catch (System.Exception ex)
                {
                    logMessage("Inspectors_NewInspector: " + ex);
                }
                logMessage("---Inspectors_NewInspector exit");
            }
        }


        private void AddScratchPadFolder()
        {
			// Logging is forced on for the duration of this method so that folder discovery is
			// always recorded, and the caller's setting is restored at the end. Because the catch
			// does not rethrow, the restore always runs.
			bool save = Connect.gbLogEnabled;
			Connect.gbLogEnabled = true;
            try
            {
                // Once a store name has been saved under "scratchpadloc", the folder search is
                // skipped on later starts.
                gsOlScratchpadFolderHolder = db.GetConfigInfo("scratchpadloc");
                if (gsOlScratchpadFolderHolder == null || gsOlScratchpadFolderHolder == "")
                {
                    Microsoft.Office.Interop.Outlook.MAPIFolder outlookRootFolder = null;
                    foreach (MAPIFolder folder in olNS.Folders)
					{
						logMessage("Connect.AddScratchPadFolder: looking at folder " + folder.Name + (folder.IsSharePointFolder ? "" : " not") + " sharepoint, full path \"" + folder.FullFolderPath + "\"");

						if (outlookRootFolder == null)
						{
							// The first store that is either "Personal Folders" or a
							// non-SharePoint store whose name does not contain "public" is chosen.
							// Later stores are only logged.
							if (folder.Name == "Personal Folders" || !folder.IsSharePointFolder && folder.Name.IndexOf("public") < 0)
							{
								outlookRootFolder = folder;
								gsOlScratchpadFolderHolder = folder.Name;
							}
						}
					}
					if (outlookRootFolder != null)
					{
						// On a missing child, the Folders indexer throws instead of returning null,
						// so the folder is then taken as missing and added.
						Microsoft.Office.Interop.Outlook.MAPIFolder scratchpadFolder = null;
						try
						{
							scratchpadFolder = outlookRootFolder.Folders["ScratchPad"];
						}
						catch (System.Exception)
						{
						}
						if (scratchpadFolder == null)
						{
							//add folder as scratchpad
							scratchpadFolder = outlookRootFolder.Folders.Add("ScratchPad", Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderInbox);
						}
						else
						{
							logMessage("Connect.AddScratchPadFolder: Folder 'ScratchPad' already exists");
						}
						// The store name is saved only when a root store was found, so a failed
						// search is retried on the next start.
						db.SetConfigInfo("scratchpadloc", gsOlScratchpadFolderHolder);
					}
                }
            }
            catch (System.Exception ex)
            {
                logMessage("Connect.AddScratchPadFolder: " + ex);
            }

            gbLogEnabled = save;
        }
        private void AddSpecialSearchFolders()
        {
            try
            {
                string searchScope = "Personal Folders";
                string searchString = "%thismonth(\"urn:schemas:httpmail:date\")% OR %lastmonth(\"urn:schemas:httpmail:date\")%";
                // The search scope is the "Personal Folders" store, and the filter keeps items
                // dated this month or last month. Saving it creates the "Recently Sent" search
                // folder, and saving again when it already exists throws and is logged.
                Microsoft.Office.Interop.Outlook.Search recentlySentSearch = getApp().AdvancedSearch(searchScope, searchString, false, "Recently Sent");
                recentlySentSearch.Save("Recently Sent");
            }
            catch (System.Exception ex)
            {
                logMessage("Connect.AddSpecialSearchFolders: " + ex);
            }
        }

        private void dumpXmlData(string filename, XmlDocument doc)
        {
            XmlTextWriter xmlTW = new XmlTextWriter(filename, null);
            xmlTW.Formatting = Formatting.Indented;
            doc.Save(xmlTW);
            xmlTW.Close();
        }
        private void deleteNodes(XmlNode root, XmlNodeList nodes)
        {
            foreach (XmlNode node in nodes)
            {
                root.RemoveChild(node);
            }
        }
        private void addNodeItem(XmlDocument doc, XmlNode node, string name, string value)
        {
            node.AppendChild(doc.CreateElement(name)).InnerText = value;
        }

        private void AddGalvotroTaskView()
        {
            try
            {
                Microsoft.Office.Interop.Outlook.Views views = olNS.GetDefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderTasks).Views;

                //if view "Galvotro Tasks" doesn't exist, create it See http://msdn2.microsoft.com/en-us/library/microsoft.office.interop.outlook.views.aspx
                Microsoft.Office.Interop.Outlook.View galvotroTaskView = views["Galvotro Tasks"];
                // The view is only created when it is missing. An existing "Galvotro Tasks" view
                // is never rewritten, so column changes below reach only new profiles.
                if (galvotroTaskView == null)
                {
                    logMessage("Connect.AddGalvotroTaskView : View 'Galvotro Tasks' does not exist, adding");

                    Microsoft.Office.Interop.Outlook.View simpleListView = views["Simple List"];
                    if (simpleListView != null)
                    {
                        string simpleListXml = simpleListView.XML;
                        if (simpleListXml != null)
                        {
                            //See http://msdn.microsoft.com/en-us/library/microsoft.office.interop.outlook.view_members.aspx
                            galvotroTaskView = views.Add("Galvotro Tasks", Microsoft.Office.Interop.Outlook.OlViewType.olTableView, Microsoft.Office.Interop.Outlook.OlViewSaveOption.olViewSaveOptionThisFolderEveryone);

                            XmlDocument doc = new XmlDocument();
                            doc.LoadXml(simpleListXml);

                            XmlNode root = doc.DocumentElement;

                            XmlNode newNode = null;
                            XmlNode viewNode = root.SelectNodes("viewname")[0];
                            viewNode.InnerText = "Galvotro Tasks";
                            // The Simple List columns are removed so that the view shows only the
                            // columns defined below, in this order.
                            deleteNodes(root, root.SelectNodes("column"));          //delete existing columns from the ViewXML

                            newNode = root.AppendChild(doc.CreateElement("column"));
                            addNodeItem(doc, newNode, "name", "HREF");
                            addNodeItem(doc, newNode, "prop", hrefSchema);
                            addNodeItem(doc, newNode, "checkbox", "1");

                            // Outlook ignores a schema name here, so the icon column is defined by
                            // the proptag.
                            newNode = root.AppendChild(doc.CreateElement("column"));    //Icon - must set via proptag as schema doesn't work for defining the column
                            addNodeItem(doc, newNode, "heading", "Icon");
                            addNodeItem(doc, newNode, "bitmap", "1");                   //1(left align), 2(right align), 3(center align)
                            addNodeItem(doc, newNode, "width", "18");
                            addNodeItem(doc, newNode, "style", alignCenterStyle);
                            addNodeItem(doc, newNode, "prop", iconSchema);

                            newNode = root.AppendChild(doc.CreateElement("column"));
                            addNodeItem(doc, newNode, "heading", "Complete");
                            addNodeItem(doc, newNode, "format", "boolicon");
                            addNodeItem(doc, newNode, "type", "boolean");

                            addNodeItem(doc, newNode, "bitmap", "1");                   //0xf7 for taskstatus 1(left align), 2(right align), 3(center align)
                            addNodeItem(doc, newNode, "width", "35");
                            addNodeItem(doc, newNode, "style", alignCenterStyle);
                            addNodeItem(doc, newNode, "displayformat", "3");
                            addNodeItem(doc, newNode, "prop", completeSchema);

                            newNode = root.AppendChild(doc.CreateElement("column"));
                            addNodeItem(doc, newNode, "heading", "Priority");
                            addNodeItem(doc, newNode, "type", "i4");                    //i4,string,boolean,datetime
                            addNodeItem(doc, newNode, "width", "50");
                            addNodeItem(doc, newNode, "style", alignCenterStyle);
                            addNodeItem(doc, newNode, "bitmap", "1");                   //decorate with high importance flag /important
                            addNodeItem(doc, newNode, "prop", prioritySchema);

                            newNode = root.AppendChild(doc.CreateElement("column"));
                            addNodeItem(doc, newNode, "heading", "PostFolder");
                            addNodeItem(doc, newNode, "type", "string");                //i4,string,boolean,datetime
                            addNodeItem(doc, newNode, "width", "75");
                            addNodeItem(doc, newNode, "style", alignLeftStyle);
                            addNodeItem(doc, newNode, "prop", userPropSchema + "PostFolder");

                            newNode = root.AppendChild(doc.CreateElement("column"));
                            addNodeItem(doc, newNode, "heading", "PostType");
                            addNodeItem(doc, newNode, "type", "string");
                            addNodeItem(doc, newNode, "width", "75");
                            addNodeItem(doc, newNode, "style", alignLeftStyle);
                            addNodeItem(doc, newNode, "prop", userPropSchema + "PostType");

                            newNode = root.AppendChild(doc.CreateElement("column"));
                            addNodeItem(doc, newNode, "heading", "PostContact");
                            addNodeItem(doc, newNode, "type", "string");                //i4,string,boolean,datetime
                            addNodeItem(doc, newNode, "width", "100");
                            addNodeItem(doc, newNode, "style", alignLeftStyle);
                            addNodeItem(doc, newNode, "prop", userPropSchema + "PostContact");

                            newNode = root.AppendChild(doc.CreateElement("column"));
                            addNodeItem(doc, newNode, "heading", "PostConversation");
                            addNodeItem(doc, newNode, "type", "string");                //i4,string,boolean,datetime
                            addNodeItem(doc, newNode, "width", "85");
                            addNodeItem(doc, newNode, "style", alignLeftStyle);
                            addNodeItem(doc, newNode, "prop", userPropSchema + "PostConversation");

                            newNode = root.AppendChild(doc.CreateElement("column"));
                            addNodeItem(doc, newNode, "heading", "Subject");
                            addNodeItem(doc, newNode, "type", "string");                //i4,string,boolean,datetime
                            addNodeItem(doc, newNode, "width", "75");
                            addNodeItem(doc, newNode, "style", alignLeftStyle);
                            addNodeItem(doc, newNode, "prop", subjectSchema);

                            newNode = root.AppendChild(doc.CreateElement("column"));
                            addNodeItem(doc, newNode, "heading", "Contacts");
                            addNodeItem(doc, newNode, "type", "string");                //i4,string,boolean,datetime
                            addNodeItem(doc, newNode, "width", "75");
                            addNodeItem(doc, newNode, "style", alignLeftStyle);
                            addNodeItem(doc, newNode, "prop", contactsSchema);

                            newNode = root.AppendChild(doc.CreateElement("column"));
                            addNodeItem(doc, newNode, "heading", "Due Date");
                            addNodeItem(doc, newNode, "type", "datetime");              //i4,string,boolean,datetime
                            addNodeItem(doc, newNode, "width", "80");
                            addNodeItem(doc, newNode, "format", "M/d/yy");
                            addNodeItem(doc, newNode, "style", alignLeftStyle);
                            addNodeItem(doc, newNode, "displayformat", "12");
                            addNodeItem(doc, newNode, "prop", duedateSchema);

                            newNode = root.AppendChild(doc.CreateElement("column"));
                            addNodeItem(doc, newNode, "heading", "Status");
                            addNodeItem(doc, newNode, "type", "i4");                    //i4,string,boolean,datetime
                            addNodeItem(doc, newNode, "width", "70");
                            addNodeItem(doc, newNode, "style", alignLeftStyle);
                            addNodeItem(doc, newNode, "prop", statusSchema);

                            //Add an OrderBy node
                            deleteNodes(root, root.SelectNodes("orderby"));         //delete existing orderbys from the simpleList
                            newNode = root.AppendChild(doc.CreateElement("orderby"));
                            addNodeItem(doc, newNode, "heading", "Due Date");
                            addNodeItem(doc, newNode, "type", "datetime");
                            addNodeItem(doc, newNode, "prop", duedateSchema);
                            addNodeItem(doc, newNode, "sort", "desc");

                            try
                            {
                                // The XML is assigned before Apply and Save, because Save persists
                                // the view definition that is current at that moment.
                                galvotroTaskView.XML = doc.OuterXml;
                                galvotroTaskView.Apply();
								galvotroTaskView.Save();
                            }
                            catch (System.Exception ex)
                            {
                                logMessage("Connect.AddGalvotroTaskView 6: " + ex);
                            }
                        }
                    };
                }
                else
                {
                    //load contents of the view
                    Microsoft.Office.Interop.Outlook.View tempView = views["Galvotro Tasks"];
                    if (tempView != null)
                    {
                        string tempViewXml = tempView.XML;
                        if (tempViewXml != null)
                        {
                            XmlDocument tempDoc = new XmlDocument();
                            tempDoc.LoadXml(tempViewXml);
                        }
                    }
                    logMessage("Connect.AddGalvotroTaskView : View 'Galvotro Tasks' already exists");
                };
            }
            catch (System.Exception ex)
            {
                logMessage("Connect.AddGalvotroTaskView 2: " + ex);
            }
        }

        private void AddActiveTasksView()
		{
			try
			{
				Microsoft.Office.Interop.Outlook.Views views = olNS.GetDefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderTasks).Views;
				Microsoft.Office.Interop.Outlook.View activeTaskView = views["Active Tasks"];
				// Unlike the other views, this one changes an existing view; the columns are added
				// only when it does not have them yet.
				if (activeTaskView != null)
				{
					string activeTaskViewXml = activeTaskView.XML;
					if (activeTaskViewXml != null)
					{
						//See http://msdn.microsoft.com/en-us/library/microsoft.office.interop.outlook.view_members.aspx
						XmlDocument doc = new XmlDocument();
						doc.LoadXml(activeTaskViewXml);

						XmlNode root = doc.DocumentElement;
						XmlNode newNode = null;

						if (root.SelectNodes("column[heading='PostFolder']").Count > 0)
							return;

						newNode = root.AppendChild(doc.CreateElement("column"));
						addNodeItem(doc, newNode, "heading", "PostFolder");
						addNodeItem(doc, newNode, "type", "string");
						addNodeItem(doc, newNode, "width", "75");
						addNodeItem(doc, newNode, "style", alignLeftStyle);
						addNodeItem(doc, newNode, "prop", userPropSchema + "PostFolder");

						newNode = root.AppendChild(doc.CreateElement("column"));
						addNodeItem(doc, newNode, "heading", "PostConversation");
						addNodeItem(doc, newNode, "type", "string");
						addNodeItem(doc, newNode, "width", "100");
						addNodeItem(doc, newNode, "style", alignLeftStyle);
						addNodeItem(doc, newNode, "prop", userPropSchema + "PostConversation");
						try
						{
							activeTaskView.XML = doc.OuterXml;
							activeTaskView.Apply();
							activeTaskView.Save();
						}
						catch (System.Exception ex)
						{
							logMessage("Connect.AddActiveTasksView: " + ex);
						}
					}
				}
			}
			catch (System.Exception ex)
			{
				logMessage("Connect.AddActiveTasksView: " + ex);
			}
		}

		private void AddGalvotroPostView()
        {
			try
			{
				Microsoft.Office.Interop.Outlook.Views views = olNS.GetDefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderSentMail).Views;
                //if view "Galvotro Posts" doesn't exist, create it See http://msdn2.microsoft.com/en-us/library/microsoft.office.interop.outlook.views.aspx
                Microsoft.Office.Interop.Outlook.View galvotroPostView = views["Galvotro Posts"];
                if (galvotroPostView == null)
                {
                    logMessage("Connect.AddGalvotroPostView : View 'Galvotro Posts' does not exist, adding");
                    Microsoft.Office.Interop.Outlook.View messagesView = views["Messages"];
                    if (messagesView != null)
                    {
                        string messageListXml = messagesView.XML;
                        if (messageListXml != null)
                        {
                            //See http://msdn.microsoft.com/en-us/library/microsoft.office.interop.outlook.view_members.aspx
                            galvotroPostView = views.Add("Galvotro Posts", Microsoft.Office.Interop.Outlook.OlViewType.olTableView, Microsoft.Office.Interop.Outlook.OlViewSaveOption.olViewSaveOptionThisFolderEveryone);

                            XmlDocument doc = new XmlDocument();
                            doc.LoadXml(messageListXml);

                            XmlNode root = doc.DocumentElement;
                            XmlNode newNode = null;

                            newNode = root.AppendChild(doc.CreateElement("column"));
                            addNodeItem(doc, newNode, "heading", "PostContact");
                            addNodeItem(doc, newNode, "type", "string");                //i4,string,boolean,datetime
                            addNodeItem(doc, newNode, "width", "100");
                            addNodeItem(doc, newNode, "style", alignLeftStyle);
                            addNodeItem(doc, newNode, "prop", userPropSchema + "PostContact");

                            try
                            {
                                galvotroPostView.XML = doc.OuterXml;
                                galvotroPostView.Apply();
                                galvotroPostView.Save();
                            }
                            catch (System.Exception ex)
                            {

                                logMessage("Connect.AddGalvotroPostView: " + ex);
                            }
                        }
                    };
                }
                else
                {
                    logMessage("Connect.AddGalvotroPostView : View 'Galvotro Posts' already exists");
                };
            }
            catch (System.Exception ex)
            {
                logMessage("Connect.AddGalvotroPostView 2: " + ex);
            }
        }

        private void myShutdownSignal()
        {
            //Vacuum the database to clean it up
            db.ShutdownVacuum();
            logMessage("Connect.myShutdownSignal: signalling shutdown semaphore");
            // The semaphore is released after the vacuum, so the disconnecting thread cannot
            // continue until the database work is done. FolderEventHandler cleanup runs after the
            // release and may overlap with myShutdown.
            myShutdownSemaphore.AddOne();
            // clean up FolderEventHandler
            FolderEventHandler.Shutdown();
        }

        /// <summary>
        /// Ends in the main thread what OnStartupComplete began. FolderEventHandler is shut down
        /// by myShutdownSignal.
        /// </summary>
        private void myShutdown()
        {
            logMessage("+++myShutdown entry");
            try
            {
                Inspectors.NewInspector -= new Outlook.InspectorsEvents_NewInspectorEventHandler(Inspectors_NewInspector);
                Explorers.NewExplorer -= new Outlook.ExplorersEvents_NewExplorerEventHandler(Explorers_NewExplorer);
                App.OptionsPagesAdd -= new Outlook.ApplicationEvents_11_OptionsPagesAddEventHandler(addPropertyPage);
                olNS.OptionsPagesAdd -= new Outlook.NameSpaceEvents_OptionsPagesAddEventHandler(olNS_OptionsPagesAdd);
            }
            catch (System.Exception ex)
            {
                logMessage("myShutdown: removing event handlers: " + ex);
            }
            try
            {
                appSync.SyncStart -= new Outlook.SyncObjectEvents_SyncStartEventHandler(Sync_Start);
                appSync.SyncEnd -= new Outlook.SyncObjectEvents_SyncEndEventHandler(Sync_End);
                appSync.OnError -= new Outlook.SyncObjectEvents_OnErrorEventHandler(Sync_OnError);
            }
            catch (System.Exception ex)
            {
                logMessage("myShutdown: removing sync handlers: " + ex);
            }
            try
            {
                galvotroHelpButton.Click -= new Office._CommandBarButtonEvents_ClickEventHandler(galvotroHelp_Click);
                galvotroHelpButton.Delete(true);
                aboutGalvotroButton.Click -= new Office._CommandBarButtonEvents_ClickEventHandler(aboutGalvotro_Click);
                aboutGalvotroButton.Delete(true);
            }
            catch (System.Exception ex)
            {
                logMessage("myShutdown: removing Help menu items: " + ex);
            }
            try
            {
                GalvotroToolbar.Shutdown();
            }
            catch (System.Exception ex)
            {
                logMessage("myShutdown: GalvotroToolbar.Shutdown: " + ex);
            }
            try
            {
                ItemEventHandler.Shutdown();
            }
            catch (System.Exception ex)
            {
                logMessage("myShutdown: ItemEventHandler.Shutdown: " + ex);
            }
            try
            {
                db.Shutdown();
            }
            catch (System.Exception ex)
            {
                logMessage("myShutdown: db.Shutdown: " + ex);
            }

            galvotroHelpButton = null;
            aboutGalvotroButton = null;
            appSync = null;
            eventListener = null;
            LicenseReg = null;
            db = null;
            olNS = null;
            Inspectors = null;
            Explorers = null;
            App = null;
            applicationObject = null;
            addInInstance = null;
            logMessage("---myShutdown exit");
        }

        private void Sync_Start()
        {
            logMessage("Sync_Start detected");
            inSync = true;
        }

        private void Sync_End()
        {
            logMessage("Sync_End detected");
            inSync = false;
        }

        private void Sync_OnError(int Code, string Description)
        {
            logMessage("Sync_OnError detected: (" + Code + ") " + Description);
            inSync = false;
        }

        private void Explorers_NewExplorer(Explorer Explorer)
        {
            new ExplorerEventHandler(Explorer, this);
        }

        private void addPropertyPage(Microsoft.Office.Interop.Outlook.PropertyPages pages)
        {
            OptionsPropertyPage galvotroOptionsPage = new OptionsPropertyPage();
            pages.Add(galvotroOptionsPage, "Galvotro");
        }

        //Doesn't seem to be called in Outlook 2007. Is called in Outlook 2000 (at least)
        //This event is not documented on MSDN.
        private void olNS_OptionsPagesAdd(Microsoft.Office.Interop.Outlook.PropertyPages pages, Microsoft.Office.Interop.Outlook.MAPIFolder Folder)
        {
        }

        public static Microsoft.Office.Interop.Outlook.PropertyPageSite FindPropertyPageSite(Microsoft.Office.Interop.Outlook.PropertyPage page)
        {
            Type type = typeof(System.Object);
            // The path to System.Windows.Forms.dll is built from the mscorlib CodeBase, so this
            // relies on both assemblies sitting in the same framework directory.
            string formsAssemblyName = Regex.Replace(type.Assembly.CodeBase, @"mscorlib.dll", @"System.Windows.Forms.dll");
            formsAssemblyName = Regex.Replace(formsAssemblyName, @"file:///", @"");
            formsAssemblyName = System.Reflection.AssemblyName.GetAssemblyName(formsAssemblyName).FullName;
            // UnsafeNativeMethods is an internal Forms type. It is reached by reflection to call
            // IOleObject.GetClientSite on the page. If the type or the method is missing,
            // unsafeNativeMethodsType or oleObjectType is null and the next line throws.
            Type unsafeNativeMethodsType = System.Type.GetType(Assembly.CreateQualifiedName(formsAssemblyName, @"System.Windows.Forms.UnsafeNativeMethods"));
            Type oleObjectType = unsafeNativeMethodsType.GetNestedType("IOleObject");
            System.Reflection.MethodInfo getclientsite = oleObjectType.GetMethod("GetClientSite");
            // The result is null when the page has no client site or the site is not an Outlook
            // PropertyPageSite.
            Microsoft.Office.Interop.Outlook.PropertyPageSite site = getclientsite.Invoke(page, null) as Microsoft.Office.Interop.Outlook.PropertyPageSite;
            return site;
        }

        public static ContactItem ContactFromSafeRecipient(SafeRecipient r, ref string entryid)
        {
            entryid = r.AddressEntry.ID;
            int len = entryid.Length;
            if (len > 102)
            {
                // Entry IDs longer than 102 characters are rewritten to an 8-zero prefix, the
                // characters from 80 up to 8 before the end, and a "00" suffix. For example, a
                // 140-character ID keeps characters 80..131, which is 52 characters, and gives an
                // ID of 8 + 52 + 2 = 62 characters. IDs of 102 characters or fewer pass through
                // unchanged.
                entryid = "00000000" + entryid.Substring(80, len - 80 - 8) + "00";
            }
            ContactItem testContact;
            try
            {
                // GetItemFromID throws when the ID does not resolve. That is treated the same as a
                // non-contact item, and the code falls through to the address search.
                testContact = Connect.olNS.GetItemFromID(entryid, null) as ContactItem;
            }
            catch (System.Exception)
            {
                testContact = null;
            }
            if (testContact == null)
            {
                try
                {
                    Microsoft.Office.Interop.Outlook.MAPIFolder contactsFolder = Connect.olNS.GetDefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderContacts);
                    if (contactsFolder != null)
                    {
                        // The three email address fields are tried in order, and the first match
                        // wins. The address is placed inside double quotes without escaping, so an
                        // address containing a quote makes Find throw, and the result is null.
                        testContact = contactsFolder.Items.Find("[email1Address]=\"" + r.Address + "\"") as ContactItem;
                        if (testContact == null)
                        {
                            testContact = contactsFolder.Items.Find("[email2Address]=\"" + r.Address + "\"") as ContactItem;
                        }
                        if (testContact == null)
                        {
                            testContact = contactsFolder.Items.Find("[email3Address]=\"" + r.Address + "\"") as ContactItem;
                        }
                    }
                }
                catch (System.Exception)
                {
                    testContact = null;
                }
            }
            return testContact;
        }

        public static bool AskHtmlQuestionWhileNotComposing()
        {
            return AskHtmlQuestion(false);
        }

        public static bool AskHtmlQuestionWhileComposing()
        {
            // don't ask any longer -- too many things wrong with HTML and the newer versions of Outlook
            return true;
        }

        public static bool AskHtmlQuestion(bool whileComposing)
        {
            bool success = true;            // assume OK to continue

            // The prompt stays on until the user answers Yes once, which stores "n" under
            // "AskHtmlFormat". An unset flag defaults to asking.
            if (Connect.db.GetConfigInfoFlag("AskHtmlFormat", true)) {
				string msgCompose;
                MessageBoxButtons msgButtons;
                MessageBoxDefaultButton msgDefault;
				if (whileComposing) {
					msgCompose = "Press ENTER or \"No\" to continue operation of this Galvotro button and see this warning again.\r\n\r\nPress \"Yes\" to continue operation of this Galvotro button and NOT see this warning again.\r\n\r\nPress Cancel to cancel operation of this Galvotro button and return to Outlook.  You will also see this warning again.";
					msgButtons = MessageBoxButtons.YesNoCancel;
					// "No" is the default button, so pressing Enter continues the operation and
					// keeps the warning for next time.
					msgDefault = MessageBoxDefaultButton.Button2;
				}
				else {
					msgCompose = "Press ENTER or \"No\" to continue operation and see this warning again.\r\n\r\nPress \"Yes\" to continue operation and NOT see this warning again.";
					msgButtons = MessageBoxButtons.YesNo;
					msgDefault = MessageBoxDefaultButton.Button2;
			    }
                DialogResult dr = MessageBox.Show("Have you unchecked Word and selected HTML to compose messages?  HTML offers all of the formatting options you're used to if you've been using Word, including automatic Spellchecker.  Unchecking Word, Outlook's default selection, is necessary for Galvotro to function properly.\r\n\r\nClick Tools/Options on the main Outlook menu then click the \"Mail Format\" tab in the Options box.  Under \"Message Format,\" uncheck \"Use Microsoft Word...\"  In the \"Compose in this message format\" menu, select \"HTML\".  Click \"OK\" to close the Options box.\r\n\r\n" + msgCompose, "Galvotro", msgButtons, MessageBoxIcon.Question, msgDefault);
                switch (dr) {
                    // Only Cancel, available only while composing, stops the operation. Yes and No
                    // both continue.
                    case DialogResult.Cancel:
                        // user doesn't want to do the operation, warn again next time
                        success = false;
                        break;
                    case DialogResult.Yes:
				        // user wants to continue and not see this warning again
                        success = true;
						break;
					case DialogResult.No:
				        // user wants to continue and see this warning again
				        success = true;
                        break;
                };
                if (dr == DialogResult.Yes) {
                    Connect.db.SetConfigInfo("AskHtmlFormat", "n");
                }
            };
            return success;
        }
    }
}
