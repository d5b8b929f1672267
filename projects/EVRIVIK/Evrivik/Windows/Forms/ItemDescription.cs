/*
 * Builds a fixed layout panel for one item. It shows the item's name, a read-only description box,
 * and caption/value label pairs for the X and Y minimum, maximum and normalizer, plus units. Every
 * child control is created in InitializeComponent and handed out unchanged through getter-only
 * properties. The owning form fills in values by setting Text on the returned controls; until it
 * does, they show their placeholder text.
 */
namespace Evrivik.Windows.Forms
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    public class ItemDescription : System.Windows.Forms.UserControl
    {
        /// <summary>
        /// Anchored to all four edges, so it grows with the control, while the smaller labels keep
        /// fixed positions measured from the top-left corner.
        /// </summary>
        private RichTextBox _itemDesc;
        private Label _xNormLabel;
        private Label _xNormText;
        private Label _yNormLabel;
        private Label _yNormText;
        /// <summary>
        /// Anchored left and right, so it widens with the control; its bold 12-point font sets it
        /// apart as the heading.
        /// </summary>
        private Label _itemNameText;
        private Label _yMinText;
        private Label _yMinLabel;
        private Label _xMinText;
        private Label _xMinLabel;
        private Label _yMaxText;
        private Label _yMaxLabel;
        private Label _xMaxText;
        private Label _xMaxLabel;
        private Label _zunitText;
        private Label _zunitLabel;

        /// <summary>
        /// Returns the control itself rather than its text, so callers can change any property, not
        /// only the displayed value.
        /// </summary>
        public RichTextBox ItemDesc
        {
            get { return _itemDesc; }
        }

        public Label ItemNameText
        {
            get { return _itemNameText; }
        }

        public Label XMinLabel
        {
            get { return _xMinLabel; }
        }

        public Label YMinLabel
        {
            get { return _yMinLabel; }
        }

        public Label XMaxLabel
        {
            get { return _xMaxLabel; }
        }

        public Label YMaxLabel
        {
            get { return _yMaxLabel; }
        }

        public Label XNormLabel
        {
            get { return _xNormLabel; }
        }

        public Label ZunitLabel
        {
            get { return _zunitLabel; }
        }
        
        public Label YNormLabel
        {
            get { return _yNormLabel; }
        }

        public Label XMinText
        {
            get { return _xMinText; }
        }

        public Label ZunitText
        {
            get { return _zunitText; }
        }

        public Label YMinText
        {
            get { return _yMinText; }
        }

        public Label XMaxText
        {
            get { return _xMaxText; }
        }

        public Label YMaxText
        {
            get { return _yMaxText; }
        }

        public Label XNormText
        {
            get { return _xNormText; }
        }

        public Label YNormText
        {
            get { return _yNormText; }
        }

        public ItemDescription()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            // Clean up any resources being used.
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            _itemDesc = new System.Windows.Forms.RichTextBox();
            _xNormLabel = new System.Windows.Forms.Label();
            _xNormText = new System.Windows.Forms.Label();
            _yNormLabel = new System.Windows.Forms.Label();
            _yNormText = new System.Windows.Forms.Label();
            _itemNameText = new System.Windows.Forms.Label();
            _yMinText = new System.Windows.Forms.Label();
            _yMinLabel = new System.Windows.Forms.Label();
            _xMinText = new System.Windows.Forms.Label();
            _xMinLabel = new System.Windows.Forms.Label();
            _yMaxText = new System.Windows.Forms.Label();
            _yMaxLabel = new System.Windows.Forms.Label();
            _xMaxText = new System.Windows.Forms.Label();
            _xMaxLabel = new System.Windows.Forms.Label();
            _zunitText = new System.Windows.Forms.Label();
            _zunitLabel = new System.Windows.Forms.Label();
            SuspendLayout();
            // 
            // itemDesc
            // 
            _itemDesc.Anchor = (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
            _itemDesc.BackColor = System.Drawing.SystemColors.ControlLight;
            _itemDesc.BorderStyle = System.Windows.Forms.BorderStyle.None;
            _itemDesc.Cursor = System.Windows.Forms.Cursors.Default;
            _itemDesc.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, (byte)0);
            _itemDesc.ForeColor = System.Drawing.Color.DarkBlue;
            _itemDesc.Location = new System.Drawing.Point(7, 96);
            _itemDesc.Name = "_itemDesc";
            _itemDesc.ReadOnly = true;
            _itemDesc.Size = new System.Drawing.Size(784, 95);
            _itemDesc.TabIndex = 1;
            _itemDesc.TabStop = false;
            _itemDesc.Text = "richTextBox1";
            _itemDesc.SelectionChanged += new EventHandler(richTextBox_SelChange);
            // 
            // xNormLabel
            // 
            _xNormLabel.Location = new System.Drawing.Point(350, 61);
            _xNormLabel.Name = "_xNormLabel";
            _xNormLabel.Size = new System.Drawing.Size(74, 16);
            _xNormLabel.TabIndex = 2;
            _xNormLabel.Text = "X Normalizer:";
            _xNormLabel.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            // 
            // xNormText
            // 
            _xNormText.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, (byte)0);
            _xNormText.ForeColor = System.Drawing.Color.DarkBlue;
            _xNormText.Location = new System.Drawing.Point(421, 61);
            _xNormText.Name = "_xNormText";
            _xNormText.Size = new System.Drawing.Size(367, 16);
            _xNormText.TabIndex = 3;
            _xNormText.Text = "label1";
            _xNormText.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            // 
            // yNormLabel
            // 
            _yNormLabel.Location = new System.Drawing.Point(350, 77);
            _yNormLabel.Name = "_yNormLabel";
            _yNormLabel.Size = new System.Drawing.Size(74, 16);
            _yNormLabel.TabIndex = 4;
            _yNormLabel.Text = "Y Normalizer:";
            _yNormLabel.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            // 
            // yNormText
            // 
            _yNormText.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, (byte)0);
            _yNormText.ForeColor = System.Drawing.Color.DarkBlue;
            _yNormText.Location = new System.Drawing.Point(421, 77);
            _yNormText.Name = "_yNormText";
            _yNormText.Size = new System.Drawing.Size(367, 16);
            _yNormText.TabIndex = 5;
            _yNormText.Text = "label1";
            _yNormText.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            // 
            // ItemNameText
            // 
            _itemNameText.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            _itemNameText.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, (byte)0);
            _itemNameText.ForeColor = System.Drawing.Color.DarkBlue;
            _itemNameText.Location = new System.Drawing.Point(3, 11);
            _itemNameText.Name = "_itemNameText";
            _itemNameText.Size = new System.Drawing.Size(607, 25);
            _itemNameText.TabIndex = 6;
            _itemNameText.Text = "label1";
            // 
            // yMinText
            // 
            _yMinText.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, (byte)0);
            _yMinText.ForeColor = System.Drawing.Color.DarkBlue;
            _yMinText.Location = new System.Drawing.Point(96, 77);
            _yMinText.Name = "_yMinText";
            _yMinText.Size = new System.Drawing.Size(74, 16);
            _yMinText.TabIndex = 10;
            _yMinText.Text = "label1";
            _yMinText.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            // 
            // yMinLabel
            // 
            _yMinLabel.Location = new System.Drawing.Point(4, 77);
            _yMinLabel.Name = "_yMinLabel";
            _yMinLabel.Size = new System.Drawing.Size(104, 16);
            _yMinLabel.TabIndex = 9;
            _yMinLabel.Text = "Y Minmum Value:";
            _yMinLabel.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            // 
            // xMinText
            // 
            _xMinText.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, (byte)0);
            _xMinText.ForeColor = System.Drawing.Color.DarkBlue;
            _xMinText.Location = new System.Drawing.Point(96, 61);
            _xMinText.Name = "_xMinText";
            _xMinText.Size = new System.Drawing.Size(74, 16);
            _xMinText.TabIndex = 8;
            _xMinText.Text = "label1";
            _xMinText.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            // 
            // xMinLabel
            // 
            _xMinLabel.Location = new System.Drawing.Point(4, 61);
            _xMinLabel.Name = "_xMinLabel";
            _xMinLabel.Size = new System.Drawing.Size(104, 16);
            _xMinLabel.TabIndex = 7;
            _xMinLabel.Text = "X Minimum Value:";
            _xMinLabel.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            // 
            // yMaxText
            // 
            _yMaxText.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, (byte)0);
            _yMaxText.ForeColor = System.Drawing.Color.DarkBlue;
            _yMaxText.Location = new System.Drawing.Point(270, 77);
            _yMaxText.Name = "_yMaxText";
            _yMaxText.Size = new System.Drawing.Size(74, 16);
            _yMaxText.TabIndex = 12;
            _yMaxText.Text = "label1";
            _yMaxText.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            // 
            // yMaxLabel
            // 
            _yMaxLabel.Location = new System.Drawing.Point(174, 77);
            _yMaxLabel.Name = "_yMaxLabel";
            _yMaxLabel.Size = new System.Drawing.Size(170, 16);
            _yMaxLabel.TabIndex = 11;
            _yMaxLabel.Text = "Y Maximum Value:";
            _yMaxLabel.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            // 
            // xMaxText
            // 
            _xMaxText.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, (byte)0);
            _xMaxText.ForeColor = System.Drawing.Color.DarkBlue;
            _xMaxText.Location = new System.Drawing.Point(270, 61);
            _xMaxText.Name = "_xMaxText";
            _xMaxText.Size = new System.Drawing.Size(74, 16);
            _xMaxText.TabIndex = 14;
            _xMaxText.Text = "label1";
            _xMaxText.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            // 
            // xMaxLabel
            // 
            _xMaxLabel.Location = new System.Drawing.Point(174, 61);
            _xMaxLabel.Name = "_xMaxLabel";
            _xMaxLabel.Size = new System.Drawing.Size(170, 16);
            _xMaxLabel.TabIndex = 13;
            _xMaxLabel.Text = "X Maximum Value:";
            _xMaxLabel.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            // 
            // zunitText
            // 
            _zunitText.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, (byte)0);
            _zunitText.ForeColor = System.Drawing.Color.DarkBlue;
            _zunitText.Location = new System.Drawing.Point(674, 41);
            _zunitText.Name = "_zunitText";
            _zunitText.Size = new System.Drawing.Size(114, 14);
            _zunitText.TabIndex = 16;
            _zunitText.Text = "label1";
            _zunitText.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            // 
            // zunitLabel
            // 
            _zunitLabel.Location = new System.Drawing.Point(632, 41);
            _zunitLabel.Name = "_zunitLabel";
            _zunitLabel.Size = new System.Drawing.Size(36, 14);
            _zunitLabel.TabIndex = 15;
            _zunitLabel.Text = "Units:";
            _zunitLabel.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            // 
            // ItemDescription
            // 
            BackColor = System.Drawing.SystemColors.ControlLight;
            Controls.Add(_xMaxText);
            Controls.Add(_xMaxLabel);
            Controls.Add(_yMaxText);
            Controls.Add(_yMaxLabel);
            Controls.Add(_yMinText);
            Controls.Add(_yMinLabel);
            Controls.Add(_xMinText);
            Controls.Add(_xMinLabel);
            Controls.Add(_itemNameText);
            Controls.Add(_zunitText);
            Controls.Add(_zunitLabel);
            Controls.Add(_yNormText);
            Controls.Add(_yNormLabel);
            Controls.Add(_xNormText);
            Controls.Add(_xNormLabel);
            Controls.Add(_itemDesc);
            Name = "ItemDescription";
            Size = new System.Drawing.Size(796, 194);
            ResumeLayout(false);

        }

        /// <summary>
        /// Collapses any selection back to an empty caret at the start, so clicking or dragging in
        /// the read-only description never leaves text highlighted.
        /// </summary>
        private void richTextBox_SelChange(object sender, EventArgs e)
        {
            RichTextBox rtb = (RichTextBox) sender;
            rtb.Select(0, 0);
        }
    }
}
