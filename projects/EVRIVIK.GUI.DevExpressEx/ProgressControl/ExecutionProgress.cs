using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

using DevExpress.Utils;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Columns;
using DevExpress.XtraTreeList.Nodes;
using DevExpress.XtraTreeList.ViewInfo;
using DevExpress.XtraTreeList.Painter;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;

using EVRIVIK;
using EVRIVIK.Common;
using EVRIVIK.Progress;
using EVRIVIK.Reflection;
using EVRIVIK.GUI;

namespace EVRIVIK.GUI.DevExpressEx.ProgressControl
{
    /// <summary>
    /// Define a control that displays the state of a collection of tasks performed
    /// by a program. This control is typically used with a modal form that would
    /// be called by a program that needed to keep the user informed of the status
    /// of a lengthy process.
    /// </summary>
    public partial class ExecutionProgress : UserControl
    {

        private Color m_ProgressBackground = Color.Navy;
        private Color m_ProgressText = Color.Yellow;

        // Map each task ID to the tree node that displays it
        private Dictionary<string, TreeListNode> m_mapTaskToNode = new Dictionary<string, TreeListNode>();

        public ExecutionProgress()
        {
            InitializeComponent();
            // Images are loaded before ConfigureTree hands the image list to the painter.
            PreloadImages();
            ConfigureTree();
        }

        /// <summary>
        /// Define part of the custom TreeList control for this class. This is a private
        /// client-area control designed to be used only by its parent control.
        /// 
        /// This is implemented as a separate class to separate out the functionality of
        /// the application-visible .NET control from its TreeList parent.
        /// </summary>
        private class ProgressTree : TreeList
        {
            // Lock to prevent redraws as parameters are changed
            LockUpdate m_Lock;

            // Define the editors that will manage the TreeListColumn entries
            RepositoryItemProgressBar repitemProgressBar;
            RepositoryItemTextEdit repitemTextEdit;
            RepositoryItemHyperLinkEdit repItemLink;


            public ProgressTree() : base()
            {
                m_Lock = new LockUpdate(this, false);
            }

            internal void Lock()
            {
                m_Lock.Lock();
            }

            internal void Unlock()
            {
                m_Lock.Unlock();
            }

            /// <summary>
            /// Expose the editor object used to populate the status column of 
            /// the grid so its appearance may be adjusted.
            /// </summary>
            public RepositoryItemTextEdit TextEdit
            {
                get { return repitemTextEdit; }
            }

            /// <summary>
            /// Expose the editor object used to populate the status column of 
            /// the grid so its appearance may be adjusted.
            /// </summary>
            public RepositoryItemHyperLinkEdit LinkEdit
            {
                get { return repItemLink; }
            }

            /// <summary>
            /// Expose the editor object used to populate the status column of 
            /// the grid so its appearance may be adjusted.
            /// </summary>
            public RepositoryItemProgressBar ProgressBar
            {
                get { return repitemProgressBar; }
            }



            protected override TreeListViewInfo CreateViewInfo()
            {
                return new ProgressTreeInfo(this);
            }

            /// <summary>
            /// When necessary, create a specialized tree list node that displays 
            /// the execution state of a particular task. This may be used to
            /// provide custom formatting, expand indicator, etc.
            /// </summary>
            protected override TreeListNode CreateNode(int nodeID, TreeListNodes owner, object tag)
            {
                // Every node is created as a ProgressNode, whatever the tag. Casts to ProgressNode
                // throughout this control depend on this.
                return new ProgressNode(nodeID, owner);
            }

