using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using DaltaLio.DL;
using DaltaLio.DL.CSV;
using DaltaLio.DL.CSV.DataConnectUI;
using DaltaLio.DL.DataConnectUI;
using DaltaLio.DL.XML;
using DaltaLio.DL.XML.DataConnectUI;
using DaltaLio.Engine.Documents;
using DaltaLio.Support;
using DaltaLio.UI;
using DaltaLio.UI.Wizard;
using EVRIVIK.GUI.WizardController;
using Xunit;

namespace DaltaLio.Tests.UI
{
    /// <summary>
    /// The program as a user starts it: the launcher, and the wizard's pages driven through their
    /// own buttons and methods. Each test runs its windows on one STA thread of its own.
    /// </summary>
    public class WizardTests : IDisposable
    {
        private readonly string m_Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        private readonly string m_Name = "Wizard" + Guid.NewGuid().ToString("N");

        public void Dispose()
        {
            License.Current = new LicenseInfo { ProductID = "ACT", Mode = LicenseMode.Pro };
            Directory.Delete(m_Folder, true);
            foreach (string folder in new[] { "Profiles", "Logs" })
                foreach (string file in Directory.GetFiles(Folders.GetSupportFolder(folder), "*" + m_Name + "*"))
                    File.Delete(file);
        }

        private static void RunSta(Action action)
        {
            Exception error = null;
            Thread thread = new Thread(() => { try { action(); } catch (Exception e) { error = e; } });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(thread.Join(TimeSpan.FromMinutes(3)), "the windows did not close");
            if (error != null) throw new Exception("On the UI thread: " + error.Message, error);
        }

