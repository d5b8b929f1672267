/*
 * Shows four caption/value label pairs for X and Y minimum and maximum in one column, 24 pixels
 * apart. From the top they run X min, Y min, X max, Y max. The labels are created once in
 * InitializeComponent and exposed through getter-only properties so the caller can set their Text;
 * until then the value labels show "label1".
 */
namespace Evrivik.Windows.Forms
{
    using System.Drawing;
    using System.Windows.Forms;

    public class ItemInfo : System.Windows.Forms.UserControl
    {
        private Label _xMaxText;
        private Label _xMaxLabel;
        private Label _yMaxText;
        private Label _yMaxLabel;
        private Label _yMinText;
        private Label _yMinLabel;
        private Label _xMinText;
        private Label _xMinLabel;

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

        public Label XMinText
        {
            get { return _xMinText; }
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

        public ItemInfo()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            _xMaxText = new System.Windows.Forms.Label();
            _xMaxLabel = new System.Windows.Forms.Label();
            _yMaxText = new System.Windows.Forms.Label();
            _yMaxLabel = new System.Windows.Forms.Label();
            _yMinText = new System.Windows.Forms.Label();
            _yMinLabel = new System.Windows.Forms.Label();
            _xMinText = new System.Windows.Forms.Label();
            _xMinLabel = new System.Windows.Forms.Label();
            SuspendLayout();
            // 
            // xMaxText
            // 
            _xMaxText.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, (byte)0);
            _xMaxText.ForeColor = System.Drawing.Color.DarkBlue;
            _xMaxText.Location = new System.Drawing.Point(128, 64);
            _xMaxText.Name = "_xMaxText";
            _xMaxText.Size = new System.Drawing.Size(100, 16);
            _xMaxText.TabIndex = 39;
            _xMaxText.Text = "label1";
            _xMaxText.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            // 
            // xMaxLabel
            // 
            _xMaxLabel.Location = new System.Drawing.Point(16, 64);
            _xMaxLabel.Name = "_xMaxLabel";
            _xMaxLabel.Size = new System.Drawing.Size(104, 16);
            _xMaxLabel.TabIndex = 38;
            _xMaxLabel.Text = "X Maximum Value:";
            _xMaxLabel.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            // 
            // yMaxText
            // 
            _yMaxText.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, (byte)0);
            _yMaxText.ForeColor = System.Drawing.Color.DarkBlue;
            _yMaxText.Location = new System.Drawing.Point(128, 88);
            _yMaxText.Name = "_yMaxText";
            _yMaxText.Size = new System.Drawing.Size(100, 16);
            _yMaxText.TabIndex = 37;
            _yMaxText.Text = "label1";
            _yMaxText.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            // 
            // yMaxLabel
            // 
            _yMaxLabel.Location = new System.Drawing.Point(16, 88);
            _yMaxLabel.Name = "_yMaxLabel";
            _yMaxLabel.Size = new System.Drawing.Size(104, 16);
            _yMaxLabel.TabIndex = 36;
            _yMaxLabel.Text = "Y Maximum Value:";
            _yMaxLabel.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            // 
            // yMinText
            // 
            _yMinText.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, (byte)0);
            _yMinText.ForeColor = System.Drawing.Color.DarkBlue;
            _yMinText.Location = new System.Drawing.Point(128, 40);
            _yMinText.Name = "_yMinText";
            _yMinText.Size = new System.Drawing.Size(100, 16);
            _yMinText.TabIndex = 35;
            _yMinText.Text = "label1";
            _yMinText.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            // 
            // yMinLabel
            // 
            _yMinLabel.Location = new System.Drawing.Point(16, 40);
            _yMinLabel.Name = "_yMinLabel";
            _yMinLabel.Size = new System.Drawing.Size(104, 16);
            _yMinLabel.TabIndex = 34;
            _yMinLabel.Text = "Y Minmum Value:";
            _yMinLabel.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            // 
            // xMinText
            // 
            _xMinText.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, (byte)0);
            _xMinText.ForeColor = System.Drawing.Color.DarkBlue;
            _xMinText.Location = new System.Drawing.Point(128, 16);
            _xMinText.Name = "_xMinText";
            _xMinText.Size = new System.Drawing.Size(100, 16);
            _xMinText.TabIndex = 33;
            _xMinText.Text = "label1";
            _xMinText.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            // 
            // xMinLabel
            // 
            _xMinLabel.Location = new System.Drawing.Point(16, 16);
            _xMinLabel.Name = "_xMinLabel";
            _xMinLabel.Size = new System.Drawing.Size(104, 16);
            _xMinLabel.TabIndex = 32;
            _xMinLabel.Text = "X Minimum Value:";
            _xMinLabel.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            // 
            // ItemInfo
            // 
            Controls.Add(_xMaxText);
            Controls.Add(_xMaxLabel);
            Controls.Add(_yMaxText);
            Controls.Add(_yMaxLabel);
            Controls.Add(_yMinText);
            Controls.Add(_yMinLabel);
            Controls.Add(_xMinText);
            Controls.Add(_xMinLabel);
            Name = "ItemInfo";
            Size = new System.Drawing.Size(250, 144);
            ResumeLayout(false);

        }
    }
}
