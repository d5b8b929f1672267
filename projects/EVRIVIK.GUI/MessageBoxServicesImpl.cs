using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace EVRIVIK.GUI
{
    /// <summary>
    /// Hidden form used to measure text for padding message box strings.
    /// </summary>
    public class MessageBoxServicesImpl : System.Windows.Forms.Form
    {
        private System.Windows.Forms.Label label1;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        #region Initialization

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if(components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.SuspendLayout();

            // Do not alter the generated code by the designer
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(38, 36);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(35, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "label1";
            // 
            // MessageBoxServicesImpl
            // 
            this.ClientSize = new System.Drawing.Size(292, 273);
            this.Controls.Add(this.label1);
            this.Name = "MessageBoxServicesImpl";
            this.Text = "MessageBoxServicesImpl";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
        /// <summary>
        /// Creates the form and its controls.
        /// </summary>
        public MessageBoxServicesImpl()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
        }

        #region Services
        public string CalibratePadding(string matchingText)
        {
            // A single space is the default base text.
            return CalibratePadding(matchingText," ");
        }

        public string CalibratePadding(string matchingText, string baseText)
        {
            //
            // Without a message there is nothing to measure
            //
            if (matchingText == null)
            {
                // With no message, a non-blank base text is returned as is; otherwise the result
                // is null.
                if (baseText != null && baseText.Trim().Length != 0)
                    return baseText;
                return null;
            }
            // An empty message returns the base text unchanged, which may be null.
            if (matchingText.Length == 0)
                return baseText;

            // Reading Handle creates the form's window, so measuring works without the form being
            // shown.
            using (Graphics graphics = Graphics.FromHwnd(Handle))
            {
                //
                // Now - the padded string (which will be returned to user) should
                // be measured. It's size should be as minimal as possible string that is
                // still larger than the message string.
                //

                //
                // We first measure one symbol
                //
                SizeF	signSize = graphics.MeasureString("|", label1.Font);
                //
                // Now - we measure the message text size.
                //
                SizeF	messageSize = graphics.MeasureString(matchingText, label1.Font);
            
                //
                // This is evidently the time to make up the normal string if it is shorter,
                // than required background string.
                //
                String	normalString = baseText;
            
                //
                // Now we measure the normal text size also.
                //
                SizeF	normalSize = graphics.MeasureString(normalString, label1.Font);

                // 
                // If the normalString is longer than message, normalString should be immediately returned
                //
                if (normalSize.Width >= messageSize.Width)
                    return normalString;

                //
                // And then we increment the size of the normal string
                // using spaces until the size of string is normal
                // 
                while (normalSize.Width < messageSize.Width)
                {
                    // Spaces are added until the width reaches the message, and then one is
                    // dropped, so the result is the widest padding still narrower than the
                    // message. Example: message 100, base 60, space 4 units: ten spaces reach 100,
                    // nine are kept, giving width 96.
                    normalString += " ";
                    // MeasureString leaves out trailing spaces by default, so a "|" is appended
                    // and its width subtracted to count the padding.
                    normalSize	  = graphics.MeasureString(normalString+"|", label1.Font);
                    normalSize	  = new SizeF(normalSize.Width-signSize.Width,normalSize.Height);
                }
                //
                // Then we shorten the background string by a single character
                // in order not to face extra fight with the caustic providence.
                //
                normalString = normalString.Substring(0, normalString.Length-1);

                //
                // Then we return the result.
                //
                return normalString;
            }
        }
        #endregion
    }
}