            public void InitializeProgressEditors()
            {
                // Instantiate the editor object for the progress display
                repitemProgressBar = new RepositoryItemProgressBar();
                // PercentageOfCompletion is displayed against this 0 to 100 range.
                repitemProgressBar.Minimum = 0;
                repitemProgressBar.Maximum = 100;
                repitemProgressBar.ShowTitle = true;
                repitemProgressBar.AllowFocused = false;

                // Registering each editor with RepositoryItems makes the tree own it.
                this.RepositoryItems.Add(repitemProgressBar);

                repitemTextEdit = new RepositoryItemTextEdit();
                repitemTextEdit.ReadOnly = true;
                repitemTextEdit.AllowFocused = false;

                this.RepositoryItems.Add(repitemTextEdit);

                repItemLink = new RepositoryItemHyperLinkEdit();
                repItemLink.ReadOnly = true;
                // A single click opens the link, with no separate click needed first to activate
                // the editor.
                repItemLink.SingleClick = true;

                this.RepositoryItems.Add(repItemLink);
                repItemLink.OpenLink += new OpenLinkEventHandler(repItemLink_OpenLink);

                // Update the cursor when the mouse moves over the tree
                this.MouseMove += new MouseEventHandler(ProgressTree_MouseMove);
                this.MouseLeave += new EventHandler(ProgressTree_MouseLeave);
            }



            public void UpdateCursor()
            {
                AdjustCursor();
            }

            private void ProgressTree_MouseLeave(object sender, EventArgs e)
            {
                this.Cursor = Cursors.Default;
                // AdjustCursor can also run from UpdateStatus without mouse movement. Clearing the
                // point keeps it from testing a location the mouse has already left.
                m_LastPoint = new Point(0, 0);
            }

            private Point m_LastPoint;

            private void ProgressTree_MouseMove(object sender, MouseEventArgs e)
            {
                m_LastPoint = new Point(e.X, e.Y);
                AdjustCursor();
            }

            private void AdjustCursor()
            {
                // Gather information at the current mouse location
                TreeListHitInfo thi = CalcHitInfo(m_LastPoint);
                ProgressNode pn = thi.Node as ProgressNode;
                TreeListColumn tlc = thi.Column;

                // If we are outside given band, default to a null cursor
                if (pn == null || tlc == null)
                {
                    this.Cursor = Cursors.Default;
                    return;
                }

                // Only the status column may show a link
                if (tlc.FieldName != "Status")
                {
                    // Make sure cursor remains default when it is away from the text entry
                    this.Cursor = Cursors.Default;
                    return;
                }

                // Make sure cursor can remain default when the entry is not active
                if (pn.CurrentEditor.EditorTypeName != LinkEdit.EditorTypeName)
                {
                    this.Cursor = Cursors.Default;
                    return;
                }

                // Show the link cursor over the failure message
                this.Cursor = Cursors.Hand;
            }


            public event EventHandler OnOpenLink;

            private void repItemLink_OpenLink(object sender, OpenLinkEventArgs e)
            {
                // Note that no default handler will be called with this reference
                e.Handled = true;

                // Relay the request to the parent control
                if (OnOpenLink != null)
                {
                    // No event data is passed. The parent reads the task from the focused node
                    // instead.
                    OnOpenLink(sender, null);
                }
            }
        }




        private class ProgressTreeInfo : TreeListViewInfo
        {
            public ProgressTreeInfo(TreeList tree) : base(tree) { } 

            protected override void CalcRowIndentInfo(RowInfo ri)
            {
 	            base.CalcRowIndentInfo(ri);

                // Move the expand button slightly to the right.
                ri.ButtonBounds.X += 20;
            }

        }

        /// <summary>
        /// Define the painter to regulate the display of the columns and
        /// display of task icons
        /// </summary>
        public class ProgressPaintHelper : TreeListPaintHelper
        {
            private ImageList m_imgStatusIcons;
            private bool m_bSampleMode;

            /// <summary>
            /// Construct the object to render the tree structure of this tree. Primarily,
            /// this form focuses on the icons show the task status.
            /// </summary>
            /// <param name="lstStatusIcons"></param>
            public ProgressPaintHelper(ImageList lstStatusIcons)
            {
                m_imgStatusIcons = lstStatusIcons;
            }

            public bool SampleMode
            {
                get { return m_bSampleMode; }
                set { m_bSampleMode = value; }
            }

