// Stand-in for the DevExpress control library (XtraEditors), written from the project's calls: thin subclasses of the WinForms controls.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.LookAndFeel;
using DevExpress.Utils;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;

namespace DevExpress.XtraEditors
{
	public enum ImageLocation { MiddleCenter }
	public enum NavigatorButtonsTextLocation { Center }
	public enum SplitFixedPanel { None, Panel1, Panel2 }

	/// <summary>An editor that puts the settings of its repository item onto the WinForms control.</summary>
	internal interface IPropertiesOwner
	{
		void ApplyProperties();
	}

	public class SimpleButton : Button
	{
		public UserLookAndFeel LookAndFeel { get; } = new UserLookAndFeel();
		public AppearanceObject Appearance { get; } = new AppearanceObject();
		public BorderStyles ButtonStyle { get; set; }
	}

	public class LabelControl : Label
	{
		public LabelControl() { AutoSize = true; Appearance.Changed += delegate { Appearance.ApplyTo(this); }; }
		public AppearanceObject Appearance { get; } = new AppearanceObject();
	}

	public class GroupControl : GroupBox, ISupportInitialize
	{
		public GroupControl() { Appearance.Changed += delegate { Appearance.ApplyTo(this); }; }
		public AppearanceObject Appearance { get; } = new AppearanceObject();
		public AppearanceObject AppearanceCaption { get; } = new AppearanceObject();
		public UserLookAndFeel LookAndFeel { get; } = new UserLookAndFeel();
		void ISupportInitialize.BeginInit() { }
		void ISupportInitialize.EndInit() { }
	}

	public class PanelControl : Panel, ISupportInitialize
	{
		void ISupportInitialize.BeginInit() { }
		void ISupportInitialize.EndInit() { }
	}

	/// <summary>One side of a SplitContainerControl: the WinForms SplitterPanel with its minimum size.</summary>
	public class SplitGroupPanel
	{
		readonly SplitContainer m_Owner;
		readonly bool m_First;
		internal SplitGroupPanel(SplitContainer owner, bool first) { m_Owner = owner; m_First = first; }

		SplitterPanel Panel { get { return m_First ? m_Owner.Panel1 : m_Owner.Panel2; } }
		public Control.ControlCollection Controls { get { return Panel.Controls; } }
		public string Text { get { return Panel.Text; } set { Panel.Text = value; } }
		public int MinSize
		{
			get { return m_First ? m_Owner.Panel1MinSize : m_Owner.Panel2MinSize; }
			set { if (m_First) m_Owner.Panel1MinSize = value; else m_Owner.Panel2MinSize = value; }
		}
	}

	public class SplitContainerControl : SplitContainer
	{
		public SplitContainerControl()
		{
			Panel1 = new SplitGroupPanel(this, true);
			Panel2 = new SplitGroupPanel(this, false);
		}

		public new SplitGroupPanel Panel1 { get; }
		public new SplitGroupPanel Panel2 { get; }

		/// <summary>True puts the panels side by side, false one above the other.</summary>
		public bool Horizontal
		{
			get { return Orientation == Orientation.Vertical; }
			set { Orientation = value ? Orientation.Vertical : Orientation.Horizontal; }
		}

		public new SplitFixedPanel FixedPanel
		{
			get { return (SplitFixedPanel)base.FixedPanel; }
			set { base.FixedPanel = (FixedPanel)value; }
		}

		public int SplitterPosition { get { return SplitterDistance; } set { SplitterDistance = value; } }
	}

	public class PictureEdit : PictureBox, IPropertiesOwner
	{
		public PictureEdit() { Properties = new RepositoryItemPictureEdit(); Properties.OwnerEdit = this; }

		public RepositoryItemPictureEdit Properties { get; }
		public event EventHandler EditValueChanged;

		public new Image Image
		{
			get { return base.Image; }
			set { base.Image = value; EditValueChanged?.Invoke(this, EventArgs.Empty); }
		}

		void IPropertiesOwner.ApplyProperties()
		{
			SizeMode = Properties.SizeMode == PictureSizeMode.Stretch ? PictureBoxSizeMode.StretchImage : PictureBoxSizeMode.Normal;
		}
	}

	public class TextEdit : TextBox, IPropertiesOwner
	{
		readonly RepositoryItemTextEdit m_Properties;

		public TextEdit()
		{
			m_Properties = CreateRepositoryItem();
			m_Properties.OwnerEdit = this;
		}

