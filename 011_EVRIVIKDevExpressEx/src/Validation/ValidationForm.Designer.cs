namespace EVRIVIK.DevExpressEx.Validation
{
    partial class ValidationForm
    {
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            DevExpress.XtraGrid.StyleFormatCondition styleFormatCondition1 = new DevExpress.XtraGrid.StyleFormatCondition();
            DevExpress.XtraGrid.StyleFormatCondition styleFormatCondition2 = new DevExpress.XtraGrid.StyleFormatCondition();
            DevExpress.XtraGrid.StyleFormatCondition styleFormatCondition3 = new DevExpress.XtraGrid.StyleFormatCondition();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ValidationForm));
            this.colSeverity = new DevExpress.XtraGrid.Columns.GridColumn();
            this.grdItems = new DevExpress.XtraGrid.GridControl();
            this.gridView1 = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.colSeverityIcon = new DevExpress.XtraGrid.Columns.GridColumn();
            this.imgEditIcon = new DevExpress.XtraEditors.Repository.RepositoryItemPictureEdit();
            this.colText = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colItems = new DevExpress.XtraGrid.Columns.GridColumn();
            this.memoEdit = new DevExpress.XtraEditors.Repository.RepositoryItemMemoEdit();
            this.colAccepted = new DevExpress.XtraGrid.Columns.GridColumn();
            this.imgEditCheck = new DevExpress.XtraEditors.Repository.RepositoryItemPictureEdit();
            this.txtEdit = new DevExpress.XtraEditors.Repository.RepositoryItemTextEdit();
            this.toolTipController1 = new DevExpress.Utils.ToolTipController(this.components);
            this.lbValidationTitle = new System.Windows.Forms.Label();
            this.lbValidationInstructions = new System.Windows.Forms.Label();
            this.cmdYes = new DevExpress.XtraEditors.SimpleButton();
            this.cmdNo = new DevExpress.XtraEditors.SimpleButton();
            ((System.ComponentModel.ISupportInitialize)(this.grdItems)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.imgEditIcon)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.memoEdit)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.imgEditCheck)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtEdit)).BeginInit();
            this.SuspendLayout();
            // 
            // colSeverity
            // 
            this.colSeverity.AppearanceCell.Options.UseTextOptions = true;
            this.colSeverity.AppearanceCell.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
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
            this.grdItems.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.grdItems.EmbeddedNavigator.Margin = new System.Windows.Forms.Padding(4);
            this.grdItems.EmbeddedNavigator.TextLocation = DevExpress.XtraEditors.NavigatorButtonsTextLocation.Center;
            this.grdItems.Location = new System.Drawing.Point(9, 140);
            this.grdItems.LookAndFeel.UseDefaultLookAndFeel = false;
            this.grdItems.MainView = this.gridView1;
            this.grdItems.Margin = new System.Windows.Forms.Padding(4);
            this.grdItems.Name = "grdItems";
            this.grdItems.RepositoryItems.AddRange(new DevExpress.XtraEditors.Repository.RepositoryItem[] {
            this.memoEdit,
            this.imgEditIcon,
            this.txtEdit,
            this.imgEditCheck});
            this.grdItems.Size = new System.Drawing.Size(764, 393);
            this.grdItems.TabIndex = 0;
            this.grdItems.ToolTipController = this.toolTipController1;
            this.grdItems.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.gridView1});
            // 
            // gridView1
            // 
            this.gridView1.Appearance.Row.Options.UseTextOptions = true;
            this.gridView1.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] {
            this.colSeverityIcon,
            this.colSeverity,
            this.colText,
            this.colItems,
            this.colAccepted});
            this.gridView1.CustomizationFormBounds = new System.Drawing.Rectangle(757, 397, 208, 168);
            styleFormatCondition1.Appearance.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
            styleFormatCondition1.Appearance.ForeColor = System.Drawing.Color.Red;
            styleFormatCondition1.Appearance.Options.UseFont = true;
            styleFormatCondition1.Appearance.Options.UseForeColor = true;
            styleFormatCondition1.Column = this.colSeverity;
            styleFormatCondition1.Condition = DevExpress.XtraGrid.FormatConditionEnum.Equal;
            styleFormatCondition1.Value1 = "Error";
            styleFormatCondition2.Appearance.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
            styleFormatCondition2.Appearance.ForeColor = System.Drawing.Color.Navy;
            styleFormatCondition2.Appearance.Options.UseFont = true;
            styleFormatCondition2.Appearance.Options.UseForeColor = true;
            styleFormatCondition2.Column = this.colSeverity;
            styleFormatCondition2.Value1 = "Issue";
            styleFormatCondition3.Appearance.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
            styleFormatCondition3.Appearance.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(128)))), ((int)(((byte)(0)))));
            styleFormatCondition3.Appearance.Options.UseFont = true;
            styleFormatCondition3.Appearance.Options.UseForeColor = true;
            styleFormatCondition3.Column = this.colSeverity;
            styleFormatCondition3.Value1 = "Warning";
            this.gridView1.FormatConditions.AddRange(new DevExpress.XtraGrid.StyleFormatCondition[] {
            styleFormatCondition1,
            styleFormatCondition2,
            styleFormatCondition3});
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
            this.gridView1.Click += new System.EventHandler(this.gridView1_Click);
            // 
            // colSeverityIcon
            // 
            this.colSeverityIcon.ColumnEdit = this.imgEditIcon;
            this.colSeverityIcon.FieldName = "SeverityImage";
            this.colSeverityIcon.ImageAlignment = System.Drawing.StringAlignment.Center;
            this.colSeverityIcon.Name = "colSeverityIcon";
            this.colSeverityIcon.OptionsColumn.AllowEdit = false;
            this.colSeverityIcon.OptionsColumn.AllowFocus = false;
            this.colSeverityIcon.OptionsColumn.AllowMove = false;
            this.colSeverityIcon.OptionsColumn.AllowSort = DevExpress.Utils.DefaultBoolean.True;
            this.colSeverityIcon.OptionsColumn.ShowInCustomizationForm = false;
            this.colSeverityIcon.Visible = true;
            this.colSeverityIcon.VisibleIndex = 0;
            this.colSeverityIcon.Width = 24;
            // 
            // imgEditIcon
            // 
            this.imgEditIcon.Name = "imgEditIcon";
            this.imgEditIcon.PictureAlignment = System.Drawing.ContentAlignment.TopCenter;
            // 
            // colText
            // 
            this.colText.AppearanceCell.Options.UseTextOptions = true;
            this.colText.AppearanceCell.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.colText.Caption = "Issue";
            this.colText.FieldName = "Text";
            this.colText.Name = "colText";
            this.colText.OptionsColumn.AllowEdit = false;
            this.colText.OptionsColumn.AllowMove = false;
            this.colText.OptionsColumn.AllowSort = DevExpress.Utils.DefaultBoolean.True;
            this.colText.OptionsColumn.ShowInCustomizationForm = false;
            this.colText.Visible = true;
            this.colText.VisibleIndex = 2;
            this.colText.Width = 406;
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
            this.colItems.Width = 190;
            // 
            // memoEdit
            // 
            this.memoEdit.Appearance.Options.UseTextOptions = true;
            this.memoEdit.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.memoEdit.Name = "memoEdit";
            // 
            // colAccepted
            // 
            this.colAccepted.Caption = "Accepted";
            this.colAccepted.ColumnEdit = this.imgEditCheck;
            this.colAccepted.FieldName = "AcceptanceImage";
            this.colAccepted.ImageAlignment = System.Drawing.StringAlignment.Center;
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
            this.txtEdit.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.txtEdit.AppearanceReadOnly.Options.UseTextOptions = true;
            this.txtEdit.AppearanceReadOnly.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.txtEdit.AppearanceReadOnly.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.txtEdit.AutoHeight = false;
            this.txtEdit.Name = "txtEdit";
            // 
            // toolTipController1
            // 
            this.toolTipController1.GetActiveObjectInfo += new DevExpress.Utils.ToolTipControllerGetActiveObjectInfoEventHandler(this.toolTipController1_GetActiveObjectInfo);
            // 
            // lbValidationTitle
            // 
            this.lbValidationTitle.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.lbValidationTitle.Font = new System.Drawing.Font("Arial", 12F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Italic))), System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbValidationTitle.Location = new System.Drawing.Point(11, 11);
            this.lbValidationTitle.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lbValidationTitle.Name = "lbValidationTitle";
            this.lbValidationTitle.Size = new System.Drawing.Size(761, 27);
            this.lbValidationTitle.TabIndex = 1;
            this.lbValidationTitle.Text = "There are warnings and errors!";
            // 
            // lbValidationInstructions
            // 
            this.lbValidationInstructions.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.lbValidationInstructions.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbValidationInstructions.Location = new System.Drawing.Point(9, 39);
            this.lbValidationInstructions.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lbValidationInstructions.Name = "lbValidationInstructions";
            this.lbValidationInstructions.Size = new System.Drawing.Size(763, 60);
            this.lbValidationInstructions.TabIndex = 2;
            this.lbValidationInstructions.Text = resources.GetString("lbValidationInstructions.Text");
            // 
            // cmdYes
            // 
            this.cmdYes.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.cmdYes.DialogResult = System.Windows.Forms.DialogResult.Yes;
            this.cmdYes.Location = new System.Drawing.Point(564, 103);
            this.cmdYes.Margin = new System.Windows.Forms.Padding(4);
            this.cmdYes.Name = "cmdYes";
            this.cmdYes.Size = new System.Drawing.Size(100, 28);
            this.cmdYes.TabIndex = 3;
            this.cmdYes.Text = "Yes";
            // 
            // cmdNo
            // 
            this.cmdNo.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.cmdNo.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cmdNo.Location = new System.Drawing.Point(672, 103);
            this.cmdNo.Margin = new System.Windows.Forms.Padding(4);
            this.cmdNo.Name = "cmdNo";
            this.cmdNo.Size = new System.Drawing.Size(100, 28);
            this.cmdNo.TabIndex = 4;
            this.cmdNo.Text = "No";
            // 
            // ValidationForm
            // 
            this.AcceptButton = this.cmdYes;
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.LightSteelBlue;
            this.CancelButton = this.cmdNo;
            this.ClientSize = new System.Drawing.Size(777, 548);
            this.Controls.Add(this.cmdNo);
            this.Controls.Add(this.cmdYes);
            this.Controls.Add(this.lbValidationInstructions);
            this.Controls.Add(this.lbValidationTitle);
            this.Controls.Add(this.grdItems);
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ValidationForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Validation";
            ((System.ComponentModel.ISupportInitialize)(this.grdItems)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.imgEditIcon)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.memoEdit)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.imgEditCheck)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtEdit)).EndInit();
            this.ResumeLayout(false);

        }
    }
}
