/*
 * Calls static helpers of ItemDatabase, PostTaskToolbar and ToolbarWrapper, plus the Meldedex
 * semaphore, directly and without a Session. Each test pins results on fixed inputs.
 */
using System;
using System.Collections;
using System.Threading;
using Microsoft.Office.Interop.Outlook;
using Xunit;

namespace Galvotro.Tests
{
	/// <summary>
	/// The add-in's public helpers: subject trimming, dates, lists, task status and priority, the semaphore.
	/// </summary>
	public class HelperTests
	{
		[Fact]
		public void TrimSubjectDropsPrefixesAndBracketsRepeatedly()
		{
			// Prefixes and brackets are stripped until none are left. "  RE: FW: Fwd: [ [Hi] "
			// loses each prefix, both brackets and the blanks, leaving "Hi", while null passes
			// through as null.
			Assert.Equal("Hi", ItemDatabase.TrimSubject("  RE: FW: Fwd: [ [Hi] "));
			// No space is needed after the colon.
			Assert.Equal("Reply", ItemDatabase.TrimSubject("Re:Reply"));
			Assert.Null(ItemDatabase.TrimSubject(null));
		}

		[Fact]
		public void CanonicalizeSubjectBlanksPunctuationAndLowers()
		{
			// After trimming, "Hi,  There!" turns its punctuation into blanks, collapses the blank
			// runs to one and lowers the case, giving "hi there".
			Assert.Equal("hi there", ItemDatabase.CanonicalizeSubject("Re: [Hi,  There!]"));
		}

		[Fact]
		public void FromDateToWhenAndToDateRoundTrip()
		{
			DateTime today = DateTime.Today;
			// The year-4501 date reads as "None", and ToDate maps "None" back to the same date.
			Assert.Equal("None", PostTaskToolbar.FromDateToWhen(new DateTime(4501, 1, 1)));
			Assert.Equal("Today", PostTaskToolbar.FromDateToWhen(today.AddHours(15)));
			Assert.Equal("Tomorrow", PostTaskToolbar.FromDateToWhen(today.AddDays(1)));
			// Three days ahead gives a weekday name, while seven and nine days ahead give a short
			// date.
			Assert.Equal(today.AddDays(3).DayOfWeek.ToString(), PostTaskToolbar.FromDateToWhen(today.AddDays(3)));
			Assert.Equal(today.AddDays(9).ToShortDateString(), PostTaskToolbar.FromDateToWhen(today.AddDays(9)));
			Assert.Equal(today.AddDays(7).ToShortDateString(), PostTaskToolbar.FromDateToWhen(today.AddDays(7)));

			Assert.Equal(new DateTime(4501, 1, 1), PostTaskToolbar.ToDate("None", null));
			// "1 PM" adds 13 hours and "12 AM" means midnight. An empty time falls back to 17:00,
			// as the next lines show.
			Assert.Equal(today.AddDays(1).AddHours(13), PostTaskToolbar.ToDate("Tomorrow", "1 PM"));
			Assert.Equal(today, PostTaskToolbar.ToDate("Today", "12 AM"));
			Assert.Equal(today.AddHours(17), PostTaskToolbar.ToDate("Today", ""));
			// Today's own weekday name resolves to today, not to the same day next week.
			Assert.Equal(today, PostTaskToolbar.ToDate(today.DayOfWeek.ToString(), "12 AM"));
			Assert.Equal(today.AddDays(9), PostTaskToolbar.ToDate(today.AddDays(9).ToShortDateString(), "5 PM"));
			// A time of "5" with no AM or PM part throws IndexOutOfRangeException.
			Assert.Throws<IndexOutOfRangeException>(() => PostTaskToolbar.ToDate("Today", "5"));
		}

		[Fact]
		public void ConvertListToStringJoinsWithNewlines()
		{
			Assert.Equal("a\nb", ToolbarWrapper.ConvertListToString(new ArrayList { "a", "b" }));
			Assert.Equal("", ToolbarWrapper.ConvertListToString(new ArrayList()));
		}

		[Fact]
		public void TaskStatusAndPriorityMapBothWays()
		{
			foreach (OlTaskStatus status in Enum.GetValues(typeof(OlTaskStatus)))
				Assert.Equal(status, ItemDatabase.TaskStatusToTask(ItemDatabase.TaskStatusFromTask(status)));
			Assert.Equal(OlTaskStatus.olTaskWaiting, ItemDatabase.TaskStatusToTask("anything"));
			foreach (OlImportance importance in Enum.GetValues(typeof(OlImportance)))
				Assert.Equal(importance, ItemDatabase.TaskPriorityToTask(ItemDatabase.TaskPriorityFromTask(importance)));
			Assert.Equal(OlImportance.olImportanceNormal, ItemDatabase.TaskPriorityToTask("anything"));
		}

		[Fact]
		public void SemaphoreBlocksUntilReleasedAndRefusesANegativeCount()
		{
			Meldedex.Threading.Semaphore semaphore = new Meldedex.Threading.Semaphore();
			bool passed = false;
			Thread waiter = new Thread(() => { semaphore.WaitOne(); passed = true; });
			waiter.Start();
			// A new semaphore starts at zero, so the waiter is still blocked after 200 ms until
			// one AddOne releases it.
			Assert.False(waiter.Join(200));
			semaphore.AddOne();
			Assert.True(waiter.Join(5000));
			Assert.True(passed);
			Assert.Throws<ArgumentException>(() => new Meldedex.Threading.Semaphore(-1));
		}
	}
}