            /// <summary>
            /// If this is the status colunn, make sure the status icon has been drawn
            /// after the base method has painted the node cell.
            /// </summary>
            /// <param name="e"></param>
            public override void DrawNodeCell(CustomDrawNodeCellEventArgs e)
            {
                // Allow the underlying code to handle the primary drawing
                base.DrawNodeCell(e);

                // Don't (re)-paint the icon when this is not the status column
                if (e.Column.FieldName != "Status")
                {
                    return;
                }

                ProgressNode gno = (ProgressNode)e.Node;
                int iImage = this.GetImage(gno.Task);

                // Determine whether there is an icon to paint
                if (iImage == -1)
                {
                    return;
                }

                // Get the icon and save the current clipping state
                System.Drawing.Image img = m_imgStatusIcons.Images[iImage];
                Region clipBackup = e.Graphics.Clip;
                RectangleF rectFOldClip = e.Graphics.ClipBounds;

                // Set the bounds of the icon by clipping
                e.Graphics.ResetClip();

                // The row indicator is hidden (ShowIndicator is false), but its bounds still serve
                // as the left reference for placing the icon.
                IndicatorInfo iRowIndicator = e.Node.TreeList.ViewInfo.RowsInfo[e.Node].IndicatorInfo;


                Rectangle rectIconLocation = new Rectangle();
                rectIconLocation.X = iRowIndicator.Bounds.Right + 7;
                rectIconLocation.Y = e.Bounds.Y;
                rectIconLocation.Width = 20;
                rectIconLocation.Height = e.Bounds.Height;

                // Avoid drawing where it is NOT allowed to draw
                if (rectIconLocation.Top < rectFOldClip.Top)
                {
                    rectIconLocation.Y = (int)rectFOldClip.Top;
                }

                // Avoid drawing where it is NOT allowed to draw
                if (rectIconLocation.Bottom > rectFOldClip.Bottom)
                {
                    // This trims the icon rectangle so it ends one pixel above the old clip. For
                    // example, with a bottom of 105 and a clip bottom of 100, the excess is 5 and
                    // the height shrinks by 6, so the bottom becomes 99.
                    int iszRightBottom = (int)(rectIconLocation.Bottom - rectFOldClip.Bottom);
                    rectIconLocation.Height -= iszRightBottom + 1;
                }

                // Set the icon in place
                e.Graphics.SetClip(rectIconLocation);
                // The image is drawn at its own 16x16 size from the ImageList. The 20-pixel
                // rectangle only bounds the clip.
                e.Graphics.DrawImage(img, rectIconLocation.Location);

                // Restore the original clipping region
                e.Graphics.ResetClip();
                // The saved region is restored so any later drawing for this cell is clipped to
                // the cell again.
                e.Graphics.Clip = clipBackup;

            }

            /// <summary>
            /// Return the index to the internal icon collection for the task status
            /// image to be displayed.
            /// </summary>
            /// <param name="tsk"></param>
            /// <returns></returns>
            private int GetImage(ExecutionTask tsk)
            {
                // If this is not the specialized report of status icons, show all icons
                if (m_bSampleMode == false)
                {
                    // The status value is used directly as an index into imgStatusIcons. This
                    // holds only while PreloadImages adds one image per ProgressStatus value, in
                    // value order starting at zero.
                    return (int)tsk.Status;
                }
                 
                // Skip over the first row
                if (tsk.ID == "")
                {
                    // This is the sample root, created with a blank ID.
                    return -1;
                }

                // Retrieve the status icon
                return (int)EnumElement.ToEnum(typeof(ProgressStatus), tsk.ID);
            }
         
        }

        private class ProgressNode : TreeListNode
        {

            public ExecutionTask Task;
            System.Windows.Forms.Timer m_tm;
            
            private ExecutionTask.TaskEvent m_ProgressTracking;
            private ExecutionTask.TaskEvent m_StatusChanged;
            private EventHandler m_BeginUpdates;
            private EventHandler m_EndUpdates;

            // Retain the repository item used in the current editor
            public RepositoryItem CurrentEditor;

            /// <summary>
            /// Construct a custom tree node with extensions required to manage a task list
            /// </summary>
            /// <param name="id"></param>
            /// <param name="owner"></param>
            public ProgressNode(int id, TreeListNodes owner) : base (id, owner)
            {

            }