		protected virtual RepositoryItemTextEdit CreateRepositoryItem() { return new RepositoryItemTextEdit(); }

		public RepositoryItemTextEdit Properties { get { return m_Properties; } }

		public object EditValue { get { return Text; } set { Text = Convert.ToString(value); } }

		public event EventHandler EditValueChanged;

		protected override void OnTextChanged(EventArgs e)
		{
			base.OnTextChanged(e);
			EditValueChanged?.Invoke(this, EventArgs.Empty);
		}

		void IPropertiesOwner.ApplyProperties() { ApplyProperties(); }

		internal virtual void ApplyProperties()
		{
			ReadOnly = m_Properties.ReadOnly;
			MaxLength = m_Properties.MaxLength > 0 ? m_Properties.MaxLength : 32767;
			PasswordChar = m_Properties.PasswordChar;
		}
	}

	/// <summary>A text box with the repository item's buttons docked at its right edge.</summary>
	public class ButtonEdit : TextEdit
	{
		protected override RepositoryItemTextEdit CreateRepositoryItem() { return new RepositoryItemButtonEdit(); }

		public new RepositoryItemButtonEdit Properties { get { return (RepositoryItemButtonEdit)base.Properties; } }

		public event ButtonPressedEventHandler ButtonClick;

		internal override void ApplyProperties()
		{
			base.ApplyProperties();
			for (int i = Controls.Count - 1; i >= 0; i--)
			{
				if (Controls[i].Tag is EditorButton) Controls[i].Dispose();
			}
			foreach (EditorButton eb in Properties.Buttons)
			{
				if (!eb.Visible) continue;
				var b = new Button { Tag = eb, Dock = DockStyle.Right, Width = 20, Cursor = Cursors.Default, TabStop = false, Enabled = eb.Enabled };
				b.Text = eb.Caption.Length > 0 ? eb.Caption : (eb.Kind == ButtonPredefines.Combo ? "v" : "...");
				b.Click += delegate { ButtonClick?.Invoke(this, new ButtonPressedEventArgs(eb)); };
				Controls.Add(b);
			}
		}
	}

	public class PopupContainerEdit : ButtonEdit
	{
		protected override RepositoryItemTextEdit CreateRepositoryItem() { return new RepositoryItemPopupContainerEdit(); }

		public virtual string EditorTypeName { get { return "PopupContainerEdit"; } }

		public new RepositoryItemPopupContainerEdit Properties { get { return base.Properties as RepositoryItemPopupContainerEdit; } }

		/// <summary>Bounds of the popup in screen coordinates: under the editor, as wide as it.</summary>
		protected virtual Rectangle CalcPopupFormBounds(Size size)
		{
			Rectangle rc = RectangleToScreen(ClientRectangle);
			return new Rectangle(rc.Left, rc.Bottom, Math.Max(size.Width, rc.Width), size.Height);
		}
	}

	/// <summary>A combo box whose items and text-editing style come from its repository item.</summary>
	public class ComboBoxEdit : ComboBox, IPropertiesOwner
	{
		object m_Value;

		public ComboBoxEdit() { Properties = new RepositoryItemComboBox(); Properties.OwnerEdit = this; }

		public RepositoryItemComboBox Properties { get; }

		/// <summary>The selected item; a value that is not in the list is kept with no item selected.</summary>
		public object EditValue
		{
			get { return SelectedIndex >= 0 ? SelectedItem : m_Value; }
			set
			{
				m_Value = value;
				int index = value == null ? -1 : Items.IndexOf(value);
				if (index != SelectedIndex) SelectedIndex = index;
				else EditValueChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		public event EventHandler EditValueChanged;

		protected override void OnSelectedIndexChanged(EventArgs e)
		{
			base.OnSelectedIndexChanged(e);
			EditValueChanged?.Invoke(this, EventArgs.Empty);
		}

		void IPropertiesOwner.ApplyProperties()
		{
			DropDownStyle = Properties.TextEditStyle == TextEditStyles.Standard ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList;
			MaxDropDownItems = Math.Max(1, Properties.DropDownRows);
			Enabled = !Properties.ReadOnly;
		}
	}

	public class CheckEdit : CheckBox, IPropertiesOwner
	{
		public CheckEdit() { Properties = new RepositoryItemCheckEdit(); Properties.OwnerEdit = this; }

		public RepositoryItemCheckEdit Properties { get; }

