using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Galvotro.Tests
{
	/// <summary>
	/// Answers the modal windows the add-in raises on the calling thread: a Windows Forms timer, ticking
	/// inside the modal loop, records each message box as "Caption: text" and presses the button that
	/// answer picks (OK or the default when it gives None); other forms go to onForm.
	/// </summary>
	public class Boxes : IDisposable
	{
		public readonly List<string> Seen = new List<string>();
		private readonly Func<string, string, DialogResult> answer;
		private readonly Action<Form> onForm;
		private readonly HashSet<Form> done = new HashSet<Form>();
		private readonly Timer timer = new Timer();

		public Boxes(Func<string, string, DialogResult> answer = null, Action<Form> onForm = null)
		{
			this.answer = answer ?? ((caption, text) => DialogResult.None);
			this.onForm = onForm;
			timer.Interval = 50;
			timer.Tick += Tick;
			timer.Start();
		}

		private void Tick(object sender, EventArgs e)
		{
			foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
			{
				if (!form.Visible || done.Contains(form))
					continue;
				done.Add(form);
				FieldInfo textField = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
				if (textField == null)
				{
					if (onForm != null)
						onForm(form);
					continue;
				}
				string text = (string) textField.GetValue(form);
				Seen.Add(form.Text + ": " + text);
				DialogResult wanted = answer(form.Text, text);
				Button[] buttons = (Button[]) form.GetType().GetField("buttons", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
				Button press = form.AcceptButton as Button;
				foreach (Button b in buttons)
					if (b != null && b.DialogResult == wanted)
						press = b;
				press.PerformClick();
			}
		}

		public void Dispose()
		{
			timer.Dispose();
		}
	}
}