            /// <summary>
            /// Plug the task into the computations for progress reporting
            /// </summary>
            public void Initialize(System.ComponentModel.IContainer container)
            {
                m_ProgressTracking = new ExecutionTask.TaskEvent(Task_ProgressTrackingUpdate);
                m_StatusChanged = new ExecutionTask.TaskEvent(Task_StatusChanged);
                m_BeginUpdates = new EventHandler(Task_BeginUpdates);
                m_EndUpdates = new EventHandler(Task_EndUpdates);

                Task.ProgressTrackingUpdate += m_ProgressTracking;
                Task.StatusChanged += m_StatusChanged;
                Task.BeginUpdating += m_BeginUpdates;
                Task.EndUpdating += m_EndUpdates;

                // Create a timer only when the task displays its elapsed time
                if (Task.StatusDisplay == StatusDisplayOption.ExecutionTime)
                {
                    // Passing the container ties disposal of the timer to the control's
                    // components.
                    m_tm = new System.Windows.Forms.Timer(container);
                    // The tick period is under one second, so each change in the seconds field
                    // appears within 750 ms.
                    m_tm.Interval = 750;
                    m_tm.Tick += new EventHandler(m_tm_Tick);
                }

                // Execute the first update to "prime the pump" for display purposes
                UpdateStatus();
                UpdateNode();
            }

            /// <summary>
            /// Remove remaining interconnections from the tree to ensure no dangling references
            /// are retained or called in the future. Use to remove info when reloading a tree.
            /// </summary>
            public void Uninitialize()
            {
                // The delegate instances stored in Initialize are removed, so the task no longer
                // calls into a node that has been cleared from the tree.
                Task.ProgressTrackingUpdate -= m_ProgressTracking;
                Task.StatusChanged -= m_StatusChanged;
                Task.BeginUpdating -= m_BeginUpdates;
                Task.EndUpdating -= m_EndUpdates;

                if (m_tm != null)
                {
                    m_tm.Enabled = false;
                    m_tm = null;
                }
            }

            private void m_tm_Tick(object sender, EventArgs e)
            {
                // Update the status information
                UpdateNode();

                // Allow the system to process a little code between update cycles
                Application.DoEvents();
            }

            /// <summary>
            /// Process the event by turning on the lock and holding it until it is released
            /// via the complementary event.
            /// </summary>
            /// <param name="obj"></param>
            /// <param name="e"></param>
            private void Task_BeginUpdates(object obj, EventArgs e)
            {
                // Relay the calculation to the primary thread if one is required
                if(this.TreeList.InvokeRequired == true)
                {
                    // Invoke is synchronous, so the raising thread waits until the lock is taken
                    // on the UI thread. This keeps Begin and End in the order the task raised
                    // them.
                    this.TreeList.Invoke(new EventHandler(Task_BeginUpdates), new object[] { obj, e });
                    return;
                }

                // Prevent updates to the tree area while progress accrues
                ((ProgressTree)this.TreeList).Lock();
            }

            /// <summary>
            /// Process the event by turning off the lock and allowing updates to the tree area.
            /// </summary>
            /// <param name="obj"></param>
            /// <param name="e"></param>
            private void Task_EndUpdates(object obj, EventArgs e)
            {
                // Relay the calculation to the primary thread if one is required
                if (this.TreeList.InvokeRequired == true)
                {
                    this.TreeList.Invoke(new EventHandler(Task_EndUpdates), new object[] { obj, e });
                    return;
                }

                // Allow updates to the tree area while progress accrues
                ((ProgressTree)this.TreeList).Unlock();

                // Allow the system to process a little code between update cycles
                Application.DoEvents();
            }

            /// <summary>
            /// Receive a report that the status of a given task has changed and
            /// update the timer state and the display of the node.
            /// </summary>
            /// <param name="tsk"></param>
            void Task_StatusChanged(ExecutionTask tsk)
            {
                // Relay the calculation to the primary thread if one is required
                if (this.TreeList.InvokeRequired == true)
                {
                    // The same handler is re-entered on the UI thread, where InvokeRequired is
                    // false, so the update runs there.
                    this.TreeList.Invoke(new ExecutionTask.TaskEvent(this.Task_StatusChanged), new object[] { tsk });
                    return;
                }

                // Update the timer state
                UpdateStatus();

                // Update the graphical user interface to display the value
                UpdateNode();
            }

