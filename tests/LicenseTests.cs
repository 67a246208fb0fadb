/*
 * Checks how the add-in reads its license state from the registry: a key that fails, a trial, an
 * expired or unreadable trial, and the Register License dialog. Store writes the email and license
 * values straight under the add-in's key, so the state is in place before a LicenseRegistration or
 * a Session reads it. Tests that store values first call Session.Fresh themselves and run with
 * fresh: false, because Run would otherwise erase what Store wrote.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using Xunit;

namespace Galvotro.Tests
{
	public class LicenseTests
	{
		/// <summary>
		/// The key the add-in reads its license from, and one Session.Fresh deletes.
		/// </summary>
		const string KeyLocation = @"Software\Example Vendor\Galvotro";

		static void Store(string email, string license)
		{
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyLocation))
			{
				key.SetValue("email", email);
				key.SetValue("license", license);
			}
		}

		[Fact]
		public void AFailingLicenceGetsTheNotLicensedMessageNoInspectorToolbarsAndOnlyRegistration()
		{
			// Cleared first, then stored; fresh: false below keeps the stored values for the load.
			Session.Fresh();
			Store("someone@example.com", "0123456789abcdef");
			Session.Run(s =>
			{
				Assert.Equal(new[] { "Galvotro Not Licensed: Your Galvotro addin does not have a valid license.  To find out more about licensing, or to purchase a license,go to http://www.galvotro.example" }, s.Boxes.Seen);
				// A failed license leaves only Register License on the explorer bar and no
				// Galvotro bar on item windows.
				Assert.Equal(new[] { "Register License" }, s.Explorer.CommandBars["GalvotroBar"].Controls.Cast<CommandBarControl>().Select(c => c.Caption).ToArray());
				s.NewPost(s.Folder(OlDefaultFolders.olFolderInbox), "Plans").Display(false);
				Assert.DoesNotContain(s.LastInspector.CommandBars.Cast<CommandBar>(), bar => bar.Name.StartsWith("Galvotro"));
			}, fresh: false);
		}

		[Fact]
		public void StoredTrialsAndKeysAreReadByTheirRules()
		{
			Session.Fresh();
			// With nothing stored, a new registration counts as a trial with 21 days left.
			LicenseRegistration trial = new LicenseRegistration();
			Assert.Equal(LicenseRegistration.LicenseStatus.Trial, trial.getLicense());
			Assert.Equal(21, trial.daysLeft());

			// encryptString is private and is reached by reflection, so the stored value is built
			// the way the add-in builds one. Today's ticks under "Demonstration" read back as
			// Expired.
			MethodInfo encrypt = typeof(LicenseRegistration).GetMethod("encryptString", BindingFlags.NonPublic | BindingFlags.Instance);
			Store("Demonstration", (string) encrypt.Invoke(trial, new object[] { DateTime.Today.Ticks.ToString() }));
			Assert.Equal(LicenseRegistration.LicenseStatus.Expired, new LicenseRegistration().getLicense());

			// A "Demonstration" value that cannot be read as a trial counts as Invalid rather than
			// as a trial.
			Store("Demonstration", "not a trial");
			Assert.Equal(LicenseRegistration.LicenseStatus.Invalid, new LicenseRegistration().getLicense());

			Store("someone@example.com", "");
			LicenseRegistration bad = new LicenseRegistration();
			Assert.Equal(LicenseRegistration.LicenseStatus.Invalid, bad.getLicense());
			Assert.False(bad.isValid());
		}

		[Fact]
		public void RegisterLicenseDialogRefusesAWrongKeyAndCancelCloses()
		{
			// opened counts the dialog openings. The first opening fills an email and four key
			// parts and presses Register; every later opening presses Cancel.
			int opened = 0;
			Action<Form> fill = form =>
			{
				opened++;
				string button = "CancelButton";
				if (opened == 1)
				{
					form.Controls.Find("emailTextBox", true)[0].Text = "someone@example.com";
					foreach (string box in new[] { "key1TextBox", "key2TextBox", "key3TextBox", "key4TextBox" })
						form.Controls.Find(box, true)[0].Text = "abcd";
					button = "RegisterButton";
				}
				Button press = (Button) form.Controls.Find(button, true)[0];
				// BeginInvoke queues the click so it runs once the dialog's modal loop is showing.
				form.BeginInvoke((MethodInvoker) press.PerformClick);
			};
			Session.Run(s =>
			{
				s.ClickGalvotroBar("Register License");
				Assert.Equal("License Failure: Sorry, that key is invalid.", s.Boxes.Seen.Last());
				// A refused key leaves the trial in force and the stored email unchanged.
				Assert.Equal(LicenseRegistration.LicenseStatus.Trial, s.AddIn.LicenseReg.getLicense());
				using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyLocation))
					Assert.Equal("Demonstration", key.GetValue("email"));

				int boxes = s.Boxes.Seen.Count;
				s.ClickGalvotroBar("Register License");
				Assert.Equal(2, opened);
				// Cancel closes the dialog without adding a message box.
				Assert.Equal(boxes, s.Boxes.Seen.Count);
			}, onForm: fill);
		}
	}
}