		public object EditValue { get { return Checked; } set { Checked = value is bool && (bool)value; } }

		public event EventHandler EditValueChanged;

		protected override void OnCheckedChanged(EventArgs e)
		{
			base.OnCheckedChanged(e);
			EditValueChanged?.Invoke(this, EventArgs.Empty);
			Properties.RaiseCheckedChanged(this);
		}

		void IPropertiesOwner.ApplyProperties()
		{
			Text = Properties.Caption;
			Enabled = !Properties.ReadOnly;
		}
	}
}

namespace DevExpress.XtraEditors.Controls
{
	public enum ButtonPredefines { Ellipsis, Combo }
	public enum TextEditStyles { Standard, DisableTextEditor, HideTextEditor }
	public enum BorderStyles { Default }
	public enum PictureSizeMode { Clip, Stretch }
	public enum CheckStyles { Standard, UserDefined }

	public class EditorButton
	{
		bool m_Visible = true;
		internal event EventHandler Changed;

		public EditorButton() : this(ButtonPredefines.Ellipsis) { }
		public EditorButton(ButtonPredefines kind) { Kind = kind; }
		public EditorButton(ButtonPredefines kind, string caption, int width, bool enabled, bool visible, bool isLeft,
			ImageLocation imageLocation, Image image, KeyShortcut shortcut, AppearanceObject appearance, string toolTip,
			object tag, object superTip, bool enableImageTransparency) : this(kind)
		{
			Caption = caption ?? "";
			Enabled = enabled;
			m_Visible = visible;
		}

		public ButtonPredefines Kind { get; }
		public string Caption { get; } = "";
		public bool Enabled { get; } = true;
		public bool Visible
		{
			get { return m_Visible; }
			set { m_Visible = value; Changed?.Invoke(this, EventArgs.Empty); }
		}
	}

	public class EditorButtonCollection : System.Collections.ObjectModel.Collection<EditorButton>
	{
		internal event EventHandler Changed;

		public void AddRange(EditorButton[] buttons) { foreach (var b in buttons) Add(b); }

		protected override void InsertItem(int index, EditorButton item)
		{
			base.InsertItem(index, item);
			item.Changed += delegate { Changed?.Invoke(this, EventArgs.Empty); };
			Changed?.Invoke(this, EventArgs.Empty);
		}
	}

	public class ButtonPressedEventArgs : EventArgs
	{
		public ButtonPressedEventArgs(EditorButton button) { Button = button; }
		public EditorButton Button { get; }
	}

	public delegate void ButtonPressedEventHandler(object sender, ButtonPressedEventArgs e);

	public class OpenLinkEventArgs : EventArgs
	{
		public OpenLinkEventArgs(object editValue) { EditValue = editValue; }
		public object EditValue { get; }
		public bool Handled { get; set; }
	}

	public delegate void OpenLinkEventHandler(object sender, OpenLinkEventArgs e);
}

namespace DevExpress.XtraEditors.Repository
{
	/// <summary>The settings of an editor, shared by a standalone editor or by grid and tree cells.</summary>
	public class RepositoryItem : Component, ISupportInitialize
	{
		bool m_ReadOnly;

		public string Name { get; set; }
		/// <summary>Editors of the same kind share this name.</summary>
		public virtual string EditorTypeName { get { return GetType().Name.Replace("RepositoryItem", ""); } }
		public UserLookAndFeel LookAndFeel { get; } = new UserLookAndFeel();
		public AppearanceObject Appearance { get; } = new AppearanceObject();
		public AppearanceObject AppearanceReadOnly { get; } = new AppearanceObject();
		public bool AutoHeight { get; set; } = true;
		public bool AllowFocused { get; set; } = true;
		public bool ReadOnly { get { return m_ReadOnly; } set { m_ReadOnly = value; Apply(); } }

		/// <summary>The standalone editor these settings belong to, if any.</summary>
		public Control OwnerEdit
		{
			get { return m_Owner; }
			internal set { m_Owner = value; Apply(); }
		}
		Control m_Owner;

		internal void Apply() { (m_Owner as IPropertiesOwner)?.ApplyProperties(); }

		void ISupportInitialize.BeginInit() { }
		void ISupportInitialize.EndInit() { }
	}

	public class RepositoryItemTextEdit : RepositoryItem
	{
		int m_MaxLength;
		char m_PasswordChar;
		public int MaxLength { get { return m_MaxLength; } set { m_MaxLength = value; Apply(); } }
		public char PasswordChar { get { return m_PasswordChar; } set { m_PasswordChar = value; Apply(); } }
	}

