namespace DaltaLio.UI
{
    using DevExpress.Data;
    using DevExpress.Utils;
    using DevExpress.XtraEditors.Controls;
    using DevExpress.XtraEditors.DXErrorProvider;
    using DevExpress.XtraEditors.Repository;
    using DevExpress.XtraEditors.ViewInfo;
    using DevExpress.XtraGrid;
    using DevExpress.XtraGrid.Columns;
    using DevExpress.XtraGrid.Drawing;
    using DevExpress.XtraGrid.Registrator;
    using DevExpress.XtraGrid.Views.Base;
    using DevExpress.XtraGrid.Views.Base.Handler;
    using DevExpress.XtraGrid.Views.Grid;
    using DevExpress.XtraGrid.Views.Grid.Drawing;
    using DevExpress.XtraGrid.Views.Grid.Handler;
    using DevExpress.XtraGrid.Views.Grid.ViewInfo;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Runtime.CompilerServices;
    using System.Windows.Forms;

    public partial class ProfileMappingList
    {
        /// <summary> 
        /// Variabile di progettazione necessaria.
        /// </summary>
        private IContainer components = null;

        /// <summary> 
        /// Liberare le risorse in uso.
        /// </summary>
        /// <param name="disposing">ha valore true se le risorse gestite devono essere eliminate, false in caso contrario.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Codice generato da Progettazione componenti

