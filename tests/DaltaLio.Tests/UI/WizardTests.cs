using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using DaltaLio.DL;
using DaltaLio.DL.ACT;
using DaltaLio.DL.ACT.DataConnectUI;
using DaltaLio.DL.CSV;
using DaltaLio.DL.CSV.DataConnectUI;
using DaltaLio.DL.DataConnectUI;
using DaltaLio.Engine.Documents;
using DaltaLio.Support;
using DaltaLio.Tests.ACT;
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
        /// Closes, from a timer on the UI thread, every window that opens but <paramref name="keep"/>,
        /// and records its title and the message of a message box.
        /// </summary>
        private static List<string> CloseEveryWindow(Form keep = null)
        {
            List<string> titles = new List<string>();
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer() { Interval = 500 };
            timer.Tick += delegate
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f != keep).ToList())
                {
                    titles.Add(form.GetType().Name + ":" + form.Text);
                    Control message = Find<Control>(form, "lblMessage");
                    if (message != null) titles.Add(message.Text);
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
        /// Shows the wizard behind the licence check and goes on to SelectConnections, with a new
        /// profile named and a CSV source chosen: people.csv of Contact, Email and City, with a
        /// header row.
        /// </summary>
        private SelectConnections ShowWithCsvSource(MainForm form)
        {
            string csv = Path.Combine(m_Folder, "people.csv");
            License.Current = new LicenseInfo { ProductID = "ACT", Mode = LicenseMode.Pro };
            File.WriteAllText(csv, "Contact,Email,City\r\nAnn,ann@example.com,Oslo\r\nBob,bob@example.com,Rome\r\n");
            form.Show();
            WizardUIController wizard = Find<WizardUIController>(form);
            Assert.IsType<SelectProfile>(wizard.CurrentPanel);
            wizard.CurrentPanel.ClickButton(WizardButtons.Next);
            SelectConnections connections = Assert.IsType<SelectConnections>(wizard.CurrentPanel);
            Find<TextBox>(connections, "txtName").Text = m_Name;
            SelectProviderConnectionUI source = Find<SelectProviderConnectionUI>(connections, "conSource");
            Find<DevExpress.XtraEditors.ComboBoxEdit>(source).EditValue = DataProviderFactory.Instance.GetDataProvider(typeof(CSVDataAccessProvider).FullName).DisplayName;
            CSVConnectionUI csvUI = Find<CSVConnectionUI>(source);
            csvUI.FilePath = csv;
            csvUI.FirstRowAsHeader = true;
            return connections;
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

        private static string[] Contacts(string db)
        {
            XmlDocument written = new XmlDocument();
            written.Load(db);
            return written.SelectNodes("//record[@table='TBL_CONTACT']/@FULLNAME").Cast<XmlNode>().Select(n => n.Value).ToArray();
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
        public void Wizard_NewProfile_CsvToActContacts_RunsSavesRemapsAndListsIt()
        {
            string db = ACTProviderTests.NewDatabase(m_Folder);
            RunSta(() =>
            {
                MainForm form = new MainForm() { DefaultWriteProvider = typeof(ACTWriterDataAccessProvider).FullName };
                // Source and destination: the destination list starts on the launcher's writer.
                SelectConnections connections = ShowWithCsvSource(form);
                WizardUIController wizard = Find<WizardUIController>(form);
                ACTConnectionUI actUI = Find<ACTConnectionUI>(Find<SelectProviderConnectionUI>(connections, "conTarget"));
                actUI.Database = db;
                actUI.UserId = "admin";
                actUI.Password = "pw";
                wizard.CurrentPanel.ClickButton(WizardButtons.Next);

                // Mapping: the first table, Groups, is shown and left unmapped; Contacts is picked
                // and auto-match pairs the columns of the same names. A validation box is refused.
                Assert.IsType<MultiMapping>(wizard.CurrentPanel);
                ListBox tables = Find<ListBox>(wizard.CurrentPanel, "lstTables");
                Assert.Equal("Groups", tables.SelectedItem);
                tables.SelectedItem = "Contacts";
                ColumnMapping mapping = Find<ColumnMapping>(wizard.CurrentPanel);
                mapping.AutoMatch();
                Assert.Equal(new[] { "BUSINESS_CITY", "BUSINESS_EMAIL", "FULLNAME" }, mapping.CurrentMapping.FieldRulesCollection.Keys.OrderBy(k => k));
                System.Windows.Forms.Timer refuse = new System.Windows.Forms.Timer() { Interval = 500, Enabled = true };
                refuse.Tick += delegate { Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList().ForEach(f => f.Close()); };
                wizard.CurrentPanel.ClickButton(WizardButtons.Next);

                // The run ends on the results page, with the profile saved.
                Assert.IsType<ExecutionSteps>(wizard.CurrentPanel);
                WaitFor(() => wizard.CurrentPanel is ExecutionResults);
                Assert.Contains("Table Contacts", File.ReadAllText(form.LastExecutionReport.ReportFileName));
                wizard.CurrentPanel.ClickButton(WizardButtons.Cancel);
                Assert.IsType<SelectProfile>(wizard.CurrentPanel);
                form.Close();
                Assert.Equal(new[] { "Ann", "Bob" }, Contacts(db));

                // Picked on the Welcome page of a new window and re-mapped (the sources of Contact
                // and Email swapped), the profile is saved as run.
                form = new MainForm();
                form.Show();
                wizard = Find<WizardUIController>(form);
                PickRow(Find<DataGridView>(wizard.CurrentPanel), m_Name);
                wizard.CurrentPanel.ClickButton(WizardButtons.Next);
                wizard.CurrentPanel.ClickButton(WizardButtons.Next);
                Find<ListBox>(wizard.CurrentPanel, "lstTables").SelectedItem = "Contacts";
                DataGridViewRow[] rows = Find<DataGridView>(Find<ColumnMapping>(wizard.CurrentPanel)).Rows.Cast<DataGridViewRow>().ToArray();
                DataGridViewRow contact = rows.Single(r => "Contact".Equals(r.Cells[4].Value)), email = rows.Single(r => "Email".Equals(r.Cells[4].Value));
                contact.Cells[4].Value = "Email";
                email.Cells[4].Value = "Contact";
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

            // The saved profile runs unattended, as "DaltaLio.exe <profile>" runs it behind the
            // licence check.
            ACTProviderTests.NewDatabase(m_Folder);
            DaltaLio.Engine.Merge.UnattendedExecution.Execute(m_Name, "");
            Assert.Equal(new[] { "ann@example.com", "bob@example.com" }, Contacts(db));
            XmlDocument written = new XmlDocument();
            written.Load(Path.Combine(Folders.GetSupportFolder("Profiles"), m_Name + ".mapping.xml"));
            Assert.Equal("Email", written.SelectSingleNode("//FieldRule[TargetFieldName='FULLNAME']/SourceFieldName").InnerText);
            Assert.Contains(ProfileFactory.Instance.GetProfileList().ProfileList.Rows.Cast<ProfileDataSet.ProfileListRow>(), r => r.Name == m_Name && r.MappingName == m_Name);
        }

        [Fact]
        public void Wizard_DestinationThatThrowsOnOpen_ShowsTheReasonAndStaysOnThePage()
        {
            string pad = Path.Combine(m_Folder, "missing.pad");
            List<string> shown = null;
            RunSta(() =>
            {
                // An ACT! destination whose database file does not exist: its Open throws.
                MainForm form = new MainForm() { DefaultWriteProvider = typeof(ACTWriterDataAccessProvider).FullName };
                SelectConnections connections = ShowWithCsvSource(form);
                shown = CloseEveryWindow(form);
                Find<ACTConnectionUI>(connections).Database = pad;
                connections.ClickButton(WizardButtons.Next);
                Assert.Same(connections, Find<WizardUIController>(form).CurrentPanel);
                form.Close();
            });
            Assert.Contains(shown, t => t.Contains(pad));
        }
    }
}