            /// <summary>
            /// Receive a report that the progress of a given task has changed and
            /// update the display of the node.
            /// </summary>
            /// <param name="tsk"></param>
            void Task_ProgressTrackingUpdate(ExecutionTask tsk)
            {
                // Relay the calculation to the primary thread if one is required
                if (this.TreeList.InvokeRequired == true)
                {
                    this.TreeList.Invoke(new ExecutionTask.TaskEvent (this.Task_ProgressTrackingUpdate), new object[] { tsk });
                    return;
                }

                // Update the graphical user interface to display the value
                UpdateNode();
            }


            /// <summary>
            /// When a task change is noted, update the display view as suitable for
            /// the task state. This method is designed to be executed in the main
            /// thread to foster same-thread invocation.
            /// </summary>
            private void UpdateNode()
            {
                // Prepare to call the progress status
                string strCaption = EnumElement.ToEnumElement(Task.Status).DisplayName;

                // For failed jobs, show the failure message
                if(Task.Status == ProgressStatus.Failed)
                {
                    // Prepare a message to the user describing the failure
                    if (Task.ErrorInfo != null)
                    {
                        strCaption = Task.ErrorInfo.Message;
                    }
           
                    // Display the message in the status column
                    this.SetValue("Status", strCaption);

                    return;
                }

                // Declare what to do based on the display options
                StatusDisplayOption effoption = Task.EffectiveStatusDisplayOption;
                switch (effoption)
                {
                    case StatusDisplayOption.StatusDescription :
                    {
                        // Provide a bare status display
                        this.SetValue("Status", strCaption);
                        break;
                    }

                    // Other options leave the Status value untouched, so the cell keeps whatever
                    // an earlier update wrote.
                    default :
                    {
                        break;
                    }


                case StatusDisplayOption.RunningNumber:
                    {
                        // Display the number of units completed
                        this.SetValue("Status", Task.UnitsComplete);
                        break;
                    }


                case StatusDisplayOption.RunningNumberOfTotalUnits:
                    {
                        // Display the units completed out of the total
                        this.SetValue("Status",
                            string.Format("{0} of {1}", Task.UnitsComplete, Task.TotalUnits));
                        break;
                    }


                // Only ProgressBar and Gauge get the progress bar editor. Percentage shows this
                // number as plain text.
                case StatusDisplayOption.ProgressBar:
                case StatusDisplayOption.Percentage:
                case StatusDisplayOption.Gauge:
                    {
                        // Set the progress bar to indicate percentage completion
                        this.SetValue("Status", Task.PercentageOfCompletion);
                        break;
                    }

            

                case StatusDisplayOption.ExecutionTime:
                    {
                        // Display the elapsed execution time; the timer tick refreshes it

                        // Prepare to call the progress status
                        System.TimeSpan tsPoint = Task.ElapsedExecutionTime;
                        // For example, 1 day, 2 h, 3 min and 4 s gives "1 days 02:03:04", and 5
                        // min 9 s gives "00:05:09".
                        string strTime = string.Format("{0}{1:00}:{2:00}:{3:00}",
                            tsPoint.Days >= 1 ? string.Format("{0} days ", tsPoint.Days) : "",
                            tsPoint.Hours, tsPoint.Minutes, tsPoint.Seconds);

                        // Concatenate the display state with the time value itself
                        this.SetValue("Status", strCaption + " " + strTime);
                        break;
                    }
                }

                return;
            }

            /// <summary>
            /// Independent of any node updates, set the appropriate state of the
            /// timer based on the task status. Do not update the timer if the task
            /// is not set to show the started time.
            /// </summary>
            private void UpdateStatus()
            {
                if (m_tm != null)
                {
                    if (Task.IsExecuting == true)
                    {
                        if (m_tm.Enabled == false)
                        {
                            m_tm.Start();
                        }
                    }
                    else
                    {
                        if (m_tm.Enabled == true)
                        {
                            m_tm.Stop();
                        }
                    }
                }

                // Reset the cursor state when the progress tree moves from one
                // editor to another
                (this.TreeList as ProgressTree).UpdateCursor();
            }
        }

        /// <summary>
        /// Declare a method for any process that wants access to the underlying task
        /// to retrieve error messages as possible.
        /// </summary>
        public delegate void ErrorDisplayHandler(string strErrorMessage, ExecutionTask tsk, TaskError error);