        /// <summary> 
        /// Metodo necessario per il supporto della finestra di progettazione. Non modificare
        /// il contenuto del metodo con l'editor di codice.
        /// </summary>
        private void InitializeComponent()
        {
            GridLevelNode gridLevelNode = new GridLevelNode();
            this.grdProfiles = new GridControl();
            this.gridView1 = new GridView();
            this.fdCheck = new GridColumn();
            this.chbUse = new RepositoryItemCheckEdit();
            this.fdName = new GridColumn();
            this.fdLastExecutionTime = new GridColumn();
            this.fdLastSaveTime = new GridColumn();
            this.fdCreationTime = new GridColumn();
            this.fdDescription = new GridColumn();
            this.fdMappingName = new GridColumn();
            ((ISupportInitialize)this.grdProfiles).BeginInit();
            ((ISupportInitialize)this.gridView1).BeginInit();
            ((ISupportInitialize)this.chbUse).BeginInit();
            base.SuspendLayout();
            this.grdProfiles.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top | AnchorStyles.Bottom;
            this.grdProfiles.EmbeddedNavigator.Margin = new Padding(4);
            gridLevelNode.RelationName = "Level1";
            this.grdProfiles.LevelTree.Nodes.AddRange(new GridLevelNode[] { gridLevelNode });
            this.grdProfiles.Location = new System.Drawing.Point(0, 0);
            this.grdProfiles.LookAndFeel.SkinName = "Blue";
            this.grdProfiles.LookAndFeel.UseDefaultLookAndFeel = false;
            this.grdProfiles.MainView = this.gridView1;
            this.grdProfiles.Margin = new Padding(4);
            this.grdProfiles.Name = "grdProfiles";
            this.grdProfiles.RepositoryItems.AddRange(new RepositoryItem[] { this.chbUse });
            this.grdProfiles.Size = new System.Drawing.Size(961, 437);
            this.grdProfiles.TabIndex = 5;
            this.grdProfiles.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.gridView1 });
            this.gridView1.Columns.AddRange(new GridColumn[] { this.fdCheck, this.fdName, this.fdLastExecutionTime, this.fdLastSaveTime, this.fdCreationTime, this.fdDescription, this.fdMappingName });
            this.gridView1.GridControl = this.grdProfiles;
            this.gridView1.Name = "gridView1";
            this.gridView1.OptionsCustomization.AllowColumnMoving = false;
            this.gridView1.OptionsCustomization.AllowFilter = false;
            this.gridView1.OptionsCustomization.AllowGroup = false;
            this.gridView1.OptionsMenu.EnableColumnMenu = false;
            this.gridView1.OptionsNavigation.AutoFocusNewRow = true;
            this.gridView1.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.gridView1.OptionsView.ShowAutoFilterRow = true;
            this.gridView1.OptionsView.ShowGroupPanel = false;
            this.gridView1.OptionsView.ShowPreview = true;
            this.gridView1.PreviewFieldName = "Description";
            this.gridView1.PreviewLineCount = 1;
            this.gridView1.SortInfo.AddRange(new GridColumnSortInfo[] { new GridColumnSortInfo(this.fdName, ColumnSortOrder.Ascending) });
            this.fdCheck.Caption = "Checked";
            this.fdCheck.ColumnEdit = this.chbUse;
            this.fdCheck.FieldName = "Use";
            this.fdCheck.Name = "fdCheck";
            this.fdCheck.OptionsColumn.AllowSort = DevExpress.Utils.DefaultBoolean.False;
            this.fdCheck.OptionsColumn.ShowCaption = false;
            this.fdCheck.Visible = true;
            this.fdCheck.VisibleIndex = 0;
            this.fdCheck.Width = 0x14;
            this.chbUse.AutoHeight = false;
            this.chbUse.CheckStyle = CheckStyles.UserDefined;
            this.chbUse.Name = "chbUse";
            this.chbUse.ValueGrayed = false;
            this.chbUse.CheckedChanged += new EventHandler(this.chbUse_CheckedChanged);
            this.fdName.Caption = "Name";
            this.fdName.FieldName = "Name";
            this.fdName.Name = "fdName";
            this.fdName.OptionsColumn.AllowEdit = false;
            this.fdName.OptionsColumn.AllowSort = DevExpress.Utils.DefaultBoolean.True;
            this.fdName.Visible = true;
            this.fdName.VisibleIndex = 1;
            this.fdName.Width = 0x8b;
            this.fdLastExecutionTime.Caption = "Last Executed";
            this.fdLastExecutionTime.FieldName = "LastExecutionTime";
            this.fdLastExecutionTime.Name = "fdLastExecutionTime";
            this.fdLastExecutionTime.OptionsColumn.AllowEdit = false;
            this.fdLastExecutionTime.OptionsColumn.AllowSort = DevExpress.Utils.DefaultBoolean.True;
            this.fdLastExecutionTime.Visible = true;
            this.fdLastExecutionTime.VisibleIndex = 4;
            this.fdLastExecutionTime.Width = 0x65;
            this.fdLastSaveTime.Caption = "Last Updated";
            this.fdLastSaveTime.FieldName = "LastSaveTime";
            this.fdLastSaveTime.Name = "fdLastSaveTime";
            this.fdLastSaveTime.OptionsColumn.AllowEdit = false;
            this.fdLastSaveTime.OptionsColumn.AllowSort = DevExpress.Utils.DefaultBoolean.False;
            this.fdLastSaveTime.Visible = true;
            this.fdLastSaveTime.VisibleIndex = 3;
            this.fdLastSaveTime.Width = 0x6a;
            this.fdCreationTime.Caption = "Created";
            this.fdCreationTime.FieldName = "CreationTime";
            this.fdCreationTime.Name = "fdCreationTime";
            this.fdCreationTime.OptionsColumn.AllowEdit = false;
            this.fdCreationTime.OptionsColumn.AllowSort = DevExpress.Utils.DefaultBoolean.True;
            this.fdCreationTime.Visible = true;
            this.fdCreationTime.VisibleIndex = 2;
            this.fdCreationTime.Width = 0x67;
            this.fdDescription.Caption = "Description";
            this.fdDescription.FieldName = "Description";
            this.fdDescription.Name = "fdDescription";
            this.fdDescription.OptionsColumn.AllowEdit = false;
            this.fdDescription.OptionsColumn.AllowSort = DevExpress.Utils.DefaultBoolean.False;
            this.fdMappingName.Caption = "Mapping Name";
            this.fdMappingName.FieldName = "MappingName";
            this.fdMappingName.Name = "fdMappingName";
            this.fdMappingName.OptionsColumn.AllowSort = DevExpress.Utils.DefaultBoolean.False;
            this.fdMappingName.Visible = true;
            this.fdMappingName.VisibleIndex = 5;
            this.fdMappingName.Width = 0xca;
            base.AutoScaleMode = AutoScaleMode.None;
            base.Controls.Add(this.grdProfiles);
            this.Margin = new Padding(4);
            base.Name = "ProfileMappingList";
            base.Size = new System.Drawing.Size(0x3c1, 0x1b5);
            ((ISupportInitialize)this.grdProfiles).EndInit();
            ((ISupportInitialize)this.gridView1).EndInit();
            ((ISupportInitialize)this.chbUse).EndInit();
            base.ResumeLayout(false);
        }

        #endregion

        private GridControl grdProfiles;
        private GridView gridView1;
        private GridColumn fdCheck;
        private RepositoryItemCheckEdit chbUse;
        private GridColumn fdName;
        private GridColumn fdLastExecutionTime;
        private GridColumn fdLastSaveTime;
        private GridColumn fdCreationTime;
        private GridColumn fdDescription;
        private GridColumn fdMappingName;
    }
}
