namespace DaltaLio.UI.Wizard
{
    partial class MultiMapping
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
            if (disposing && (components != null))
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
            this.targetTables1 = new DaltaLio.UI.Wizard.TargetTables();
            this.columnMapping1 = new DaltaLio.UI.Wizard.ColumnMapping();
            this.SuspendLayout();
            // 
            // targetTables1
            // 
            this.targetTables1.Location = new System.Drawing.Point(3, 2);
            this.targetTables1.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.targetTables1.Name = "targetTables1";
            this.targetTables1.Size = new System.Drawing.Size(179, 402);
            this.targetTables1.TabIndex = 0;
            // 
            // columnMapping1
            // 
            this.columnMapping1.CurrentMapping = null;
            this.columnMapping1.IsDirty = false;
            this.columnMapping1.Location = new System.Drawing.Point(187, 2);
            this.columnMapping1.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.columnMapping1.Name = "columnMapping1";
            this.columnMapping1.Size = new System.Drawing.Size(560, 402);
            this.columnMapping1.SourceTableName = "";
            this.columnMapping1.TabIndex = 1;
            // 
            // MultiMapping
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.Controls.Add(this.columnMapping1);
            this.Controls.Add(this.targetTables1);
            this.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.Name = "MultiMapping";
            this.Size = new System.Drawing.Size(765, 409);
            this.ResumeLayout(false);

        }

        #endregion

        private TargetTables targetTables1;
        private ColumnMapping columnMapping1;
    }
}