        /// <summary>
        /// Define an event that will report when an error has been reported via the progress control.
        /// This event will be fired from the thread that is hosting the task. There is no
        /// guarantee that this event will be synchronized with the control, especially
        /// if the process is being executed in a separate thread.
        /// 
        /// The control manages the complexities of program flow in such a way that these
        /// errors may be reported after the task is completed.
        /// </summary>
        public event ErrorDisplayHandler OnErrorDisplay;

        /// <summary>
        /// When the link is opened, display the error message associated with the control if
        /// there is one available.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void treeProgress_OnOpenLink(object sender, EventArgs e)
        {
            // Report the error only when someone is listening
            if (OnErrorDisplay != null)
            {
                // Retrieve the task at the focus of the tree.
                ProgressNode info = treeProgress.FocusedNode as ProgressNode;
                ExecutionTask tsk = info.Task;
                TaskError le = tsk.ErrorInfo;

                // Prepare the message describing the error
                string strErrorMessage;
                if(le != null)
                {
                    strErrorMessage = le.Message;
                }
                else
                {
                    // Without ErrorInfo, the text currently shown in the Status cell is reported.
                    strErrorMessage = info.GetValue("Status").ToString();
                } 

                // Report the error to the listener
                OnErrorDisplay(strErrorMessage, tsk, le);
            }
        }

        /// <summary>
        /// Illustrate the designer to indicate what each task state looks like.
        /// </summary>
        public void PopulateStatusSamples()
        {
            // Announce to the painter that these nodes are supposed to be different
            ((ProgressPaintHelper)treeProgress.Painter.DefaultPaintHelper).SampleMode = true;  

            // Begin loading in the unbound mode to load all elements
            treeProgress.BeginUnboundLoad();

            // Declare the complete list of status as element for this illustration
            List<EnumElement> lstElements = EnumElement.ConstructList(typeof(EVRIVIK.Progress.ProgressStatus));

            // Declare the root node with a blank name so that the icon appears 
            // in the proper columm
            ExecutionUnit tsk = new ExecutionUnit("");
            // The blank ID makes GetImage return -1 in sample mode, so the root row shows no icon.
            tsk.Description = "All status samples";

            // Create the new root node, which is the parent for all others
            CreateProgressNode(tsk);

            // Iterate through all existing enumeration values that might be added
            // as status.
            foreach (EnumElement el in lstElements)
            {
                // Declare the task representing the status illustration
                ExecutionTask subtask = new ExecutionStep(el.ToString());
                subtask.Description = el.DisplayName;

                // The subtask is attached before its node is created, because CreateProgressNode
                // places a node under the node of its task's Parent.
                tsk.AddSubtask(subtask);
                CreateProgressNode(subtask);
            }

            // end the unbound load
            treeProgress.EndUnboundLoad();
            treeProgress.ExpandAll();

        }

        /// <summary>
        /// Preload the status images in the same order as they appear in the tree. This must
        /// be executed exactly once when preparing to process.
        /// </summary>
        private void PreloadImages()
        {
            // Iterate through all existing enumeration values that might be added
            // as status.
            foreach (EnumElement el in EnumElement.ConstructList(typeof(ProgressStatus)))
            {
                // Images are appended in ConstructList order, and GetImage indexes them by the
                // numeric status. The list order and the enum values must stay aligned, or rows
                // show the wrong icon.
                System.Drawing.Bitmap bmp = LoadStatusImage((ProgressStatus)el.Value);
                
                imgStatusIcons.Images.Add(bmp);
            }
        }

        /// <summary>
        /// Structure the complex user interface features of the control after 
        /// it is properly instantiated.
        /// </summary>
        private void ConfigureTree()
        {
            // Create the custom painting services to execute for each node
            treeProgress.Painter.DefaultPaintHelper = new ProgressPaintHelper(imgStatusIcons);

            // Create the editors for the status column and set up the
            // colors of the progress bar
            treeProgress.InitializeProgressEditors();
            UpdateProgressBarAppearance();

            // Display error messages when the failure link is opened
            treeProgress.OnOpenLink += new EventHandler(treeProgress_OnOpenLink);
        }