        /// <summary>
        /// Closes, from a timer on the UI thread, every window that opens, and records its title.
        /// </summary>
        private static List<string> CloseEveryWindow()
        {
            List<string> titles = new List<string>();
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer() { Interval = 500 };
            timer.Tick += delegate
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    titles.Add(form.GetType().Name + ":" + form.Text);
                    form.Close();
                }
            };
            timer.Start();
            return titles;
        }

        private static void WaitFor(Func<bool> condition)
        {
            DateTime end = DateTime.Now.AddMinutes(1);
            while (!condition() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(condition(), "timed out");
        }

        private static T Find<T>(Control parent, string name = null) where T : Control
        {
            foreach (Control child in parent.Controls)
            {
                if (child is T && (name == null || child.Name == name)) return (T)child;
                T found = Find<T>(child, name);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Ticks "Use" on the row of the given name, as a click on the check box does.
        /// </summary>
        private static void PickRow(DataGridView grid, string name)
        {
            int row = grid.Rows.Cast<DataGridViewRow>().Single(r => r.Cells.Cast<DataGridViewCell>().Any(c => name.Equals(c.Value))).Index;
            int use = grid.Columns.Cast<DataGridViewColumn>().Single(c => c.DataPropertyName == "Use").Index;
            grid.CurrentCell = grid.Rows[row].Cells[use];
            typeof(DataGridView).GetMethod("OnCellContentClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(grid, new object[] { new DataGridViewCellEventArgs(use, row) });
        }

        [Fact]
        public void Launcher_WithTheRefusingLicence_ShowsLicensingErrorAndEnds()
        {
            List<string> titles = null;
            RunSta(() =>
            {
                titles = CloseEveryWindow();
                DaltaLio.Launcher.Main(new string[0]);
            });
            Assert.Contains(titles, t => t.EndsWith(":Licensing Error"));
            Assert.DoesNotContain(titles, t => t.StartsWith("MainForm"));
        }

        [Fact]
        public void Wizard_NewProfile_CsvToXml_RunsSavesAndListsIt()
        {
            License.Current = new LicenseInfo { ProductID = "ACT", Mode = LicenseMode.Pro };
            string csv = Path.Combine(m_Folder, "people.csv");
            string xml = Path.Combine(m_Folder, "people.xml");
            File.WriteAllText(csv, "Name,Email\r\nAnn,ann@example.com\r\nBob,bob@example.com\r\n");
            RunSta(() =>
            {
                MainForm form = new MainForm() { DefaultWriteProvider = typeof(XMLWriterDataAccessProvider).FullName };
                form.Show();
                WizardUIController wizard = Find<WizardUIController>(form);
                Assert.IsType<SelectProfile>(wizard.CurrentPanel);
                wizard.CurrentPanel.ClickButton(WizardButtons.Next);

                // Source and destination: the destination list starts on the launcher's writer.
                SelectConnections connections = Assert.IsType<SelectConnections>(wizard.CurrentPanel);
                Find<TextBox>(connections, "txtName").Text = m_Name;
                SelectProviderConnectionUI source = Find<SelectProviderConnectionUI>(connections, "conSource");
                Find<DevExpress.XtraEditors.ComboBoxEdit>(source).EditValue = DataProviderFactory.Instance.GetDataProvider(typeof(CSVDataAccessProvider).FullName).DisplayName;
                CSVConnectionUI csvUI = Find<CSVConnectionUI>(source);
                csvUI.FilePath = csv;
                csvUI.FirstRowAsHeader = true;
                Find<XMLConnectionUI>(Find<SelectProviderConnectionUI>(connections, "conTarget")).FilePath = xml;
                wizard.CurrentPanel.ClickButton(WizardButtons.Next);

                // Mapping: auto-match pairs the columns of the same names.
                Assert.IsType<MultiMapping>(wizard.CurrentPanel);
                ColumnMapping mapping = Find<ColumnMapping>(wizard.CurrentPanel);
                mapping.AutoMatch();
                Assert.Equal(new[] { "Email", "Name" }, mapping.CurrentMapping.FieldRulesCollection.Keys.OrderBy(k => k));
                wizard.CurrentPanel.ClickButton(WizardButtons.Next);

                // The run ends on the results page, with the profile saved.
                Assert.IsType<ExecutionSteps>(wizard.CurrentPanel);
                WaitFor(() => wizard.CurrentPanel is ExecutionResults);
                Assert.True(File.Exists(form.LastExecutionReport.ReportFileName));
                wizard.CurrentPanel.ClickButton(WizardButtons.Cancel);
                Assert.IsType<SelectProfile>(wizard.CurrentPanel);
                form.Close();

                // Picked on the Welcome page of a new window and re-mapped, the profile is saved as run.
                form = new MainForm();
                form.Show();
                wizard = Find<WizardUIController>(form);
                PickRow(Find<DataGridView>(wizard.CurrentPanel), m_Name);
                wizard.CurrentPanel.ClickButton(WizardButtons.Next);
                wizard.CurrentPanel.ClickButton(WizardButtons.Next);
                foreach (DataGridViewRow column in Find<DataGridView>(Find<ColumnMapping>(wizard.CurrentPanel)).Rows)
                    column.Cells[4].Value = "Name".Equals(column.Cells[3].Value) ? "Email" : "Name";
                wizard.CurrentPanel.ClickButton(WizardButtons.Next);
                WaitFor(() => wizard.CurrentPanel is ExecutionResults);
                form.Close();

                // The saved mapping is listed and picked in MappingList.
                MappingList list = new MappingList();
                list.Show();
                PickRow(Find<DataGridView>(list), m_Name);
                Find<DevExpress.XtraEditors.SimpleButton>(list, "cmbOK").PerformClick();
                Assert.Equal(DialogResult.OK, list.DialogResult);
                Assert.Equal(m_Name, list.ProfileName);
                list.Close();
            });

            XmlDocument written = new XmlDocument();
            written.Load(xml);
            Assert.Contains("bob@example.com", written.OuterXml);
            // The saved profile runs unattended, as "DaltaLio.exe <profile>" runs it behind the
            // licence check.
            File.Delete(xml);
            DaltaLio.Engine.Merge.UnattendedExecution.Execute(m_Name, "");
            written.Load(xml);
            Assert.Contains("<Email>Ann</Email>", written.OuterXml);
            written.Load(Path.Combine(Folders.GetSupportFolder("Profiles"), m_Name + ".mapping.xml"));
            Assert.Equal("Name", written.SelectSingleNode("//FieldRule[TargetFieldName='Email']/SourceFieldName").InnerText);
            Assert.Contains(ProfileFactory.Instance.GetProfileList().ProfileList.Rows.Cast<ProfileDataSet.ProfileListRow>(), r => r.Name == m_Name && r.MappingName == m_Name);
        }
    }
}
