/*
 * Adds a popup container editor whose popup can be placed against chosen reference controls, not
 * only below the edit. The repository item holds the placement settings and registers the editor
 * with the DevExpress editor registry. The edit reads those settings when the base class asks it
 * for the popup bounds. It realigns the default popup rectangle horizontally and vertically,
 * offsets it by the shift, then pushes it back inside the chosen fitting area.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Popup;
using DevExpress.XtraEditors.Registrator;
using DevExpress.XtraEditors.Repository;

namespace EVRIVIK.GUI.DevExpressEx
{
	[UserRepositoryItem("PopupContainerEditWithAlignment")]
	public class RepositoryItemPopupContainerEditWithAlignment
		: RepositoryItemPopupContainerEdit
	{
		public enum HAlignment
		{
			Left = 0,
			Right = 1,
			Center = 2,
			Full = 3
		}

		public enum VAlignment
		{
			Top = 0,
			Bottom = 1,
			Middle = 2,
			Full = 3
		}

		public enum FitIn
		{
			None = 0,
			Parent = 1,
			Form = 2,
			Screen = 3
		}

		public const string EditName = "PopupContainerEditWithAlignment";

		/// <summary>
		/// When left null, PopupElementH and PopupElementV fall back to OwnerEdit, the edit using
		/// this item.
		/// </summary>
		private Control m_PopupElementH = null;
		private Control m_PopupElementV = null;
		/// <summary>
		/// Left and Bottom are the cases where the alignment helpers keep the base rectangle
		/// unchanged, provided the reference element is the edit itself.
		/// </summary>
		private HAlignment m_HorizontalAlignment = 0;
		private VAlignment m_VerticalAlignment = VAlignment.Bottom;
		private Point m_PopupShift = new Point(0, 0);
		private Size m_PopupPadding = new Size(0, 0);
		/// <summary>
		/// Screen clamps to SystemInformation.VirtualScreen, the bounds that span all monitors.
		/// </summary>
		private FitIn m_FitInRule = FitIn.Screen;

		static RepositoryItemPopupContainerEditWithAlignment() { Register(); }
		/// <summary>
		/// Adds the editor under EditName, pairing the edit, this item, the view-info type and a
		/// button painter. Both static constructors call it, so the registration is in place once
		/// either class is touched.
		/// </summary>
		public static void Register()
		{
			EditorRegistrationInfo.Default.Editors.Add(new EditorClassInfo(EditName,
				typeof(PopupContainerEditWithAlignment), typeof(RepositoryItemPopupContainerEditWithAlignment),
				typeof(DevExpress.XtraEditors.ViewInfo.PopupContainerEditViewInfo),
				new DevExpress.XtraEditors.Drawing.ButtonEditPainter(), true, null));
		}

		public override string EditorTypeName { get { return EditName; } }

		[Category("Popup Alignment")]
		public Control PopupElementH
		{
			get
			{
				if(m_PopupElementH != null) return m_PopupElementH;
				return OwnerEdit;
			}
			set { m_PopupElementH = value; }
		}
		[Category("Popup Alignment")]
		public Control PopupElementV
		{
			get
			{
				if (m_PopupElementV != null) return m_PopupElementV;
				return OwnerEdit;
			}
			set { m_PopupElementV = value; }
		}
		[Category("Popup Alignment")]
		public HAlignment HorizontalAlignment
		{
			get { return m_HorizontalAlignment; }
			set { m_HorizontalAlignment = value; }
		}
		[Category("Popup Alignment")]
		public VAlignment VerticalAlignment
		{
			get { return m_VerticalAlignment; }
			set { m_VerticalAlignment = value; }
		}
		[Category("Popup Alignment")]
		public Point PopupShift
		{
			get { return m_PopupShift; }
			set { m_PopupShift = value; }
		}
		[Category("Popup Alignment")]
		public Size PopupPadding
		{
			get { return m_PopupPadding; }
			set { m_PopupPadding = value; }
		}
		[Category("Popup Alignment")]
		public FitIn FitInRule
		{
			get { return m_FitInRule; }
			set { m_FitInRule = value; }
		}
	}

	public class PopupContainerEditWithAlignment : PopupContainerEdit
	{
		static PopupContainerEditWithAlignment() { RepositoryItemPopupContainerEditWithAlignment.Register(); }

		/// <summary>
		/// Must equal RepositoryItemPopupContainerEditWithAlignment.EditName so the editor finds
		/// its registered repository item type.
		/// </summary>
		public override string EditorTypeName { get { return "PopupContainerEditWithAlignment"; } }

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public new RepositoryItemPopupContainerEditWithAlignment Properties { get { return base.Properties as RepositoryItemPopupContainerEditWithAlignment; } }

		/// <summary>
		/// Works in screen coordinates. For a 300-wide popup at x 900 and a fit area ending at
		/// 1024, the right overflow of 176 moves it to x 724. The left check runs afterwards, so a
		/// popup wider than the area ends up pinned to the area's left edge.
		/// </summary>
		protected override Rectangle CalcPopupFormBounds(Size size)
		{
			Rectangle rc = base.CalcPopupFormBounds(size);
			int x, y, w, h;
			HorizontalAlignment(rc, out x, out w);
			VerticalAlignment(rc, out y, out h);
			rc = new Rectangle(x, y, w, h);
			rc.Offset(Properties.PopupShift);

			if (Properties.FitInRule != RepositoryItemPopupContainerEditWithAlignment.FitIn.None)
			{
				Rectangle rcFit = new Rectangle();
				switch (Properties.FitInRule)
				{
					case RepositoryItemPopupContainerEditWithAlignment.FitIn.Parent:
						rcFit = GetPopupElementClientRectangle(Parent);
						break;
					case RepositoryItemPopupContainerEditWithAlignment.FitIn.Form:
						rcFit = GetPopupElementClientRectangle(FindForm());
						break;
					case RepositoryItemPopupContainerEditWithAlignment.FitIn.Screen:
						rcFit = SystemInformation.VirtualScreen;
						break;
				}
				if (rc.Right > rcFit.Right) rc.X -= rc.Right - rcFit.Right;
				if (rc.Left < rcFit.Left) rc.X = rcFit.Left;
				if (rc.Bottom > rcFit.Bottom) rc.Y -= rc.Bottom - rcFit.Bottom;
				if (rc.Top < rcFit.Top) rc.Y = rcFit.Top;
			}

			return rc;
		}

		/// <summary>
		/// Returns screen coordinates: a form's client area, or any other control's bounds mapped
		/// through its parent.
		/// </summary>
		private Rectangle GetPopupElementClientRectangle(Control ctrl)
		{
			Rectangle rc;
			if (ctrl is Form) rc = ctrl.RectangleToScreen(ctrl.ClientRectangle);
			else rc = ctrl.Parent.RectangleToScreen(ctrl.Bounds);
			return rc;
		}

		/// <summary>
		/// Keeps the base left edge and width for Left when the reference is the edit itself.
		/// Center example: reference left 100, width 200 and popup width 80 give x = 100 + 100 - 40
		/// = 160. Full stretches the popup across the reference, minus PopupPadding.Width on each
		/// side.
		/// </summary>
		private void HorizontalAlignment(Rectangle rcDefault, out int x, out int w)
		{
			x = rcDefault.Left;
			w = rcDefault.Width;
			if (Properties.PopupElementH == this
				&& Properties.HorizontalAlignment == 
				RepositoryItemPopupContainerEditWithAlignment.HAlignment.Left) return;
			Rectangle rc = GetPopupElementClientRectangle(Properties.PopupElementH);
			switch (Properties.HorizontalAlignment)
			{
				case RepositoryItemPopupContainerEditWithAlignment.HAlignment.Left:
					x = rc.Left;
					break;
				case RepositoryItemPopupContainerEditWithAlignment.HAlignment.Right:
					x = rc.Right - w;
					break;
				case RepositoryItemPopupContainerEditWithAlignment.HAlignment.Center:
					x = rc.Left + rc.Width / 2 - w / 2;
					break;
				case RepositoryItemPopupContainerEditWithAlignment.HAlignment.Full:
					w = rc.Width - 2 * Properties.PopupPadding.Width;
					x = rc.Left + Properties.PopupPadding.Width;
					break;
			}
		}

		/// <summary>
		/// Top puts the popup just above the reference and Bottom just below it. Middle centres it,
		/// and Full spans the reference height minus PopupPadding.Height at top and bottom.
		/// </summary>
		private void VerticalAlignment(Rectangle rcDefault, out int y, out int h)
		{
			y = rcDefault.Top;
			h = rcDefault.Height;
			if (Properties.PopupElementV == this
				&& Properties.VerticalAlignment ==
				RepositoryItemPopupContainerEditWithAlignment.VAlignment.Bottom) return;
			Rectangle rc = GetPopupElementClientRectangle(Properties.PopupElementV);
			switch (Properties.VerticalAlignment)
			{
				case RepositoryItemPopupContainerEditWithAlignment.VAlignment.Top:
					y = rc.Top - h;
					break;
				case RepositoryItemPopupContainerEditWithAlignment.VAlignment.Bottom:
					y = rc.Bottom;
					break;
				case RepositoryItemPopupContainerEditWithAlignment.VAlignment.Middle:
					y = rc.Top + rc.Height / 2 - h / 2;
					break;
				case RepositoryItemPopupContainerEditWithAlignment.VAlignment.Full:
					h = rc.Height - 2 * Properties.PopupPadding.Height;
					y = rc.Top + Properties.PopupPadding.Height;
					break;
			}
		}
	}
}
