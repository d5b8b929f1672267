using System.Windows.Forms;

using EVRIVIK.GUI;
using EVRIVIK.GUI.DevExpressEx;
using EVRIVIK.GUI.WizardController;

using DaltaLio.DL;
using DaltaLio.DL.DataAccess;
using DaltaLio.DL.DataConnectUI;
using DaltaLio.Engine.Documents;
using DaltaLio.Engine.Rules;

namespace DaltaLio.UI.Wizard
{
    /// <summary>
    /// Second wizard page: names the profile and chooses the import source and the merge
    /// destination. Leaving it with Next opens both connections and gives the profile a new
    /// mapping definition when either connection changed.
    /// </summary>
    public class SelectConnections : BaseWizardPanel
    {
        private DevExpress.XtraEditors.LabelControl lblName;
        private DevExpress.XtraEditors.TextEdit txtName;
        private DevExpress.XtraEditors.LabelControl lblDescription;
        private DevExpress.XtraEditors.TextEdit txtDescription;
        private SelectProviderConnectionUI conSource;
        private SelectProviderConnectionUI conTarget;

        public SelectConnections()
        {
            InitializeComponent();
        }

        public override string ReadCaption(int currentStep)
        {
            return "Select Source and Destination";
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
            ProfileDocument profile = MainForm.CurrentProfile;
            txtName.Text = profile.Header.Name;
            txtDescription.Text = profile.Header.Description;
            conSource.CurrentProviderType = SelectProviderConnectionUI.ProviderType.IsReader;
            conTarget.CurrentProviderType = SelectProviderConnectionUI.ProviderType.IsWriter;
            if (profile.Mappings != null && profile.Mappings.Definition != null)
            {
                conSource.Init(profile.Mappings.Definition.Source);
                conTarget.Init(profile.Mappings.Definition.Target);
            }
            else
            {
                // The destination list preselects the launcher's default writer, by display name.
                DataAccessProvider writer = DataProviderFactory.Instance.GetDataProvider(MainForm.DefaultWriteProvider ?? "");
                conSource.Reset();
                conTarget.Reset(writer == null ? "" : writer.DisplayName);
            }
        }

        public override bool AfterButtonClick(WizardButtons button)
        {
            if (!base.AfterButtonClick(button))
                return false;
            if (button != WizardButtons.Next)
                return true;

            string strError = "";
            if (txtName.Text.Trim().Length == 0)
                strError = "Please enter the profile name.";
            else if (conSource.Validate(ref strError) && conTarget.Validate(ref strError))
                strError = "";
            if (strError.Length > 0)
            {
                MessageBoxEx.Show(MainForm, strError, MessageBoxIcon.Exclamation);
                return false;
            }

            ProfileDocument profile = MainForm.CurrentProfile;
            Definition definition = profile.Mappings == null ? null : profile.Mappings.Definition;
            bool bProvider, bConnection;
            if (definition == null || conSource.HasChanged(definition.Source.ConnectionInfo, out bProvider, out bConnection)
                || conTarget.HasChanged(definition.Target.ConnectionInfo, out bProvider, out bConnection))
            {
                using (new WaitCursor(MainForm))
                {
                    // The source is opened first: a destination without a fixed layout takes its
                    // tables from the source's schema.
                    DAConnection source = conSource.GetConnection();
                    DAConnection target = conTarget.GetConnection();
                    try
                    {
                        if (!source.Open() || source.ReadSchema() == null || !target.Open() || target.ReadSchema(source) == null)
                            strError = "The source or the destination cannot be opened.";
                    }
                    catch (System.Exception xp)
                    {
                        // The providers pass their failures on for the page to show.
                        strError = xp.Message;
                    }
                    if (strError.Length > 0)
                    {
                        MessageBoxEx.Show(MainForm, strError, MessageBoxIcon.Exclamation);
                        return false;
                    }
                    if (profile.Mappings != null)
                        profile.Mappings.ResetDefinition();
                    profile.Mappings = new MappingsDocument() { Definition = new Definition(target, source) };
                }
            }
            // A header's name set again counts as a rename, which resets its creation time.
            string strName = txtName.Text.Trim();
            if (profile.Header.Name != strName)
                profile.Header.Name = strName;
            profile.Header.Description = txtDescription.Text;
            // The mappings are saved under the profile's name, so that they can be picked again.
            if (profile.Mappings.Header.Name != strName)
                profile.Mappings.Header.Name = strName;
            return true;
        }

        private void InitializeComponent()
        {
            this.lblName = new DevExpress.XtraEditors.LabelControl();
            this.txtName = new DevExpress.XtraEditors.TextEdit();
            this.lblDescription = new DevExpress.XtraEditors.LabelControl();
            this.txtDescription = new DevExpress.XtraEditors.TextEdit();
            this.conSource = new SelectProviderConnectionUI();
            this.conTarget = new SelectProviderConnectionUI();
            this.SuspendLayout();
            this.lblName.Location = new System.Drawing.Point(8, 10);
            this.lblName.Size = new System.Drawing.Size(90, 20);
            this.lblName.Text = "Profile name";
            this.txtName.Location = new System.Drawing.Point(100, 8);
            this.txtName.Name = "txtName";
            this.txtName.Size = new System.Drawing.Size(455, 20);
            this.lblDescription.Location = new System.Drawing.Point(8, 36);
            this.lblDescription.Size = new System.Drawing.Size(90, 20);
            this.lblDescription.Text = "Description";
            this.txtDescription.Location = new System.Drawing.Point(100, 34);
            this.txtDescription.Name = "txtDescription";
            this.txtDescription.Size = new System.Drawing.Size(455, 20);
            this.conSource.Location = new System.Drawing.Point(0, 62);
            this.conSource.Name = "conSource";
            this.conTarget.Location = new System.Drawing.Point(0, 268);
            this.conTarget.Name = "conTarget";
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.Controls.Add(this.lblName);
            this.Controls.Add(this.txtName);
            this.Controls.Add(this.lblDescription);
            this.Controls.Add(this.txtDescription);
            this.Controls.Add(this.conSource);
            this.Controls.Add(this.conTarget);
            this.Name = "SelectConnections";
            this.Size = new System.Drawing.Size(784, 496);
            this.ResumeLayout(false);
        }
    }
}
