/*
 * Shows an image in a borderless, centered window with no taskbar entry, sized to the image.
 * Splash owns one SplashForm created along with it. Show displays that form and then raises Popup,
 * and Close closes it. Areas painted in the form's back colour are made see-through by setting
 * TransparencyKey to BackColor.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Evrivik.Windows.Forms
{
	/// <summary>
	/// Splash screen functionality.
	/// </summary>
	public class Splash
	{
        /// <summary>
        /// A plain delegate field rather than an event, so holders can also replace or invoke it;
        /// Show calls it only when something is attached.
        /// </summary>
        public EventHandler Popup;

        public Image Image
        {
            get { return _form.BackgroundImage; }
            set { 
                _form.BackgroundImage = value;
                // A null image throws here, after BackgroundImage has already been set to null.
                _form.Width = value.Width;
                _form.Height = value.Height;
            }
        }

        private SplashForm _form = new SplashForm();

        #region Constructors
        public Splash()
        {
        }

        public Splash(Image image)
        {
            _form.BackgroundImage = image;
            _form.Width = image.Width;
            _form.Height = image.Height;
        }
        #endregion

        public void Show(Image image)
        {
            _form.BackgroundImage = image;
            _form.Width = image.Width;
            _form.Height = image.Height;
            Show();
        }

        public void Show()
        {
            _form.Show();
            if (Popup == null)
                return;
            Popup(this, EventArgs.Empty);
        }

        public void Close()
        {
            _form.Close();
        }
	}

    internal class SplashForm : Form
    {
        public SplashForm()
        {
            InitializeComponent();
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            ClientSize = new System.Drawing.Size(292, 266);
            ControlBox = false;
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "SplashForm";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "SplashForm";
            TransparencyKey = BackColor;
        }
    }

}
