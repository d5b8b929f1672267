/*
 * Lays out added controls in a single row or column inside a non-wrapping flow panel. When a new
 * control would not fit, the oldest is disposed so the strip keeps showing the latest ones.
 * EndInit applies the settings through InitDirection, turning HMargin and VMargin into the flow
 * panel's padding and direction. AddControl then sizes each control from that padding, measures
 * the room left and adds it.
 */
#region Using directives

using System.ComponentModel;
using System.Windows.Forms;

#endregion

namespace EVRIVIK.GUI
{
	public class ScrollablePanel : UserControl, ISupportInitialize
	{
		private IContainer components;
		private FlowLayoutPanel fp;

		public ScrollablePanel()
		{
			// Set before InitializeComponent so that stretching children across the strip is on by
			// default.
			this.Fit = true;
			InitializeComponent();
		}

		#region Properties section
		[Category("Settings")]
		public System.Windows.Forms.FlowDirection FlowDirection { get; set; }

		[Category("Settings")]
		public int HMargin { get; set; }

		[Category("Settings")]
		public int VMargin { get; set; }

		[Category("Settings")]
		[DefaultValue(true)]
		public bool Fit { get; set; }

		[Category("Settings")]
		public int ChildrenPerPanel { get; set; }
		#endregion

		#region ISupportInitialize Members

		public void BeginInit()
		{
			
		}

		/// <summary>
		/// Settings take effect only here, so direction or margins changed afterwards need another
		/// EndInit call.
		/// </summary>
		public void EndInit()
		{
			this.InitDirection();
		}
		#endregion

		private void InitDirection()
		{
			Padding pad;
			pad = this.fp.Padding;
			pad.Left = this.HMargin;
			pad.Top = this.VMargin;
			this.fp.Padding = pad;

			this.fp.FlowDirection = this.FlowDirection;
			switch (this.fp.FlowDirection)
			{
				case FlowDirection.LeftToRight:
				case FlowDirection.RightToLeft:
					InitDirectionH();
					break;
				case FlowDirection.TopDown:
				case FlowDirection.BottomUp:
					InitDirectionV();
					break;
			}
		}

		/// <summary>
		/// For a row, the bottom padding mirrors the top and the right padding is dropped, since
		/// each child carries its own right-hand gap; InitDirectionV does the same sideways for a
		/// column.
		/// </summary>
		private void InitDirectionH()
		{
			Padding pad;
			pad = this.fp.Padding;
			pad.Right = 0;
			pad.Bottom = pad.Top;
			this.fp.Padding = pad;
		}

		private void InitDirectionV()
		{
			Padding pad;
			pad = this.fp.Padding;
			pad.Bottom = 0;
			pad.Right = pad.Left;
			this.fp.Padding = pad;
		}

		private void AdjustControlH(Control ctrl, out bool willFit)
		{
			// Usable width excludes only the left padding. Example: a width of 689 and HMargin 5
			// give 684; with ChildrenPerPanel 4 each child gets 684 / 4 - 5 = 166 pixels plus a 5
			// pixel right margin, taking 171 in all.
			int Width = this.fp.Width - this.fp.Padding.Left;
			if (this.Fit)
			{
				ctrl.Height = this.fp.Height - this.fp.Padding.Vertical;
			}
			if (this.ChildrenPerPanel > 0)
			{
				ctrl.Width = Width / this.ChildrenPerPanel - this.fp.Padding.Left;
			}
			Padding pad;
			pad = ctrl.Margin;
			if (this.Fit)
			{
				pad.Top = pad.Bottom = 0;
			}
			pad.Left = 0;
			pad.Right = this.fp.Padding.Left;
			ctrl.Margin = pad;
			int nft = Width;
			foreach (Control c in this.fp.Controls)
			{
				nft -= (c.Width + c.Margin.Horizontal);
			}
			// The room left after every existing child must exceed the new child's full width.
			// Continuing the example, two children leave 684 - 342 = 342, more than 171, so the
			// control fits.
			willFit  = (nft > (ctrl.Width + ctrl.Margin.Horizontal));
		}

		private void AdjustControlV(Control ctrl, out bool willFit)
		{
			int Height = this.fp.Height - this.fp.Padding.Top;
			if (this.Fit)
			{
				ctrl.Width = this.fp.Width - this.fp.Padding.Horizontal;
			}
			if (this.ChildrenPerPanel > 0)
			{
				ctrl.Height = Height / this.ChildrenPerPanel - this.fp.Padding.Top;
			}
			Padding pad;
			pad = ctrl.Margin;
			if (this.Fit)
			{
				pad.Left = pad.Right = 0;
			}
			pad.Top = 0;
			pad.Bottom = this.fp.Padding.Top;
			ctrl.Margin = pad;

			int nft = Height;
			foreach (Control c in this.fp.Controls)
			{
				nft -= (c.Height + c.Margin.Vertical);
			}
			willFit = (nft > (ctrl.Height + ctrl.Margin.Vertical));
		}

		public void AddControl(Control ctrl)
		{
			bool fits = false;
			switch (this.fp.FlowDirection)
			{
				case FlowDirection.LeftToRight:
				case FlowDirection.RightToLeft:
					AdjustControlH(ctrl, out fits);
					break;
				case FlowDirection.TopDown:
				case FlowDirection.BottomUp:
					AdjustControlV(ctrl, out fits);
					break;
			}
			using (new LockUpdate(this.fp))
			{
				// At most one control, the oldest, is removed and disposed per call, however far
				// short the room falls.
				if ((this.fp.Controls.Count > 0) && !fits)
				{
					Control first = this.fp.Controls[0];
					this.fp.Controls.RemoveAt(0);
					first.Dispose();
				}
				this.fp.Controls.Add(ctrl);
			}
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.fp = new System.Windows.Forms.FlowLayoutPanel();
			this.SuspendLayout();
			// 
			// fp
			// 
			this.fp.Dock = System.Windows.Forms.DockStyle.Fill;
			this.fp.Location = new System.Drawing.Point(0, 0);
			this.fp.Name = "fp";
			this.fp.Size = new System.Drawing.Size(689, 23);
			this.fp.TabIndex = 0;
			this.fp.WrapContents = false;
			// 
			// ScrollablePanel
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.fp);
			this.Name = "ScrollablePanel";
			this.Size = new System.Drawing.Size(689, 23);
			this.ResumeLayout(false);
		}
		#endregion
	}
}
