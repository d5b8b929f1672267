namespace EVRIVIK.GUI.DevExpressEx.ProgressControl
{
    partial class ExecutionProgress
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Unhook the nodes from their tasks, which may outlive the control.
                foreach (ProgressNode node in m_mapTaskToNode.Values)
                {
                    node.Uninitialize();
                }
                m_mapTaskToNode.Clear();
            }
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.treeProgress = new EVRIVIK.GUI.DevExpressEx.ProgressControl.ExecutionProgress.ProgressTree();
            this.treecolStep = new DevExpress.XtraTreeList.Columns.TreeListColumn();
            this.treecolStatus = new DevExpress.XtraTreeList.Columns.TreeListColumn();
            this.imgStatusIcons = new System.Windows.Forms.ImageList(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.treeProgress)).BeginInit();
            this.SuspendLayout();
            // 
            // treeProgress
            // 
            this.treeProgress.Columns.AddRange(new DevExpress.XtraTreeList.Columns.TreeListColumn[] {
            this.treecolStep,
            this.treecolStatus});
            this.treeProgress.Dock = System.Windows.Forms.DockStyle.Fill;
            this.treeProgress.Location = new System.Drawing.Point(0, 0);
            this.treeProgress.Margin = new System.Windows.Forms.Padding(4);
            this.treeProgress.Name = "treeProgress";
            this.treeProgress.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.treeProgress.OptionsSelection.EnableAppearanceFocusedRow = false;
            this.treeProgress.OptionsView.ShowIndentAsRowStyle = true;
            this.treeProgress.OptionsView.ShowIndicator = false;
            this.treeProgress.ShowButtonMode = DevExpress.XtraTreeList.ShowButtonModeEnum.ShowAlways;
            this.treeProgress.Size = new System.Drawing.Size(709, 367);
            this.treeProgress.TabIndex = 0;
            this.treeProgress.TreeLineStyle = DevExpress.XtraTreeList.LineStyle.Percent50;
            this.treeProgress.CustomDrawNodeCell += new DevExpress.XtraTreeList.CustomDrawNodeCellEventHandler(treeProgress_CustomDrawNodeCell);
            this.treeProgress.CustomNodeCellEdit += new DevExpress.XtraTreeList.GetCustomNodeCellEditEventHandler(treeProgress_CustomNodeCellEdit);
            this.treeProgress.ShowingEditor += new System.ComponentModel.CancelEventHandler(treeProgress_ShowingEditor);
            // 
            // treecolStep
            // 
            this.treecolStep.Caption = "Execution Step";
            this.treecolStep.FieldName = "Step";
            this.treecolStep.Name = "treecolStep";
            this.treecolStep.OptionsColumn.AllowEdit = false;
            this.treecolStep.OptionsColumn.AllowFocus = false;
            this.treecolStep.OptionsColumn.AllowMove = false;
            this.treecolStep.OptionsColumn.AllowMoveToCustomizationForm = false;
            this.treecolStep.OptionsColumn.AllowSort = false;
            this.treecolStep.OptionsColumn.ShowInCustomizationForm = false;
            this.treecolStep.UnboundType = DevExpress.XtraTreeList.Data.UnboundColumnType.String;
            this.treecolStep.Visible = true;
            this.treecolStep.VisibleIndex = 0;
            this.treecolStep.Width = 286;
            // 
            // treecolStatus
            // 
            this.treecolStatus.Caption = "Progress Status";
            this.treecolStatus.FieldName = "Status";
            this.treecolStatus.Name = "treecolStatus";
            this.treecolStatus.OptionsColumn.AllowMove = false;
            this.treecolStatus.OptionsColumn.AllowMoveToCustomizationForm = false;
            this.treecolStatus.OptionsColumn.AllowSort = false;
            this.treecolStatus.OptionsColumn.ShowInCustomizationForm = false;
            this.treecolStatus.Visible = true;
            this.treecolStatus.VisibleIndex = 1;
            this.treecolStatus.Width = 225;
            // 
            // imgStatusIcons
            // 
            this.imgStatusIcons.ColorDepth = System.Windows.Forms.ColorDepth.Depth8Bit;
            this.imgStatusIcons.ImageSize = new System.Drawing.Size(16, 16);
            this.imgStatusIcons.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // ExecutionProgress
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.treeProgress);
            this.Margin = new System.Windows.Forms.Padding(4);
            this.Name = "ExecutionProgress";
            this.Size = new System.Drawing.Size(709, 367);
            ((System.ComponentModel.ISupportInitialize)(this.treeProgress)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private ProgressTree treeProgress;
        private DevExpress.XtraTreeList.Columns.TreeListColumn treecolStep;
        private DevExpress.XtraTreeList.Columns.TreeListColumn treecolStatus;
        private System.Windows.Forms.ImageList imgStatusIcons;

    }
}
