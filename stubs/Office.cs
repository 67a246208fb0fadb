// Stand-in for Office's command bars (Microsoft.Office.Core in office.dll), which the host (Outlook)
// provides; used for this project's tests and example. It keeps the bars and controls the add-in
// builds; Execute() is how the host clicks a button or picks an entry in a combo box.
using System;
using System.Collections;
using System.Reflection;

namespace Microsoft.Office.Core
{
	public enum MsoControlType
	{
		msoControlButton = 1,
		msoControlDropdown = 3,
		msoControlPopup = 10
	}

	public enum MsoBarPosition
	{
		msoBarTop = 1,
		msoBarFloating = 4
	}

	public enum MsoButtonStyle
	{
		msoButtonCaption = 2,
		msoButtonIconAndCaption = 3
	}

	public delegate void _CommandBarButtonEvents_ClickEventHandler(CommandBarButton Ctrl, ref bool CancelDefault);
	public delegate void _CommandBarComboBoxEvents_ChangeEventHandler(CommandBarComboBox Ctrl);

	/// <summary>The command bars of one window (each explorer and inspector has its own set).</summary>
	public class CommandBars : IEnumerable
	{
		private readonly ArrayList bars = new ArrayList();
		private readonly CommandBar menuBar;

		public CommandBars()
		{
			menuBar = new CommandBar(this, "Menu Bar", MsoBarPosition.msoBarTop);
			menuBar.Visible = true;
			string[] captions = { "&File", "&Edit", "&View", "&Tools", "&Help" };
			int[] ids = { 30002, 30003, 30004, 30007, 30010 };
			for (int i = 0; i < captions.Length; i++)
			{
				CommandBarControl popup = menuBar.Controls.Add(MsoControlType.msoControlPopup, ids[i], Missing.Value, Missing.Value, Missing.Value);
				popup.Caption = captions[i];
			}
			bars.Add(menuBar);
		}

		/// <summary>By name (case-insensitive) or 1-based index; throws when there is no such bar.</summary>
		public CommandBar this[object Index]
		{
			get
			{
				lock (bars)
				{
					if (Index is string)
					{
						foreach (CommandBar bar in bars)
							if (string.Equals(bar.Name, (string)Index, StringComparison.OrdinalIgnoreCase))
								return bar;
					}
					else if (Index != null && !(Index is Missing))
					{
						int i = Convert.ToInt32(Index);
						if (i >= 1 && i <= bars.Count)
							return (CommandBar)bars[i - 1];
					}
				}
				throw new ArgumentException("No command bar " + Index);
			}
		}

		public CommandBar ActiveMenuBar
		{
			get { return menuBar; }
		}

		/// <summary>A new, invisible bar; throws if a bar of that name exists.</summary>
		public CommandBar Add(object Name, object Position, object MenuBar, object Temporary)
		{
			lock (bars)
			{
				string name = (Name == null || Name is Missing) ? "Custom " + (bars.Count + 1) : (string)Name;
				foreach (CommandBar bar in bars)
					if (string.Equals(bar.Name, name, StringComparison.OrdinalIgnoreCase))
						throw new ArgumentException("A command bar named " + name + " exists");
				MsoBarPosition position = (Position == null || Position is Missing) ? MsoBarPosition.msoBarFloating : (MsoBarPosition)Convert.ToInt32(Position);
				CommandBar added = new CommandBar(this, name, position);
				bars.Add(added);
				return added;
			}
		}

		internal void Remove(CommandBar bar)
		{
			lock (bars)
				bars.Remove(bar);
		}

		public IEnumerator GetEnumerator()
		{
			lock (bars)
				return new ArrayList(bars).GetEnumerator();
		}
	}

	public class CommandBar
	{
		private readonly CommandBars owner;

		internal CommandBar(CommandBars owner, string name, MsoBarPosition position)
		{
			this.owner = owner;
			Name = name;
			Position = position;
			Controls = new CommandBarControls();
		}

		public string Name { get; set; }
		public bool Visible { get; set; }
		public MsoBarPosition Position { get; set; }
		public CommandBarControls Controls { get; private set; }

		/// <summary>The first control that fits; Missing.Value for any Type, Id or Tag; Visible=true only looks at
		/// visible controls; Recursive=true also searches the popups.</summary>
		public CommandBarControl FindControl(object Type, object Id, object Tag, object Visible, object Recursive)
		{
			bool onlyVisible = Given(Visible) && Convert.ToBoolean(Visible);
			bool recursive = Given(Recursive) && Convert.ToBoolean(Recursive);
			foreach (CommandBarControl control in Controls)
			{
				if ((!Given(Type) || (int)control.Type == Convert.ToInt32(Type))
					&& (!Given(Id) || control.Id == Convert.ToInt32(Id))
					&& (!Given(Tag) || control.Tag == Convert.ToString(Tag))
					&& (!onlyVisible || control.Visible))
					return control;
				CommandBarPopup popup = control as CommandBarPopup;
				if (recursive && popup != null)
				{
					CommandBarControl found = popup.Bar.FindControl(Type, Id, Tag, Visible, Recursive);
					if (found != null)
						return found;
				}
			}
			return null;
		}

		public void Delete()
		{
			if (owner != null)
				owner.Remove(this);
		}