	public class RepositoryItemMemoEdit : RepositoryItemTextEdit { }

	public class RepositoryItemButtonEdit : RepositoryItemTextEdit
	{
		public RepositoryItemButtonEdit() { Buttons.Changed += delegate { Apply(); }; }
		public EditorButtonCollection Buttons { get; } = new EditorButtonCollection();
	}

	public class RepositoryItemPopupContainerEdit : RepositoryItemButtonEdit { }

	public class RepositoryItemComboBox : RepositoryItemButtonEdit
	{
		TextEditStyles m_TextEditStyle;
		int m_DropDownRows = 7;

		/// <summary>The items of the combo box these settings belong to.</summary>
		public ComboBox.ObjectCollection Items { get { return ((ComboBox)OwnerEdit).Items; } }
		public TextEditStyles TextEditStyle { get { return m_TextEditStyle; } set { m_TextEditStyle = value; Apply(); } }
		public int DropDownRows { get { return m_DropDownRows; } set { m_DropDownRows = value; Apply(); } }
	}

	public class RepositoryItemCheckEdit : RepositoryItem
	{
		string m_Caption = "";
		public string Caption { get { return m_Caption; } set { m_Caption = value; Apply(); } }
		public CheckStyles CheckStyle { get; set; }
		public object ValueGrayed { get; set; }

		/// <summary>Raised with the CheckEdit (standalone or in a grid cell) whose value changed.</summary>
		public event EventHandler CheckedChanged;
		internal void RaiseCheckedChanged(CheckEdit edit) { CheckedChanged?.Invoke(edit, EventArgs.Empty); }
	}

	public class RepositoryItemPictureEdit : RepositoryItem
	{
		PictureSizeMode m_SizeMode;
		public PictureSizeMode SizeMode { get { return m_SizeMode; } set { m_SizeMode = value; Apply(); } }
		public ContentAlignment PictureAlignment { get; set; } = ContentAlignment.MiddleCenter;
	}

	/// <summary>Shows a number between Minimum and Maximum as a bar from StartColor to EndColor.</summary>
	public class RepositoryItemProgressBar : RepositoryItem
	{
		public int Minimum { get; set; }
		public int Maximum { get; set; } = 100;
		public bool ShowTitle { get; set; }
		public Color StartColor { get; set; }
		public Color EndColor { get; set; }
	}

	public class RepositoryItemHyperLinkEdit : RepositoryItem
	{
		public bool SingleClick { get; set; }
		public event OpenLinkEventHandler OpenLink;

		/// <summary>Raises OpenLink; false when a handler has taken care of the link.</summary>
		internal bool RaiseOpenLink(object sender, object value)
		{
			var e = new OpenLinkEventArgs(value);
			OpenLink?.Invoke(sender, e);
			return !e.Handled;
		}
	}

	public class RepositoryItemCollection : System.Collections.ObjectModel.Collection<RepositoryItem>
	{
		public void AddRange(RepositoryItem[] items) { foreach (var i in items) Add(i); }
	}
}

namespace DevExpress.XtraEditors.Registrator
{
	[AttributeUsage(AttributeTargets.Class)]
	public class UserRepositoryItemAttribute : Attribute
	{
		public UserRepositoryItemAttribute(string registerMethodName) { }
	}

	public class EditorClassInfo
	{
		public EditorClassInfo(string name, Type editorType, Type propertiesType, Type viewInfoType, object painter, bool designTimeVisible, Image image) { }
	}

	/// <summary>The registered editors.</summary>
	public class EditorRegistrationInfo
	{
		public static EditorRegistrationInfo Default { get; } = new EditorRegistrationInfo();
		public System.Collections.Generic.List<EditorClassInfo> Editors { get; } = new System.Collections.Generic.List<EditorClassInfo>();
	}
}

namespace DevExpress.XtraEditors.ViewInfo
{
	public class PopupContainerEditViewInfo { }
}

namespace DevExpress.XtraEditors.Drawing
{
	public class ButtonEditPainter { }
}

// Namespaces that the project imports without using a type from them.
namespace DevExpress.XtraEditors.Popup { internal static class NamespaceMarker { } }
namespace DevExpress.XtraEditors.DXErrorProvider { internal static class NamespaceMarker { } }
