/*
 * Shows a modal grid of validation entries read from an XML report and returns whether the user
 * chose to go on. Validate skips the dialog and returns true when the report is null or has no
 * ValidationEntry element at any depth. Otherwise Init wraps each ValidationEntry child of the
 * root in an ErrorLine, works out whether continuing is allowed, adjusts buttons and labels, and
 * binds the list to the grid. ErrorLine reads severity, text and flags from its XML element on
 * every access, keeping only the joined item texts and the acceptance flag. Clicking an Accepted
 * cell marks a warning accepted, and UpdateYesStatus enables Yes only once every line counts as
 * accepted.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Xml;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using DevExpress.XtraEditors.Repository;
using DevExpress.Utils;
using EVRIVIK.Common;

namespace EVRIVIK.DevExpressEx.Validation
{
    internal partial class ValidationForm : System.Windows.Forms.Form
    {
        #region component designer variables
        private System.ComponentModel.IContainer components = null;
        private DevExpress.XtraGrid.GridControl grdItems;
        private DevExpress.XtraGrid.Views.Grid.GridView gridView1;
        private DevExpress.XtraGrid.Columns.GridColumn colSeverity;
        private DevExpress.XtraGrid.Columns.GridColumn colText;
        private DevExpress.XtraGrid.Columns.GridColumn colItems;
        private DevExpress.XtraGrid.Columns.GridColumn colAccepted;
        private System.Windows.Forms.Label lbValidationTitle;
        private System.Windows.Forms.Label lbValidationInstructions;
        private DevExpress.XtraEditors.SimpleButton cmdYes;
        private DevExpress.XtraEditors.SimpleButton cmdNo;
        private DevExpress.XtraGrid.Columns.GridColumn colSeverityIcon;
        private DevExpress.XtraEditors.Repository.RepositoryItemMemoEdit memoEdit;
        private DevExpress.XtraEditors.Repository.RepositoryItemPictureEdit imgEditIcon;
        private DevExpress.XtraEditors.Repository.RepositoryItemTextEdit txtEdit;
        private DevExpress.Utils.ToolTipController toolTipController1;
        private DevExpress.XtraEditors.Repository.RepositoryItemPictureEdit imgEditCheck;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        #endregion

        /// <summary>
        /// Row object bound to the grid; its property names match the FieldName of the designer
        /// columns (SeverityImage, SeverityText, Text, Items, AcceptanceImage).
        /// </summary>
        private class ErrorLine
        {
            private XmlElement m_Element;
            private string m_Items;
            /// <summary>
            /// Set only by the grid click handler, and read through Accepted only when acceptance
            /// is required.
            /// </summary>
            private bool m_Accepted;

            /// <summary>
            /// Joins the text attribute of each direct Item child with newlines for the memo
            /// column, so items "a" and "b" give "a\nb"; with no items the string stays empty.
            /// </summary>
            public ErrorLine(XmlElement element)
            {
                m_Element = element;

                XmlNodeList itemNodes = m_Element.SelectNodes("./Item");
                m_Items = "";
                foreach (XmlElement item in itemNodes)
                {
                    if (m_Items.Length > 0)
                        m_Items += "\n";
                    m_Items += item.GetAttribute("text");
                }
            }

            public EVRIVIK.Validation.IssueSeverity Severity
            {
                // Parsed again from the severity attribute on every read, through the StringValue
                // and ValueAssistant conversion helpers.
                get { return (EVRIVIK.Validation.IssueSeverity)((EVRIVIK.Common.ValueAssistant)EVRIVIK.Common.StringValue.Get(m_Element.GetAttribute("severity"))).ToEnum(typeof(EVRIVIK.Validation.IssueSeverity)); }
            }

            public bool CanContinue
            {
                get { return (bool)((EVRIVIK.Common.ValueAssistant)EVRIVIK.Common.StringValue.Get(m_Element.GetAttribute("canContinue"))); }
            }

            public bool AcceptanceRequired
            {
                get
                {
                    // Errors and entries that block continuing never need acceptance, whatever
                    // their acceptanceRequired attribute says; only the remaining entries have
                    // that attribute read.
                    if (Severity == EVRIVIK.Validation.IssueSeverity.Error || !CanContinue)
                        return false;
                    return (bool)(EVRIVIK.Common.ValueAssistant)EVRIVIK.Common.StringValue.Get(m_Element.GetAttribute("acceptanceRequired"));
                }
            }

            public bool Accepted
            {
                get
                {
                    // Lines that need no acceptance count as accepted, so they never hold back the
                    // Yes button in UpdateYesStatus.
                    if (!AcceptanceRequired)
                        return true;
                    return m_Accepted;
                }
                set { m_Accepted = value; }
            }

            public string Text
            {
                get { return m_Element.GetAttribute("text"); }
            }

            public string Items
            {
                get { return m_Items; }
            }

            public string SeverityText
            {
                get { return Severity.ToString(); }
            }

            public Image SeverityImage
            {
                get
                {
                    // Each read loads a new image from an embedded resource; any severity other
                    // than the three listed falls through to a 1x1 blank bitmap.
                    switch (Severity)
                    {
                        case EVRIVIK.Validation.IssueSeverity.Error:
                            return Image.FromStream(EVRIVIK.Reflection.ResourceStream.ReadResourceStream(this, "error.png"));
                        case EVRIVIK.Validation.IssueSeverity.Warning:
                            return Image.FromStream(EVRIVIK.Reflection.ResourceStream.ReadResourceStream(this, "warning.png"));
                        case EVRIVIK.Validation.IssueSeverity.Information:
                            return Image.FromStream(EVRIVIK.Reflection.ResourceStream.ReadResourceStream(this, "about.png"));
                    }

                    return new Bitmap(1, 1);
                }
            }

            public Image AcceptanceImage
            {
                get
                {
                    // Rows needing no acceptance show a blank 1x1 image; otherwise one resource
                    // image is shown before the click and another after it.
                    if (!AcceptanceRequired)
                        return new Bitmap(1, 1);
                    string stream = m_Accepted ? "Optional.png" : "Click_here.gif";
                    return Image.FromStream(EVRIVIK.Reflection.ResourceStream.ReadResourceStream(this, stream));
                }
            }
        }

        /// <summary>
        /// Backing list for the grid; the tooltip and click handlers index it directly by grid row
        /// handle.
        /// </summary>
        System.Collections.Generic.List<ErrorLine> m_ErrorItems = new System.Collections.Generic.List<ErrorLine>();

        public ValidationForm()
        {
            InitializeComponent();

            // The designer size becomes the smallest size the dialog can be resized to.
            MinimumSize = Size;
        }

        public static bool Validate(XmlDocument xmlReport)
        {
            // No report, or no entries at all, means nothing to review, so the caller may proceed
            // without seeing a dialog.
            if (xmlReport == null)
                return true;

            if (xmlReport.SelectNodes("//ValidationEntry").Count == 0)
                return true;

            using (ValidationForm form = new ValidationForm())
            {
                form.Init(xmlReport);
                // cmdYes carries DialogResult.Yes and cmdNo Cancel, so only the Yes button yields
                // true; closing the window returns false as well.
                DialogResult result = form.ShowDialog();
                return result == DialogResult.Yes;
            }
        }

        private void Init(XmlDocument xmlReport)
        {
            // canContinue starts true and can only be turned off: by any entry with canContinue
            // false, by any Error entry, or last by the root's own canContinue attribute.
            bool canContinue = true;
            bool foundError = false;

            XmlElement xmlRoot = xmlReport.DocumentElement;
            XmlNodeList errorNodes = xmlRoot.SelectNodes("./ValidationEntry");
            foreach (XmlElement node in errorNodes)
            {
                ErrorLine errorLine = new ErrorLine(node);

                m_ErrorItems.Add(errorLine);

                if (!errorLine.CanContinue)
                    canContinue = false;

                if (errorLine.Severity == EVRIVIK.Validation.IssueSeverity.Error)
                    foundError = true;
            }

            if (foundError)
                canContinue = false;

            // The root attribute is read only when no entry blocked; for example, two warnings
            // that both allow continuing under a root with canContinue false still give a
            // Close-only dialog.
            if (canContinue)
            {
                canContinue = (bool)(EVRIVIK.Common.ValueAssistant)EVRIVIK.Common.StringValue.Get(xmlRoot.GetAttribute("canContinue"));
            }

            // When continuing is blocked, the acceptance column and Yes button are hidden and No
            // becomes Close, so the dialog can only return Cancel and Validate returns false.
            if (!canContinue)
            {
                colAccepted.Visible = false;
                cmdYes.Visible = false;
                cmdNo.Text = "Close";
                AcceptButton = cmdNo;

                lbValidationInstructions.Text = "Please review items in the list below and correct errors before you can continue to the next step.";
            }

            if (foundError)
                lbValidationTitle.Text = "There are warnings and errors!";
            else
                lbValidationTitle.Text = "There are warnings!";

            // Binding happens after all lines are built; grid row handles then line up with list
            // indexes.
            grdItems.DataSource = m_ErrorItems;

            // Yes starts disabled while any warning still awaits acceptance.
            UpdateYesStatus();
        }

        /// <summary>
        /// Stops at the first unaccepted line; an empty list leaves Yes enabled.
        /// </summary>
        private void UpdateYesStatus()
        {
            bool ready = true;
            foreach (ErrorLine errorLine in m_ErrorItems)
            {
                if (!errorLine.Accepted)
                {
                    ready = false;
                    break;
                }
            }

            cmdYes.Enabled = ready;
        }

        private void toolTipController1_GetActiveObjectInfo(object sender, DevExpress.Utils.ToolTipControllerGetActiveObjectInfoEventArgs e)
        {
            // Only the grid gets tooltips from this controller.
            if (e.SelectedControl != grdItems)
                return;

            GridHitInfo info = gridView1.CalcHitInfo(e.ControlMousePosition);
            // Only cells of the Accepted column in a data row get a tooltip; elsewhere e.Info is
            // left as it was.
            if (!info.InRowCell || info.Column.Name != colAccepted.Name || info.RowHandle == -1)
                return;

            ErrorLine errorLine = m_ErrorItems[info.RowHandle];
            if (errorLine.AcceptanceRequired)
            {
                string toolTipText = errorLine.Accepted ? "The warning has been accepted" : "Click on this image to accept the warning";
                // Tooltip text follows the current acceptance state; rows needing no acceptance
                // get no tooltip.
                e.Info = new DevExpress.Utils.ToolTipControlInfo(info.Column, toolTipText);
            }
            else
                e.Info = null;
        }

        private void gridView1_Click(object sender, EventArgs e)
        {
            // Click supplies no coordinates, so the current screen cursor position is converted
            // into grid client coordinates for hit testing.
            Point p = Control.MousePosition;
            p = grdItems.PointToClient(p);
            GridHitInfo info = gridView1.CalcHitInfo(p);
            if (info.InRowCell && info.Column.Name == colAccepted.Name)
            {
                ErrorLine errorLine = m_ErrorItems[info.RowHandle];

                // Accepting is one-way: clicking an accepted cell does nothing, and rows that need
                // no acceptance ignore clicks.
                if (errorLine.AcceptanceRequired && !errorLine.Accepted)
                {
                    errorLine.Accepted = true;
                    // Repaint the cell so AcceptanceImage is read again and shows the accepted
                    // image, then recheck whether Yes can be enabled.
                    gridView1.InvalidateHitObject(info);
                    gridView1.RefreshRowCell(info.RowHandle, info.Column);

                    UpdateYesStatus();
                }
            }
        }
    }
}