        /// <summary>
        /// Load the tree with a series of ExecutionTask elements representing the state of processing 
        /// of a modal process. These elements are delivered by clients.
        /// </summary>
        /// <param name="rootTasks"></param>
        public void LoadTasks(List<ExecutionTask> rootTasks)
        {
            // Indicate that this is a live set so that the painter behaves accordingly
            ((ProgressPaintHelper)treeProgress.Painter.DefaultPaintHelper).SampleMode = false;

            // Begin loading in the unbound mode to load all elements
            treeProgress.BeginUnboundLoad();

            // Cut off the timers and other controls for nodes 
            foreach (TreeListNode node in m_mapTaskToNode.Values)
            {
                ((ProgressNode)node).Uninitialize();
            }

            // Isolate each node from existing timers while reloading the tree
            m_mapTaskToNode.Clear();
            treeProgress.Nodes.Clear();

            foreach (ExecutionTask tsk in rootTasks)
            {
                BuildNode(tsk);
            }

            // end the unbound load
            treeProgress.EndUnboundLoad();
            treeProgress.ExpandAll();

            // Connect the progress indications to the tree
            foreach (ExecutionTask tsk in rootTasks)
            {                             
                // Connect up the various parts of the task to the treenode.
                tsk.StatusChanged += new ExecutionTask.TaskEvent(tsk_Update);
                tsk.ProgressTrackingUpdate += new ExecutionTask.TaskEvent(tsk_Update);
            }

        }

        void tsk_Update(ExecutionTask tsk)
        {
            // Release control back to the system
            Application.DoEvents();
        }

        /// <summary>
        /// Given a task reference, build a node containing that reference and
        /// any subtasks attached to the the parent task.
        /// </summary>
        /// <param name="task"></param>
        private void BuildNode (ExecutionTask task)
        {
            // Create a new node representing this task
            CreateProgressNode(task);

            // Insert each subtask of the parent into the view
            List<ExecutionTask> subs = task.Subtasks;
            if (subs != null)
            {
                foreach (ExecutionTask sub in subs)
                {
                    BuildNode(sub);
                }
            }
        }

        /// <summary>
        /// Create a progress node from the information passed from the task, and place it
        /// under the appropriate node or at the root of the tree. 
        /// </summary>
        /// <param name="tsk">Take information from this task to synchronize information</param>
        /// <returns>The progress node describing the progress of this task</returns>
        private ProgressNode CreateProgressNode(ExecutionTask tsk)
        {
            // Identify the parent node that this node should appear under
            TreeListNode nodeParent = null;
            ExecutionTask tskParent = tsk.Parent;
            if (tskParent != null)
            {
                string strParent = tskParent.ID;
                // If the parent's node has not been created yet, or the parent was never loaded,
                // the node is appended at the root level. BuildNode creates parents before
                // children so that this lookup succeeds.
                if (m_mapTaskToNode.ContainsKey(strParent))
                {
                    nodeParent = m_mapTaskToNode[strParent];
                }
            }

            // Create the node underneath the parent
            ProgressNode node =
                    (ProgressNode)(treeProgress.AppendNode(new object[] { tsk.Description, null }, nodeParent));
            node.Task = tsk;

            // Identify the task reference with the newly inserted node
            m_mapTaskToNode.Add(tsk.ID, node);

            // Wire in any callbacks to listen to task events
            node.Initialize(components);
            
            return node;
        }

        /// <summary>
        /// Load in the  image representing the status of a given command. This indicates the
        /// current status, and exists to illustrate the graphical displays on which work has
        /// taken place.
        /// </summary>
        private System.Drawing.Bitmap LoadStatusImage(ProgressStatus status)
        {
            return EVRIVIK.GUI.ProgressControl.StatusImageManager.LoadStatusImage(status);
        }

        private void treeProgress_CustomDrawNodeCell(object sender, CustomDrawNodeCellEventArgs e)
        {
            if (e.Column.FieldName == "Status")
            {
                if (((ProgressNode)e.Node).Task.EffectiveStatusDisplayOption == StatusDisplayOption.StatusDescription)
                {
                    e.Appearance.Font = new Font(e.Appearance.Font.FontFamily, e.Appearance.Font.SizeInPoints, FontStyle.Italic);
                }
            }
        }

