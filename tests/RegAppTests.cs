/*
 * Runs the Main methods of the two registration programs by reflection, with Boxes catching their
 * message boxes. RegApp writes three values under its own key, which these tests delete first. In
 * the last test, a file placed where that key's folder sits under HOME makes the write fail.
 */
using System;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Xunit;

namespace Galvotro.Tests
{
	public class RegAppTests
	{
		static void RunMain(Type program)
		{
			// Main is private and static and is invoked with no arguments.
			program.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
		}

		[Fact]
		public void RegApp2ShowsItsBoxAndExitsWhenItIsClosed()
		{
			using (Boxes boxes = new Boxes())
			{
				RunMain(typeof(RegApp2.RegApp2));
				Assert.Equal(new[] { "Registration: Unable to complete registration" }, boxes.Seen);
			}
		}

		[Fact]
		public void RegAppWritesTheThreeEvaluationEntries()
		{
			// Deleted first so the values read back come from this run.
			Registry.CurrentUser.DeleteSubKeyTree(@"Software\Tapestry Software", false);
			using (Boxes boxes = new Boxes())
			{
				RunMain(typeof(Galvotro.RegApp));
				Assert.Empty(boxes.Seen);
			}
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Tapestry Software\Galvotro"))
			{
				foreach (string name in new[] { "DefaultWidth", "DefaultHeight", "OutlookSession" })
					Assert.Matches(new Regex("^[0-9A-F]{80}$"), (string) key.GetValue(name));
			}
		}

		[Fact]
		public void RegAppShowsARegistryFailureInItsExceptionBox()
		{
			// A file where the key's folder belongs makes the registry write fail.
			Registry.CurrentUser.DeleteSubKeyTree(@"Software\Tapestry Software", false);
			// Creates the parent key so its folder exists before the blocking file is written
			// there.
			Registry.CurrentUser.CreateSubKey("Software").Close();
			string blocker = System.IO.Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".mono/registry/CurrentUser/software/tapestry software");
			System.IO.File.WriteAllText(blocker, "");
			try
			{
				using (Boxes boxes = new Boxes())
				{
					RunMain(typeof(Galvotro.RegApp));
					Assert.Single(boxes.Seen);
					// RegApp catches the failure and reports it in a single box.
					Assert.StartsWith("RegApp Exception: System.", boxes.Seen[0]);
				}
			}
			finally
			{
				// Removed even on failure so later writes to the key can succeed.
				System.IO.File.Delete(blocker);
			}
		}
	}
}
