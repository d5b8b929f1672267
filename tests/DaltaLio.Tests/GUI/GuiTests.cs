using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Nodes;
using EVRIVIK.GUI;
using EVRIVIK.GUI.DevExpressEx;
using EVRIVIK.GUI.DevExpressEx.ProgressControl;
using EVRIVIK.Progress;
using EVRIVIK.Validation;
using Xunit;

namespace DaltaLio.Tests.GUI
{
    /// <summary>
    /// The windows the program opens through 009, shown under Xvfb and closed by the test.
    /// </summary>
    public class GuiTests
    {
        /// <summary>
        /// Runs show on this thread; once a visible form with the caption is open, act gets it on
        /// the UI thread (the modal loop keeps the timer ticking).
        /// </summary>
        private static T WhenShown<T>(string caption, Action<Form> act, Func<T> show)
        {
            using (Timer timer = new Timer { Interval = 200 })
            {
                timer.Tick += delegate
                {
                    Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Text == caption);
                    if (form != null)
                    {
                        timer.Stop();
                        act(form);
                    }
                };
                timer.Start();
                return show();
            }
        }

        private static SimpleButton Button(Form form, string text)
        {
            return form.GetControlsOfType<SimpleButton>().Single(b => b.Text == text);
        }

        [Fact]
        public void MessageBoxEx_ReturnsButtonPressed()
        {
            DialogResult result = WhenShown("Cancelation confirmation",
                form => Button(form, "No").PerformClick(),
                () => MessageBoxEx.Show(null, "Cancel the merge?", "Cancelation confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Question));

            Assert.Equal(DialogResult.No, result);
        }

        [Fact]
        public void ExecutionProgress_ShowsTaskTreeAndStatus()
        {
            ExecutionUnit merge = new ExecutionUnit("merge") { Description = "Merge" };
            ExecutionStep load = new ExecutionStep("load") { Description = "Load source" };
            ExecutionStep import = new ExecutionStep("import") { Description = "Import rows", StatusDisplay = StatusDisplayOption.ProgressBar };
            import.SetExecution(4);
            merge.AddSubtask(load);
            merge.AddSubtask(import);

            using (Form form = new Form { Text = "Progress", Width = 500, Height = 300 })
            {
                ExecutionProgress progress = new ExecutionProgress { Dock = DockStyle.Fill };
                form.Controls.Add(progress);
                form.Show();
                progress.LoadTasks(new List<ExecutionTask> { merge });

                load.Status = ProgressStatus.Complete;
                import.Status = ProgressStatus.Executing;
                import.AddProgressUnits(2);
                Application.DoEvents();

                TreeListNode root = form.GetControlsOfType<TreeList>().Single().Nodes.Single();
                List<TreeListNode> steps = root.Nodes.ToList();
                Assert.Equal("Merge", root.GetValue(0));
                Assert.Equal(new object[] { "Load source", "Import rows" }, steps.Select(n => n.GetValue(0)).ToArray());
                Assert.Equal("Complete", steps[0].GetValue("Status"));
                Assert.Equal(50, steps[1].GetValue("Status"));
            }
        }

        /// <summary>
        /// The pointer may rest over a task's status before the tree first paints it, as when the
        /// validation box's Yes closes over the ExecutionSteps page: the move keeps the default cursor.
        /// </summary>
        [Fact]
        public void ExecutionProgress_MouseMoveOverUnpaintedStatus_KeepsDefaultCursor()
        {
            using (Form form = new Form { Text = "Progress", Width = 500, Height = 300 })
            {
                ExecutionProgress progress = new ExecutionProgress { Dock = DockStyle.Fill };
                form.Controls.Add(progress);
                form.Show();
                progress.LoadTasks(new List<ExecutionTask> { new ExecutionUnit("merge") { Description = "Merge" } });

                TreeList tree = form.GetControlsOfType<TreeList>().Single();
                var move = new MouseEventArgs(MouseButtons.None, 0, tree.ClientSize.Width - 5, tree.ViewInfo.RowsInfo[0].Bounds.Y + 2, 0);
                typeof(Control).GetMethod("OnMouseMove", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(tree, new object[] { move });

                Assert.Equal(Cursors.Default, tree.Cursor);
            }
        }

        /// <summary>
        /// An error blocks the run: the dialog offers only Close, and Validate answers false.
        /// </summary>
        [Fact]
        public void Validate_ErrorAndWarning_OffersOnlyCloseAndReturnsFalse()
        {
            ValidationReport report = new ValidationReport();
            report.AddError("Target Table is not available.");
            report.AddWarning("Some Required Fields have not been mapped.", true, true);
            string title = null;
            bool yesShown = true;

            bool result = WhenShown("Validation", form =>
            {
                title = form.GetControlsOfType<Label>().First(l => l.Text.StartsWith("There are")).Text;
                yesShown = form.GetControlsOfType<SimpleButton>().Any(b => b.Visible && b.Text == "Yes");
                Button(form, "Close").PerformClick();
            }, () => global::EVRIVIK.GUI.DevExpressEx.Validation.Validation.Validate(report));

            Assert.False(result);
            Assert.Equal("There are warnings and errors!", title);
            Assert.False(yesShown);
        }
    }
}
