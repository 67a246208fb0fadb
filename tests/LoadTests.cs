/*
 * Checks what the add-in sets up on its first load and what a later load repeats. Tables reads the
 * table names of the add-in's database from sqlite_master through the same ODBC driver the add-in
 * uses. The first test also restarts on the same store to show that the Active Tasks columns are
 * not added twice. The second test loads twice, the second time without Fresh, and expects only
 * the evaluation notice.
 */
using System.Collections.Generic;
using System.Data.Odbc;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using Xunit;

namespace Galvotro.Tests
{
	public class LoadTests
	{
		static List<string> Tables()
		{
			List<string> tables = new List<string>();
			using (OdbcConnection db = Session.OpenDatabase())
			{
				OdbcCommand st = db.CreateCommand();
				// Sorted by name so the result can be compared with the ordered array below.
				st.CommandText = "SELECT name FROM sqlite_master WHERE type='table' ORDER BY name";
				using (OdbcDataReader r = st.ExecuteReader())
					while (r.Read())
						tables.Add(r.GetString(0));
			}
			return tables;
		}

		[Fact]
		public void FirstLoadSetsUpTrialDatabaseFoldersViewsAndBars()
		{
			Session.Run(s =>
			{
				using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Example Vendor\Galvotro"))
					Assert.Equal("Demonstration", key.GetValue("email"));
				Assert.StartsWith("Galvotro Evaluation License: Your Galvotro addin is using an evaluation license, which will time out in 21 days.", s.Boxes.Seen[0]);
				Assert.StartsWith("Galvotro: Have you unchecked Word", s.Boxes.Seen[1]);
				// Session answers Yes to the second box; after that, AskHtmlFormat reads "n".
				Assert.Equal("n", Connect.db.GetConfigInfo("AskHtmlFormat"));
				Assert.Equal(new[] { "associations", "configinfo", "conversations", "itemid", "pendingmap", "properties" }, Tables());
				Assert.Equal("y", Connect.db.GetConfigInfo("TrackImportance"));

				MAPIFolder store = s.NS.Folders["Personal Folders"];
				Assert.NotNull(store.Folders["ScratchPad"]);
				Assert.NotNull(store.Folders["Search Folders"].Folders["Recently Sent"]);
				Assert.NotNull(s.Folder(OlDefaultFolders.olFolderTasks).Views["Galvotro Tasks"]);
				string activeTasks = s.Folder(OlDefaultFolders.olFolderTasks).Views["Active Tasks"].XML;
				Assert.Contains("<heading>PostFolder</heading>", activeTasks);
				Assert.Contains("<heading>PostConversation</heading>", activeTasks);
				Assert.NotNull(s.Folder(OlDefaultFolders.olFolderSentMail).Views["Galvotro Posts"]);

				Assert.NotNull(Session.Control(s.Explorer.CommandBars, "GalvotroBar", "Goto"));
				// The popup is found by control id in the active menu bar and must hold exactly
				// these two entries, in this order.
				CommandBarPopup help = (CommandBarPopup) s.Explorer.CommandBars.ActiveMenuBar.FindControl(MsoControlType.msoControlPopup, 30010, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
				Assert.Equal(new[] { "Galvotro Help", "About Galvotro" }, help.Controls.Cast<CommandBarControl>().Select(c => c.Caption).ToArray());
				// The add-in contributes exactly one page to the options dialog.
				Assert.IsType<OptionsPropertyPage>(s.App.ShowOptions().Cast<object>().Single());

				s.Restart();
				activeTasks = s.Folder(OlDefaultFolders.olFolderTasks).Views["Active Tasks"].XML;
				// After a reload the PostFolder heading still appears only once.
				Assert.Single(Regex.Matches(activeTasks, "<heading>PostFolder</heading>").Cast<Match>());
			});
		}

		[Fact]
		public void LaterLoadKeepsTheTrialAndAsksNoHtmlQuestion()
		{
			// The first run sets up the trial; the second keeps it, so its only box is the
			// evaluation notice and the Word/HTML question is not asked again.
			Session.Run(s => { });
			Session.Run(s => Assert.Equal(new[] { "Galvotro Evaluation License: Your Galvotro addin is using an evaluation license, which will time out in 21 days. To find out more about licensing, or to purchase a license,go to http://www.galvotro.example" }, s.Boxes.Seen), fresh: false);
		}
	}
}
