/*
 * Shows a modal dialog listing the ValidationEntry elements of an XML validation report and tells
 * the caller whether the user chose to continue. Validate builds the form, and Init wraps each
 * entry in an ErrorLine, decides whether continuing is possible at all and binds the list to the
 * grid. Grid columns read ErrorLine properties by name, so row icons and text are recomputed from
 * the XML on each access. Clicking a Click-here icon accepts that warning, and UpdateYesStatus
 * re-checks whether Yes may be pressed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using System.Windows.Forms;
using System.Xml;
using DevExpress.Utils;
using EVRIVIK;
using EVRIVIK.Common;
using EVRIVIK.GUI.DevExpressEx;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using DevExpress.XtraGrid.StyleFormatConditions;
using EVRIVIK.Reflection;
using EVRIVIK.Validation;



namespace EVRIVIK.GUI.DevExpressEx.Validation {
	internal class ValidationForm: Form {

        /// <summary>
        /// Static, so one value is shared by every ValidationForm; FormSkin reads and writes it.
        /// </summary>
        internal static string s_FormSkin  =  "";

		/// <summary>
		/// Read-only view of one ValidationEntry element that the grid binds to; only the accepted
		/// flag is held outside the XML.
		/// </summary>
		class ErrorLine {

			XmlElement m_Element;
			string m_Items;
			bool m_Accepted;

			public ErrorLine( XmlElement element ) {
				m_Element = element;

				// Child Item texts are joined by newlines, so Items "a" and "b" give "a\nb" in the
				// multi-line memo column; an entry with no Item children gives an empty string.
				XmlNodeList items = m_Element.SelectNodes( "./Item" );
				m_Items  =  "";
				foreach ( XmlElement item in items ) {
					if( m_Items.Length > 0 ) {
						m_Items  +=  "\n";
					}
					m_Items  +=  item.GetAttribute( "text" );
				}
			}

			public IssueSeverity Severity {
				get{ return (IssueSeverity)((ValueAssistant)StringValue.Get( m_Element.GetAttribute("severity") )).ToEnum( typeof( IssueSeverity ) ); }
			}


			public bool CanContinue     {
				get { return (bool)(ValueAssistant)StringValue.Get( m_Element.GetAttribute("canContinue") ); }
			}

			/// <summary>
			/// Issue entries and entries that cannot continue never need acceptance; otherwise the
			/// acceptanceRequired attribute decides.
			/// </summary>
			public bool AcceptanceRequired {
				get {
					if( Severity == IssueSeverity.Issue || ! CanContinue ) {
						return false;
					}

					return (bool)(ValueAssistant)StringValue.Get( m_Element.GetAttribute("acceptanceRequired") );
				}
			}


			/// <summary>
			/// Lines that need no acceptance count as accepted, so they never hold back Yes; the
			/// others start unaccepted until clicked.
			/// </summary>
			public bool Accepted {
				get {
					if( ! AcceptanceRequired ) {
						return true;
					}

					return m_Accepted;
				}
				set  { m_Accepted  =  value; }
			}



			public string Text {
				get {
					return m_Element.GetAttribute( "text" );
				}
			}

			public string Items {
				get {
					return m_Items;
				}
			}

			public string SeverityText {
				get {
					return Severity.ToString();
				}
			}

			public Image SeverityImage {
				get {
					switch( Severity ) {
					case IssueSeverity.Error:
					case IssueSeverity.Issue:
						return Image.FromStream( ResourceStream.ReadResourceStream( this, "error.png" ) );
					case IssueSeverity.Warning:
						return Image.FromStream( ResourceStream.ReadResourceStream( this, "warning.png" ) );

					case IssueSeverity.Information:
						return Image.FromStream( ResourceStream.ReadResourceStream( this, "about.png" ) );

					default:
						return new Bitmap( 1, 1 );
					}
				}
			}

			public Image AcceptanceImage {
				get {
					if( ! AcceptanceRequired ) {
						return new Bitmap( 1, 1 );
					}
					else {
						string iconName = Accepted ? "Optional.png" : "Click_here.gif";
						return Image.FromStream( ResourceStream.ReadResourceStream( this, iconName ) );
					}
				}
			}
		}

		IContainer components;
		DevExpress.XtraGrid.GridControl grdItems;
		DevExpress.XtraGrid.Views.Grid.GridView gridView1;
		Label lbValidationTitle;
		Label lbValidationInstructions;
		DevExpress.XtraEditors.SimpleButton cmdYes;
		DevExpress.XtraEditors.SimpleButton cmdNo;
		GridColumn colSeverityIcon;
		GridColumn colText;
		GridColumn colItems;
		GridColumn colAccepted;
		RepositoryItemMemoEdit memoEdit;
		RepositoryItemPictureEdit imgEditIcon;
		RepositoryItemTextEdit txtEdit;
		ToolTipController toolTipController1;
		RepositoryItemPictureEdit imgEditCheck;
		GridColumn colSeverity;

		/// <summary>
		/// Kept in document order; the grid disallows sorting, filtering and grouping, so a row
		/// handle is also an index into this list.
		/// </summary>
		readonly List<ErrorLine> m_ErrorItems = new List<ErrorLine>();

		public ValidationForm() {
			InitializeComponent();

			MinimumSize = Size;
		}

        /// <summary>
        /// The global skin name of the to be used by the Validation form. When empty - 
        /// the skin of the parent form is checked.
        /// </summary>
        public static string FormSkin {
            get {
                return s_FormSkin;
            }
            set {
                s_FormSkin = value;
            }
        }

        void ValidationForm_Load( object sender, System.EventArgs e ) {
            // Without an owner, the designer colors and default skins stay; an explicit FormSkin
            // wins over the owner's discovered skin.
            if( Owner != null ) {
                BackColor  =  Owner.BackColor;

                string formSkin = s_FormSkin;
                if( formSkin.IsNullOrEmpty() ) {
                    formSkin = DevExpressEx.Skin.DiscoverSkin( Owner ) ;
                }
                if( formSkin.IsNotEmpty() ) {
                    DevExpressEx.Skin.ApplySkin( grdItems, formSkin );
                    DevExpressEx.Skin.ApplySkin( cmdYes, formSkin );
                    DevExpressEx.Skin.ApplySkin( cmdNo, formSkin );
                }
            }
        }

		/// <summary>
		/// Returns true without showing anything when there is no report or no ValidationEntry at
		/// any depth; otherwise true only if cmdYes closes the dialog, since No, Close and the
		/// close box give Cancel.
		/// </summary>
		public static bool Validate( XmlDocument xmlReport, Form parent = null ) {
			if( xmlReport == null )
				return true;
			if( xmlReport.SelectNodes( "//ValidationEntry" ).Count == 0 )
				return true;

			using( ValidationForm frm = new ValidationForm() ) {
				// With no parent, the active form becomes the owner, which ValidationForm_Load
				// uses for back color and skin.
				frm.Owner  =  parent ?? Form.ActiveForm;
				frm.Init( xmlReport );

				return ( frm.ShowDialog() == DialogResult.Yes );
			}
		}


		void Init( XmlDocument xmlReport ) {
			// Example: a single Warning with canContinue true under a root whose canContinue is
			// false still ends with cont false, so only Close is offered.
			bool cont = true;
			bool hasIssues = false;

			XmlElement rootNode = xmlReport.DocumentElement;
			foreach( XmlNode node in rootNode.SelectNodes( "./ValidationEntry" ) ) {
				var errorLine = new ErrorLine( (XmlElement)node );
				m_ErrorItems.Add( errorLine );

				if( ! errorLine.CanContinue ) {
					cont = false;
				}

				if( errorLine.Severity == IssueSeverity.Issue || errorLine.Severity == IssueSeverity.Error ) {
					hasIssues = true;
				}
			}

			// Any Issue or Error entry blocks continuing, whatever the canContinue attributes say.
			if( hasIssues ) {
				cont = false;
			}

			// The root canContinue attribute is read only when no entry has already ruled out
			// continuing.
			if( cont ) {
				cont = (bool)(ValueAssistant)StringValue.Get( rootNode.GetAttribute( "canContinue" ) );
			}

			// When continuing is impossible, acceptance is pointless: the column and Yes are
			// hidden, and No becomes the default Close button.
			if( ! cont ) {
				colAccepted.Visible  =  false;
				cmdYes.Visible  =  false;
				cmdNo.Text  =  "Close";
				AcceptButton  =  cmdNo;
				lbValidationInstructions.Text  =  "Please review items in the list below and correct errors before you can continue to the next step.";
			}
			if( hasIssues ) {
				lbValidationTitle.Text  =  "There are warnings and errors!";
			}
			else {
				lbValidationTitle.Text  =  "There are warnings!";
			}

			grdItems.DataSource  =  m_ErrorItems;
			UpdateYesStatus();
		}

		void UpdateYesStatus() {
			bool valid = true;
			// Yes is enabled only when every line is Accepted; an empty list leaves it enabled.
			foreach( ErrorLine errorLine in m_ErrorItems ) {
				if( errorLine.Accepted == false ) {
					valid = false;
					break;
				}
			}

			cmdYes.Enabled  =  valid;
		}

		void toolTipController1_GetActiveObjectInfo( object sender, ToolTipControllerGetActiveObjectInfoEventArgs e ) {
			if( e.SelectedControl == grdItems ) {
				GridHitInfo info = gridView1.CalcHitInfo( e.ControlMousePosition );
				// Tooltips appear only over Accepted-column cells of lines needing acceptance, and
				// their text follows the accepted state.
				if( info.InRowCell && info.Column.Name == colAccepted.Name && info.RowHandle != -1 ) {
					ErrorLine line = m_ErrorItems[info.RowHandle];
					if( line.AcceptanceRequired ) {
						string message = line.Accepted ? "The warning has been accepted" : "Click on this image to accept the warning";
						e.Info = new ToolTipControlInfo( info.Column, message );
					}
					else {
						e.Info = null;
					}
				}
			}

		}

		void gridView1_Click( object sender, System.EventArgs e ) {
			Point point = Control.MousePosition;
			point  =  grdItems.PointToClient( point );
			GridHitInfo info = gridView1.CalcHitInfo( point );

			// Acceptance is one-way: clicking an already accepted or non-required line does
			// nothing.
			if( info.InRowCell && info.Column.Name  ==  colAccepted.Name ) {
				ErrorLine line = m_ErrorItems[info.RowHandle];
				if( line.AcceptanceRequired && ! line.Accepted ) {
					line.Accepted  =  true;
					// Both calls redraw the cell so the Click-here icon changes to the accepted
					// icon at once; Yes is then re-evaluated.
					gridView1.InvalidateHitObject(info);
					gridView1.RefreshRowCell( info.RowHandle, info.Column );

					UpdateYesStatus();
				}
			}
		}

		protected override void Dispose( bool disposing ) {
			if( disposing && components != null ) {
				components.Dispose();
			}

			base.Dispose( disposing );
		}

		/// <summary>
		/// Each column's FieldName names an ErrorLine property, and three format conditions color
		/// the Severity text for Error, Issue and Warning, so renaming either side breaks the
		/// display.
		/// </summary>
		void InitializeComponent() {
			this.components = new Container();
			DevExpress.XtraGrid.StyleFormatCondition styleFormatCondition1 = new DevExpress.XtraGrid.StyleFormatCondition();
			DevExpress.XtraGrid.StyleFormatCondition styleFormatCondition2 = new DevExpress.XtraGrid.StyleFormatCondition();
			DevExpress.XtraGrid.StyleFormatCondition styleFormatCondition3 = new DevExpress.XtraGrid.StyleFormatCondition();
			ComponentResourceManager resources = new ComponentResourceManager( typeof( ValidationForm ) );
			this.colSeverity = new GridColumn();
			this.grdItems = new DevExpress.XtraGrid.GridControl();
			this.gridView1 = new DevExpress.XtraGrid.Views.Grid.GridView();
			this.colSeverityIcon = new GridColumn();
			this.imgEditIcon = new RepositoryItemPictureEdit();
			this.colText = new GridColumn();
			this.colItems = new GridColumn();
			this.memoEdit = new RepositoryItemMemoEdit();
			this.colAccepted = new GridColumn();
			this.imgEditCheck = new RepositoryItemPictureEdit();
			this.txtEdit = new RepositoryItemTextEdit();
			this.toolTipController1 = new ToolTipController( this.components );
			this.lbValidationTitle = new Label();
			this.lbValidationInstructions = new Label();
			this.cmdYes = new DevExpress.XtraEditors.SimpleButton();
			this.cmdNo = new DevExpress.XtraEditors.SimpleButton();
			((ISupportInitialize)(this.grdItems)).BeginInit();
			((ISupportInitialize)(this.gridView1)).BeginInit();
			((ISupportInitialize)(this.imgEditIcon)).BeginInit();
			((ISupportInitialize)(this.memoEdit)).BeginInit();
			((ISupportInitialize)(this.imgEditCheck)).BeginInit();
			((ISupportInitialize)(this.txtEdit)).BeginInit();
			this.SuspendLayout();
			//
			// colSeverity
			//
			this.colSeverity.AppearanceCell.Options.UseTextOptions = true;
			this.colSeverity.AppearanceCell.TextOptions.VAlignment = VertAlignment.Top;
			this.colSeverity.Caption = "Severity";
			this.colSeverity.FieldName = "SeverityText";
			this.colSeverity.Name = "colSeverity";
			this.colSeverity.OptionsColumn.AllowEdit = false;
			this.colSeverity.OptionsColumn.AllowMove = false;
			this.colSeverity.OptionsColumn.ShowInCustomizationForm = false;
			this.colSeverity.OptionsFilter.AllowAutoFilter = false;
			this.colSeverity.Visible = true;
			this.colSeverity.VisibleIndex = 1;
			this.colSeverity.Width = 84;
			//
			// grdItems
			//
			this.grdItems.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.grdItems.EmbeddedNavigator.Margin = new Padding( 4 );
			this.grdItems.EmbeddedNavigator.TextLocation = DevExpress.XtraEditors.NavigatorButtonsTextLocation.Center;
			this.grdItems.Location = new Point( 9, 140 );
			this.grdItems.LookAndFeel.UseDefaultLookAndFeel = false;
			this.grdItems.MainView = this.gridView1;
			this.grdItems.Margin = new Padding( 4 );
			this.grdItems.Name = "grdItems";
			this.grdItems.RepositoryItems.AddRange( new RepositoryItem[] {
				this.memoEdit,
				this.imgEditIcon,
				this.txtEdit,
				this.imgEditCheck} );
			this.grdItems.Size = new Size( 779, 412 );
			this.grdItems.TabIndex = 0;
			this.grdItems.ToolTipController = this.toolTipController1;
			this.grdItems.ViewCollection.AddRange( new BaseView[] {
				this.gridView1} );
			//
			// gridView1
			//
			this.gridView1.Appearance.Row.Options.UseTextOptions = true;
			this.gridView1.Columns.AddRange( new GridColumn[] {
				this.colSeverityIcon,
				this.colSeverity,
				this.colText,
				this.colItems,
				this.colAccepted} );
			this.gridView1.CustomizationFormBounds = new Rectangle( 757, 397, 208, 168 );
			styleFormatCondition1.Appearance.Font = new Font( "Tahoma", 8.25F, FontStyle.Bold );
			styleFormatCondition1.Appearance.ForeColor = Color.Red;
			styleFormatCondition1.Appearance.Options.UseFont = true;
			styleFormatCondition1.Appearance.Options.UseForeColor = true;
			styleFormatCondition1.Column = this.colSeverity;
			styleFormatCondition1.Condition = DevExpress.XtraGrid.FormatConditionEnum.Equal;
			styleFormatCondition1.Value1 = "Error";
			styleFormatCondition2.Appearance.Font = new Font( "Tahoma", 8.25F, FontStyle.Bold );
			styleFormatCondition2.Appearance.ForeColor = Color.Navy;
			styleFormatCondition2.Appearance.Options.UseFont = true;
			styleFormatCondition2.Appearance.Options.UseForeColor = true;
			styleFormatCondition2.Column = this.colSeverity;
			styleFormatCondition2.Value1 = "Issue";
			styleFormatCondition3.Appearance.Font = new Font( "Tahoma", 8.25F, FontStyle.Bold );
			styleFormatCondition3.Appearance.ForeColor = Color.FromArgb( 255, 128, 0 );
			styleFormatCondition3.Appearance.Options.UseFont = true;
			styleFormatCondition3.Appearance.Options.UseForeColor = true;
			styleFormatCondition3.Column = this.colSeverity;
			styleFormatCondition3.Value1 = "Warning";
			this.gridView1.FormatConditions.AddRange( new DevExpress.XtraGrid.StyleFormatCondition[] {
				styleFormatCondition1,
				styleFormatCondition2,
				styleFormatCondition3} );
			this.gridView1.GridControl = this.grdItems;
			this.gridView1.Name = "gridView1";
			this.gridView1.OptionsBehavior.Editable = false;
			this.gridView1.OptionsCustomization.AllowColumnMoving = false;
			this.gridView1.OptionsCustomization.AllowFilter = false;
			this.gridView1.OptionsCustomization.AllowGroup = false;
			this.gridView1.OptionsCustomization.AllowSort = false;
			this.gridView1.OptionsMenu.EnableColumnMenu = false;
			this.gridView1.OptionsSelection.EnableAppearanceFocusedCell = false;
			this.gridView1.OptionsSelection.EnableAppearanceFocusedRow = false;
			this.gridView1.OptionsView.RowAutoHeight = true;
			this.gridView1.OptionsView.ShowGroupPanel = false;
			this.gridView1.OptionsView.ShowIndicator = false;
			this.gridView1.Click += new EventHandler( this.gridView1_Click );
			//
			// colSeverityIcon
			//
			this.colSeverityIcon.ColumnEdit = this.imgEditIcon;
			this.colSeverityIcon.FieldName = "SeverityImage";
			this.colSeverityIcon.ImageAlignment = StringAlignment.Center;
			this.colSeverityIcon.Name = "colSeverityIcon";
			this.colSeverityIcon.OptionsColumn.AllowEdit = false;
			this.colSeverityIcon.OptionsColumn.AllowFocus = false;
			this.colSeverityIcon.OptionsColumn.AllowMove = false;
			this.colSeverityIcon.OptionsColumn.AllowSort = DefaultBoolean.False;
			this.colSeverityIcon.OptionsColumn.ShowInCustomizationForm = false;
			this.colSeverityIcon.Visible = true;
			this.colSeverityIcon.VisibleIndex = 0;
			this.colSeverityIcon.Width = 24;
			//
			// imgEditIcon
			//
			this.imgEditIcon.Name = "imgEditIcon";
			this.imgEditIcon.PictureAlignment = ContentAlignment.TopCenter;
			//
			// colText
			//
			this.colText.AppearanceCell.Options.UseTextOptions = true;
			this.colText.AppearanceCell.TextOptions.VAlignment = VertAlignment.Top;
			this.colText.Caption = "Issue";
			this.colText.FieldName = "Text";
			this.colText.Name = "colText";
			this.colText.OptionsColumn.AllowEdit = false;
			this.colText.OptionsColumn.AllowMove = false;
			this.colText.OptionsColumn.AllowSort = DefaultBoolean.False;
			this.colText.OptionsColumn.ShowInCustomizationForm = false;
			this.colText.Visible = true;
			this.colText.VisibleIndex = 2;
			this.colText.Width = 300;
			//
			// colItems
			//
			this.colItems.Caption = "Items";
			this.colItems.ColumnEdit = this.memoEdit;
			this.colItems.FieldName = "Items";
			this.colItems.Name = "colItems";
			this.colItems.OptionsColumn.AllowEdit = false;
			this.colItems.Visible = true;
			this.colItems.VisibleIndex = 3;
			this.colItems.Width = 300;
			//
			// memoEdit
			//
			this.memoEdit.Appearance.Options.UseTextOptions = true;
			this.memoEdit.Appearance.TextOptions.VAlignment = VertAlignment.Top;
			this.memoEdit.Name = "memoEdit";
			//
			// colAccepted
			//
			this.colAccepted.Caption = "Accepted";
			this.colAccepted.ColumnEdit = this.imgEditCheck;
			this.colAccepted.FieldName = "AcceptanceImage";
			this.colAccepted.ImageAlignment = StringAlignment.Center;
			this.colAccepted.Name = "colAccepted";
			this.colAccepted.Visible = true;
			this.colAccepted.VisibleIndex = 4;
			this.colAccepted.Width = 86;
			//
			// imgEditCheck
			//
			this.imgEditCheck.Name = "imgEditCheck";
			//
			// txtEdit
			//
			this.txtEdit.Appearance.Options.UseTextOptions = true;
			this.txtEdit.Appearance.TextOptions.VAlignment = VertAlignment.Top;
			this.txtEdit.AppearanceReadOnly.Options.UseTextOptions = true;
			this.txtEdit.AppearanceReadOnly.TextOptions.HAlignment = HorzAlignment.Near;
			this.txtEdit.AppearanceReadOnly.TextOptions.VAlignment = VertAlignment.Top;
			this.txtEdit.AutoHeight = false;
			this.txtEdit.Name = "txtEdit";
			//
			// toolTipController1
			//
			this.toolTipController1.GetActiveObjectInfo += new ToolTipControllerGetActiveObjectInfoEventHandler( this.toolTipController1_GetActiveObjectInfo );
			//
			// lbValidationTitle
			//
			this.lbValidationTitle.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.lbValidationTitle.Font = new Font( "Arial", 12F, FontStyle.Bold | FontStyle.Italic, GraphicsUnit.Point, ((byte)(0)) );
			this.lbValidationTitle.Location = new Point( 11, 11 );
			this.lbValidationTitle.Margin = new Padding( 4, 0, 4, 0 );
			this.lbValidationTitle.Name = "lbValidationTitle";
			this.lbValidationTitle.Size = new Size( 776, 27 );
			this.lbValidationTitle.TabIndex = 1;
			this.lbValidationTitle.Text = "There are warnings and errors!";
			//
			// lbValidationInstructions
			//
			this.lbValidationInstructions.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.lbValidationInstructions.Font = new Font( "Arial", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)) );
			this.lbValidationInstructions.Location = new Point( 9, 39 );
			this.lbValidationInstructions.Margin = new Padding( 4, 0, 4, 0 );
			this.lbValidationInstructions.Name = "lbValidationInstructions";
			this.lbValidationInstructions.Size = new Size( 778, 60 );
			this.lbValidationInstructions.TabIndex = 2;
			this.lbValidationInstructions.Text = "Please review items in the list and click ‘Yes’ if you are OK continuing to the next step.\nThe ‘Yes’ button is disabled if there are warnings that require special attention - please acknowledge them by clicking ‘Click Here’ icon next to the issue";
			//
			// cmdYes
			//
			this.cmdYes.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			this.cmdYes.DialogResult = DialogResult.Yes;
			this.cmdYes.Location = new Point( 579, 103 );
			this.cmdYes.Margin = new Padding( 4 );
			this.cmdYes.Name = "cmdYes";
			this.cmdYes.Size = new Size( 100, 28 );
			this.cmdYes.TabIndex = 3;
			this.cmdYes.Text = "Yes";
			//
			// cmdNo
			//
			this.cmdNo.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			this.cmdNo.DialogResult = DialogResult.Cancel;
			this.cmdNo.Location = new Point( 687, 103 );
			this.cmdNo.Margin = new Padding( 4 );
			this.cmdNo.Name = "cmdNo";
			this.cmdNo.Size = new Size( 100, 28 );
			this.cmdNo.TabIndex = 4;
			this.cmdNo.Text = "No";
			//
			// ValidationForm
			//
			this.AcceptButton = this.cmdYes;
			this.AutoScaleMode = AutoScaleMode.None;
			this.BackColor = Color.LightSteelBlue;
			this.CancelButton = this.cmdNo;
			this.ClientSize = new Size( 792, 567 );
			this.Controls.Add( this.cmdNo );
			this.Controls.Add( this.cmdYes );
			this.Controls.Add( this.lbValidationInstructions );
			this.Controls.Add( this.lbValidationTitle );
			this.Controls.Add( this.grdItems );
			this.Margin = new Padding( 4 );
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ValidationForm";
			this.ShowInTaskbar = false;
			this.SizeGripStyle = SizeGripStyle.Show;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Validation";
			this.Load += new EventHandler( this.ValidationForm_Load );
			((ISupportInitialize)(this.grdItems)).EndInit();
			((ISupportInitialize)(this.gridView1)).EndInit();
			((ISupportInitialize)(this.imgEditIcon)).EndInit();
			((ISupportInitialize)(this.memoEdit)).EndInit();
			((ISupportInitialize)(this.imgEditCheck)).EndInit();
			((ISupportInitialize)(this.txtEdit)).EndInit();
			this.ResumeLayout( false );
		}
	}
}
