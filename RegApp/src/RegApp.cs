using System;
using Microsoft.Win32;
using System.Windows.Forms;

namespace Galvotro
{
	/// <summary>
	/// Creates the key we need for evaluation
	/// Current code is for 2004 works
	/// </summary>
	class EvaluationRegisterer
	{
		/// <summary>
		/// Writes three encoded entries under the current user's registry settings that together
		/// stand for the trial expiry date. Any exception propagates to the caller.
		/// </summary>
		public static void Register ()
		{
			
			// Encryption is
			// First subtract 2004 from the year
			// Then add the supplied digits
			string[] EcryptedDigits = 
				{
					// We need to preserver the order:
					// Month, Day, Year

					"",//Blank

					// Month #1 January, encrypted # 1276
					"278E000F371FE2B2A1999979426FF43E" +
					"7EA2FFE36CB031C6C11F797323BA050D" +
					"9215A37E62CDF599",
					
					// Month #2 February, encrypted # 2096
					"4063D250AC0A5C7E53DF7BFEF424CF49" +
					"436DA7ABCC52FA3F488D3E6F93EE4471" +
					"0B4E0E8233AA1D92",
				
					// Month #3 March, encrypted # 2096
					"4063D250AC0A5C7E53DF7BFEF424CF49" +
					"4889EF6E1AF561574269333F76EFF542" +
					"E5DBC2B0BEDC092C",

					// Month #4 April, encrypted # 2096
					"4063D250AC0A5C7E53DF7BFEF424CF49" +
					"F140ECC31E02510172C1CBF57BE8E16F" +
					"C407D3B46DF6F171",

					// Month #5 May, encrypted # 2096
					"4063D250AC0A5C7E53DF7BFEF424CF49" +
					"20A2113A9CF0FCA613B6EAB3C374CB33" +
					"30E4A587FBFE3F37",

					// Month #6 June, encrypted # 2096
					"4063D250AC0A5C7E53DF7BFEF424CF49" +
					"F0B6F9849B01B9DBBB0DEC3B650FDB91" +
					"A0071C9290F61D2F",
					
					// Month #7 July, encrypted # 2096
					"4063D250AC0A5C7E53DF7BFEF424CF49" +
					"0292AD827C829292D0493E0419AF6242" +
					"C393EBD915FE8C91",
					
					// Month #8 August, encrypted # 2096
					"4063D250AC0A5C7E53DF7BFEF424CF49" +
					"259A5478456D7C7816D38516" +
					"1A345E97C979C5BD4EF2FCE1",
					
					// Month #9 September, encrypted # 2096
					"4063D250AC0A5C7E53DF7BFEF424CF49" +
					"2C305BEF2286E42E08E30C4EBA6AF241" +
					"11D25B6463135B6F",
					
					// Month #10 October, encrypted # 2096
					"4063D250AC0A5C7E53DF7BFEF424CF49" +
					"A76CDD6BA6DB8047332785830F38A173" +
					"67F32F3F66446834",
					
					// Month #11 November, encrypted # 2096
					"4063D250AC0A5C7E53DF7BFEF424CF49" +
					"ABB0E272B01C63CC9CD574358AED2244" +
					"53B7B40223B78ACD",
					
					// Month #12 December, encrypted # 2096
					"4063D250AC0A5C7E53DF7BFEF424CF49" +
					"64FD8BA8BFBDAA83C6D66031C1F2046C" +
					"709A7B0E347804A8",
					
					// Day #1, encrypted # 474
					"277EEB1B27BFBB7CC256929466392E87" +
					"BA89BB74A4C48FFF99A56BE7EF8B8ABA" +
					"5B07F91EC20F52AE",
					
					// Day #2, encrypted # 475
					"277EEB1B27BFBB7CC256929466392E87" +
					"69972FC81044D4A0E27EF8A8FF06F032" +
					"90BCC02DF33AC203",
					
					// Day #3, encrypted # 476
					"277EEB1B27BFBB7CC256929466392E87" +
					"941CB8F5BB7CAE8FEC43F33438AFE552" +
					"6AF75B43B9317BC1",
					
					// Day #4, encrypted # 477
					"277EEB1B27BFBB7CC256929466392E87" +
					"A8CF205F168496854DEE734388789E7F" +
					"820E6FB28755720E",
					
					// Day #5, encrypted # 478
					"277EEB1B27BFBB7CC256929466392E87" +
					"8D441DA225769A671E0797E7C8AA76A8" +
					"4D059FDB94BD290E",
					
					// Day #6, encrypted # 479
					"277EEB1B27BFBB7CC256929466392E87" +
					"539F8B8E31FC4A33D26CD7942CBD5B21" +
					"C6C27CD8114453BD",
					
					// Day #7, encrypted # 480
					"277EEB1B27BFBB7CC256929466392E87" +
					"0025E7998A637F101124B5B87880F550" +
					"E49253C3F06A4329",
					
					// Day #8, encrypted # 481
					"277EEB1B27BFBB7CC256929466392E87" +
					"636EB1513B6346BFA1DBA45B4A3192A9" +
					"A06F09D95AF6BAC6",
					
					// Day #9, encrypted # 482
					"277EEB1B27BFBB7CC256929466392E87" +
					"62DB69A8224CBA4D46BB211172037B41" +
					"D035F4D77E8391E5",
					
					// Day #10, encrypted # 483
					"277EEB1B27BFBB7CC256929466392E87" +
					"EB7A8F75EF21FA9660AD486E3256E216" +
					"E5655B429A9DAC04",
					
					// Day #11, encrypted # 484
					"277EEB1B27BFBB7CC256929466392E87" +
					"E51F9935046F48EB650B638390E2F9F2" +
					"46DC9840BB3DCEAE",
					
					// Day #12, encrypted # 485
					"277EEB1B27BFBB7CC256929466392E87" +
					"67F9148C6E8927D0D91BB117DD6F3911" +
					"B726A7BAE3B875D6",
					
					// Day #13, encrypted # 486
					"277EEB1B27BFBB7CC256929466392E87" +
					"F65B33FFFE7C4E498FC47D8E10E15D21" +
					"3FB160E814EE7D95",
					
					// Year Day #1, Encrypted # 2096 + 30 decimal conversion
					"6CFF2196A1A54B1D2052425CA4767011" +
					"2339EA39E795EC33F5640DB2592978CC" +
					"9CBBFE6095A3D847",
					
					// Year Day #2, Encrytped # 2096 + 31
					"6CFF2196A1A54B1D2052425CA4767011" +
					"FB44468646E5DA053FD7D9A5D4445C00" +
					"2B431BCBD1D62E2E",

					// Year Day #3, Encrytped # 2096 + 32
					"6CFF2196A1A54B1D2052425CA4767011" +
					"DA26FF17EB52441605E7D7E17A0B315F" +
					"5612C10C10755DED",

					// Year Day #4, Encrytped # 2096 + 33
					"6CFF2196A1A54B1D2052425CA4767011" +
					"B6320992E9979094B8645AAF1D610B6B" +
					"DE03D758ED1956DA",

					// Year Day #5, Encrytped # 2096 + 34
					"6CFF2196A1A54B1D2052425CA4767011" +
					"0D3004237A09B37B9DDF0D99D986F504" +
					"2381095D616B04C6",

					// Year Day #6, Encrytped # 2096 + 35
					"6CFF2196A1A54B1D2052425CA4767011" +
					"8061C1DBD1D2AA685B41B707185410D0" +
					"5125A49DD86A1B9F"

				};

			// CreateSubKey opens the key if it already exists, so running this again overwrites
			// any earlier expiry rather than failing. HKCU needs no administrator rights, but the
			// trial is therefore per Windows user.
			Microsoft.Win32.RegistryKey rk = 
				Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Tapestry Software\Galvotro");



			// A null key means nothing can be stored, so the method stops before computing the
			// date, and no partial set of values is written.
			if (rk == null)
			{
				MessageBox.Show ("Failure reading registry, license key not registered", "License Failure");
				return;
			}

			// Today has no time part, so the expiry is a whole calendar day, 21 days ahead. For
			// example, a run on 15 March gives 5 April of the same year.
			DateTime newDate = DateTime.Today.AddDays(21);

			// Index 0 of the table is blank, which lets the month number 1 to 12 be used directly
			// as the index without subtracting one.
			string MonthDigitNumber = EcryptedDigits[	newDate.Month	];
			string DayDigitNumber =   EcryptedDigits[	newDate.Day	];
			// The year is reduced by 2004 before indexing. If the result falls outside the table,
			// an IndexOutOfRangeException is thrown, and none of the three values has been written
			// yet.
			string YearDigitNumber =  EcryptedDigits[	newDate.Year - 2004	];

			// The value names do not describe their contents. Whatever reads the expiry back must
			// use these same three names, with month, day and year in this pairing.
			rk.SetValue ("DefaultWidth", MonthDigitNumber);
			rk.SetValue ("DefaultHeight", DayDigitNumber);
			rk.SetValue ("OutlookSession", YearDigitNumber);

		}
	}

	public class RegApp
	{
		
		
		/// <summary>
		/// Windows Forms message boxes need a single-threaded apartment on the main thread.
		/// </summary>
		[STAThread]
		static void Main()
		{
			// Any exception from Register, including a registry access error or an out-of-range
			// index, is shown to the user instead of ending the process unhandled.
			try
			{
				EvaluationRegisterer.Register ();
			}
			catch (Exception e)
			{
				// The full exception text, including the stack trace, is displayed.
				MessageBox.Show(e.ToString(), "RegApp Exception");
			}
			
		}
	}
}
