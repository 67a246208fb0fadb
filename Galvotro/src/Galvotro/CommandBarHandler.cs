using System;
using System.Collections;
using System.Reflection;

using Microsoft.Office.Core;

namespace Galvotro
{
	/// <summary>
	/// Holds a command bar together with the controls added to it and their handlers, so that
	/// they can be found by tag and undone in one go.
	/// </summary>
	public class CommandBarHandler
	{
		private CommandBar commandBar;

		// The controls added through this handler, each with the handler hooked to it.
		private ArrayList buttons = new ArrayList();
		private ArrayList buttonHandlers = new ArrayList();
		private ArrayList comboBoxes = new ArrayList();
		private ArrayList comboBoxHandlers = new ArrayList();

		/// <summary>
		/// Takes the bar of that name if there is one, else adds it as a temporary bar at the top,
		/// and shows it.
		/// </summary>
		public CommandBarHandler(CommandBars bars, string name)
		{
			try
			{
				// The indexer throws when no bar of that name exists.
				commandBar = bars[name];
			}
			catch (System.Exception)
			{
				commandBar = null;
			}

			try
			{
				if (commandBar == null)
				{
					commandBar = bars.Add(name, MsoBarPosition.msoBarTop, Missing.Value, true);
				}
				commandBar.Visible = true;
			}
			catch (System.Exception e)
			{
				Connect.logMessage("CommandBarHandler.CommandBarHandler: " + e);
				throw;
			}
		}

		/// <summary>
		/// Adds a button with the caption and tag, or takes the bar's button of that tag if it
		/// already has one, and hooks the handler to its Click. A faceId of 0 shows the caption
		/// only. Returns null when it fails.
		/// </summary>
		public CommandBarButton AddButton(string caption, string tag, int faceId, _CommandBarButtonEvents_ClickEventHandler handler)
		{
			try
			{
				CommandBarButton button = FindControl(MsoControlType.msoControlButton, tag) as CommandBarButton;
				if (button == null)
				{
					button = (CommandBarButton)commandBar.Controls.Add(MsoControlType.msoControlButton, Missing.Value, Missing.Value, Missing.Value, true);
				}
				button.Caption = caption;
				button.Tag = tag;
				button.TooltipText = caption;
				if (faceId != 0)
				{
					button.FaceId = faceId;
					button.Style = MsoButtonStyle.msoButtonIconAndCaption;
				}
				else
				{
					button.Style = MsoButtonStyle.msoButtonCaption;
				}
				button.Visible = true;
				if (handler != null)
				{
					button.Click += handler;
				}
				buttons.Add(button);
				buttonHandlers.Add(handler);
				return button;
			}
			catch (System.Exception e)
			{
				Connect.logMessage("CommandBarHandler.AddButton: " + e);
				return null;
			}
		}

		/// <summary>
		/// Adds a dropdown list with the caption, tag and width, or takes the bar's dropdown of
		/// that tag if it already has one, and hooks the handler to its Change. Returns null when
		/// it fails.
		/// </summary>
		public CommandBarComboBox AddComboBox(string caption, string tag, int width, _CommandBarComboBoxEvents_ChangeEventHandler handler)
		{
			try
			{
				CommandBarComboBox comboBox = FindControl(MsoControlType.msoControlDropdown, tag) as CommandBarComboBox;
				if (comboBox == null)
				{
					comboBox = (CommandBarComboBox)commandBar.Controls.Add(MsoControlType.msoControlDropdown, Missing.Value, Missing.Value, Missing.Value, true);
				}
				comboBox.Caption = caption;
				comboBox.Tag = tag;
				comboBox.TooltipText = caption;
				if (width > 0)
				{
					comboBox.Width = width;
				}
				comboBox.Visible = true;
				if (handler != null)
				{
					comboBox.Change += handler;
				}
				comboBoxes.Add(comboBox);
				comboBoxHandlers.Add(handler);
				return comboBox;
			}
			catch (System.Exception e)
			{
				Connect.logMessage("CommandBarHandler.AddComboBox: " + e);
				return null;
			}
		}

		/// <summary>
		/// The bar's control of that type whose tag is exactly the given one, or null.
		/// </summary>
		public CommandBarControl FindControl(MsoControlType type, string tag)
		{
			if (commandBar == null)
				return null;
			try
			{
				return commandBar.FindControl(type, Missing.Value, tag, Missing.Value, Missing.Value);
			}
			catch (System.Exception e)
			{
				Connect.logMessage("CommandBarHandler.FindControl: " + e);
				return null;
			}
		}

		/// <summary>
		/// Unhooks every handler, deletes the controls added through this handler and drops the
		/// references. The bar itself stays.
		/// </summary>
		public void Destroy()
		{
			for (int i = 0; i < buttons.Count; i++)
			{
				CommandBarButton button = (CommandBarButton)buttons[i];
				_CommandBarButtonEvents_ClickEventHandler handler = (_CommandBarButtonEvents_ClickEventHandler)buttonHandlers[i];
				try
				{
					if (handler != null)
					{
						button.Click -= handler;
					}
					button.Delete(Missing.Value);
				}
				catch (System.Exception e)
				{
					// The bar may be gone already, and its controls with it.
					Connect.logMessage("CommandBarHandler.Destroy: " + e);
				}
			}
			for (int i = 0; i < comboBoxes.Count; i++)
			{
				CommandBarComboBox comboBox = (CommandBarComboBox)comboBoxes[i];
				_CommandBarComboBoxEvents_ChangeEventHandler handler = (_CommandBarComboBoxEvents_ChangeEventHandler)comboBoxHandlers[i];
				try
				{
					if (handler != null)
					{
						comboBox.Change -= handler;
					}
					comboBox.Delete(Missing.Value);
				}
				catch (System.Exception e)
				{
					Connect.logMessage("CommandBarHandler.Destroy: " + e);
				}
			}
			buttons.Clear();
			buttonHandlers.Clear();
			comboBoxes.Clear();
			comboBoxHandlers.Clear();
			commandBar = null;
		}
	}
}