		private static bool Given(object arg)
		{
			return arg != null && !(arg is Missing);
		}
	}

	public class CommandBarControls : IEnumerable
	{
		private readonly ArrayList controls = new ArrayList();

		internal CommandBarControls()
		{
		}

		/// <summary>A new control of the Type (button when missing), before the 1-based Before or at the end.</summary>
		public CommandBarControl Add(object Type, object Id, object Parameter, object Before, object Temporary)
		{
			MsoControlType type = (Type == null || Type is Missing) ? MsoControlType.msoControlButton : (MsoControlType)Convert.ToInt32(Type);
			CommandBarControl control;
			switch (type)
			{
				case MsoControlType.msoControlButton:
					control = new CommandBarButton();
					break;
				case MsoControlType.msoControlDropdown:
					control = new CommandBarComboBox();
					break;
				case MsoControlType.msoControlPopup:
					control = new CommandBarPopup();
					break;
				default:
					throw new ArgumentException("Unsupported control type " + type);
			}
			control.Type = type;
			control.Id = (Id == null || Id is Missing) ? 1 : Convert.ToInt32(Id);
			control.Owner = this;
			lock (controls)
			{
				int before = (Before == null || Before is Missing) ? controls.Count + 1 : Convert.ToInt32(Before);
				if (before < 1 || before > controls.Count + 1)
					throw new ArgumentOutOfRangeException("Before");
				controls.Insert(before - 1, control);
			}
			return control;
		}

		internal void Remove(CommandBarControl control)
		{
			lock (controls)
				controls.Remove(control);
		}

		public IEnumerator GetEnumerator()
		{
			lock (controls)
				return new ArrayList(controls).GetEnumerator();
		}
	}

	public class CommandBarControl
	{
		internal CommandBarControls Owner;

		internal CommandBarControl()
		{
			Caption = "";
			Tag = "";
			TooltipText = "";
			Visible = true;
		}

		public string Caption { get; set; }
		public string Tag { get; set; }
		public string TooltipText { get; set; }
		public bool Visible { get; set; }
		public int Id { get; internal set; }
		public MsoControlType Type { get; internal set; }
		public int Width { get; set; }

		public void Delete(object Temporary)
		{
			if (Owner != null)
				Owner.Remove(this);
			Owner = null;
		}

		/// <summary>What the host does when the user clicks or picks the control.</summary>
		public virtual void Execute()
		{
		}
	}

	public class CommandBarButton : CommandBarControl
	{
		internal CommandBarButton()
		{
		}

		public int FaceId { get; set; }
		public MsoButtonStyle Style { get; set; }

		public event _CommandBarButtonEvents_ClickEventHandler Click;

		/// <summary>The user clicks the button.</summary>
		public override void Execute()
		{
			_CommandBarButtonEvents_ClickEventHandler handler = Click;
			bool cancelDefault = false;
			if (handler != null)
				handler(this, ref cancelDefault);
		}
	}

	public class CommandBarComboBox : CommandBarControl
	{
		private readonly ArrayList items = new ArrayList();
		private int listIndex;
		private string text = "";

		internal CommandBarComboBox()
		{
		}

		/// <summary>The shown text.</summary>
		public string Text
		{
			get { lock (items) return text; }
		}

		/// <summary>1-based selected entry, 0 for none; setting it sets Text (an index past the list is refused, as in Office).</summary>
		public int ListIndex
		{
			get { lock (items) return listIndex; }
			set
			{
				lock (items)
				{
					if (value < 0 || value > items.Count)
						throw new ArgumentException("Invalid procedure call or argument.", "ListIndex");
					listIndex = value;
					text = listIndex == 0 ? "" : (string)items[listIndex - 1];
				}
			}
		}

		public int ListCount
		{
			get { lock (items) return items.Count; }
		}

		/// <summary>Adds an entry at the 1-based Index, or at the end when Index is missing.</summary>
		public void AddItem(string Text, object Index)
		{
			lock (items)
			{
				int at = (Index == null || Index is Missing) ? items.Count + 1 : Convert.ToInt32(Index);
				if (at < 1 || at > items.Count + 1)
					throw new ArgumentOutOfRangeException("Index");
				items.Insert(at - 1, Text ?? "");
				if (listIndex >= at)
					listIndex++;
			}
		}

		public void Clear()
		{
			lock (items)
			{
				items.Clear();
				listIndex = 0;
				text = "";
			}
		}

		public string get_List(int Index)
		{
			lock (items)
			{
				if (Index < 1 || Index > items.Count)
					throw new ArgumentOutOfRangeException("Index");
				return (string)items[Index - 1];
			}
		}

		public event _CommandBarComboBoxEvents_ChangeEventHandler Change;

		/// <summary>The user has picked an entry (the host sets ListIndex or Text first).</summary>
		public override void Execute()
		{
			_CommandBarComboBoxEvents_ChangeEventHandler handler = Change;
			if (handler != null)
				handler(this);
		}
	}

	public class CommandBarPopup : CommandBarControl
	{
		internal readonly CommandBar Bar;

		internal CommandBarPopup()
		{
			Bar = new CommandBar(null, "", MsoBarPosition.msoBarFloating);
		}

		public CommandBarControls Controls
		{
			get { return Bar.Controls; }
		}
	}
}
