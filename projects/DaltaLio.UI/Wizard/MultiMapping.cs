using System;
using System.Data;
using System.Windows.Forms;
using EVRIVIK.GUI.WizardController;
using DaltaLio.Engine.Rules;

namespace DaltaLio.UI.Wizard
{
    public partial class MultiMapping : BaseWizardPanel
    {
        /// <summary>
        /// Hosts the table list and column mapping panels side by side.
        /// </summary>
        public MultiMapping()
        {
            // Creates both child panels; the wizard page has no other setup.
            InitializeComponent();
            targetTables1.SelectedTableChanged += new EventHandler(targetTables1_SelectedTableChanged);
        }

        public override string ReadCaption(int currentStep)
        {
            return "Map the Columns";
        }

        public override void Configure(IWizardButton buttonCfg, WizardButtons button)
        {
            base.Configure(buttonCfg, button);
            buttonCfg.Applicable = button != WizardButtons.Finish;
            buttonCfg.Enabled = button != WizardButtons.Finish;
        }

        public override void Activate()
        {
            base.Activate();
            columnMapping1.CurrentMapping = null;
            targetTables1.LoadTables(MainForm.CurrentProfile.Mappings.Definition);
        }

        /// <summary>
        /// Keeps the edits of the table shown in the definition, or drops its mapping when it maps
        /// no column, so that the definition holds only the tables the user mapped.
        /// </summary>
        private void ApplyMapping()
        {
            columnMapping1.ApplyMapping();
            TableMapping tm = columnMapping1.CurrentMapping;
            if (tm != null && tm.FieldRulesCollection.Count > 0)
                MainForm.CurrentProfile.Mappings.Definition[tm.TargetTableName] = tm;
            else if (tm != null)
                MainForm.CurrentProfile.Mappings.Definition.TableMappingCollection.Remove(tm.TargetTableName);
        }

        /// <summary>
        /// Keeps the edits of the table left, then shows the selected one, creating its mapping
        /// from the source's table on first use (the engine reads single-table sources).
        /// </summary>
        private void targetTables1_SelectedTableChanged(object sender, EventArgs e)
        {
            ApplyMapping();
            Definition definition = MainForm.CurrentProfile.Mappings.Definition;
            string strTable = targetTables1.SelectedTable;
            TableMapping tm = definition[strTable] ?? definition.CreateTableMapping(strTable);
            columnMapping1.CurrentMapping = tm;
            columnMapping1.SourceTableName = tm.SourceTableName.Length > 0 ? tm.SourceTableName : definition.Source.OrderOfTables()[0].TableName;
        }

        /// <summary>
        /// Next applies the edits and shows the definition's validation, which may stop the run.
        /// </summary>
        public override bool AfterButtonClick(WizardButtons button)
        {
            if (!base.AfterButtonClick(button))
                return false;
            ApplyMapping();
            if (button == WizardButtons.Next)
                return EVRIVIK.GUI.DevExpressEx.Validation.Validation.Validate(MainForm.CurrentProfile.Mappings.Definition.Validate().ValidateXML);
            return true;
        }
    }
}