        /// <summary>
        /// Choose the repository item of the user interface depending on the status the task.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void treeProgress_CustomNodeCellEdit(object sender, GetCustomNodeCellEditEventArgs e)
        {   
            // Only the status column gets a custom editor
            if (e.Column.FieldName == "Status")
            {
                // Select the text editor as a null editor if there is no error associated with
                // the control.
                ProgressNode ln = (ProgressNode)e.Node;
                if (ln.Task.Status != ProgressStatus.Failed)
                {
                    // Adjust the visibility for the  bar based on the state
                    StatusDisplayOption so = ln.Task.EffectiveStatusDisplayOption;
                    if (so == StatusDisplayOption.Gauge
                        || so == StatusDisplayOption.ProgressBar)
                    {
                        e.RepositoryItem = this.treeProgress.ProgressBar;
                    }
                    else
                    {
                        e.RepositoryItem = this.treeProgress.TextEdit;
                    }
                }
                else if (ln.Task.ErrorInfo != null && this.OnErrorDisplay != null)
                {
                    // Highlight the hyperlink for the message to the user
                    e.RepositoryItem = this.treeProgress.LinkEdit;
                }
                else
                {
                    e.RepositoryItem = this.treeProgress.TextEdit;
                }

                // The chosen editor is recorded because AdjustCursor and
                // treeProgress_ShowingEditor decide whether this cell acts as a link from it.
                ln.CurrentEditor = e.RepositoryItem;
            }
        }

        private void treeProgress_ShowingEditor(object sender, CancelEventArgs e)
        {
            ProgressNode gn = treeProgress.FocusedNode as ProgressNode;
            if (treeProgress.FocusedColumn.FieldName == "Status")
            {
                // Only the link editor may become active. It must open so the single click can
                // raise OpenLink, while every other status cell stays display-only.
                if(gn.CurrentEditor.EditorTypeName != treeProgress.LinkEdit.EditorTypeName)
                {
                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// Support method to ensure the  bar has the same appearance when the 
        /// colors are changed. This attaches some properties not controllable directly,
        /// like the gradation mode.
        /// </summary>
        private void UpdateProgressBarAppearance()
        {
            treeProgress.ProgressBar.StartColor = m_ProgressBackground;
            // The bar blends from the chosen background to white. Both color setters rerun this
            // method, so the gradient follows any color change.
            treeProgress.ProgressBar.EndColor = Color.White;

            treeProgress.ProgressBar.Appearance.BackColor = m_ProgressBackground;
            treeProgress.ProgressBar.Appearance.ForeColor = m_ProgressText;
            treeProgress.ProgressBar.Appearance.GradientMode = System.Drawing.Drawing2D.LinearGradientMode.Vertical;
            treeProgress.ProgressBar.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
        }

        /// <summary>
        /// Select the color of the progress bar, used for visual continuity
        /// purposes. Different environments have different logos, colors,
        /// and other needs that to best highlight the program.
        /// </summary>
        public Color ProgressBackground
        {
            get { return m_ProgressBackground; }
            set
            {
                m_ProgressBackground = value;
                UpdateProgressBarAppearance();
            }
        }

        /// <summary>
        /// Select the text color of the progress bar, used for visual continuity
        /// purposes. Different environments have different logos, colors,
        /// and other needs that to best highlight the program.
        /// </summary>
        public Color ProgressForeground
        {
            get { return m_ProgressText; }
            set
            {
                m_ProgressText = value;
                UpdateProgressBarAppearance();
            }
        }

        //============================================================================
        #region Skin Resizing
        //============================================================================

        public void SetProgressBarSkin(string strSkinName)
        {
            Skin.ApplySkin(treeProgress.ProgressBar, strSkinName);
        }

        public void SetProgressControlSkin(string strSkinName = null)
        {
            string strReportSkinName = strSkinName;
            // With no skin name given, the skin discovered from the parent form is used. If none
            // is found, nothing is applied.
            if (strReportSkinName.IsNullOrEmpty())
            {
                strReportSkinName = Skin.DiscoverSkin(this.ParentForm);
            }

            if (strReportSkinName.IsNotEmpty())
            {
                Skin.ApplySkin(treeProgress, strReportSkinName);
            }
        }
        #endregion

    }




}
