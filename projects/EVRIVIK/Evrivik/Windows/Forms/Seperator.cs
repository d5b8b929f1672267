/*
 * Draws an etched horizontal divider two pixels tall. The height is forced to 2 in the constructor
 * and again after every resize. OnPaint draws a dark line over a light one, inset 10 pixels from
 * each side.
 */
namespace Evrivik.Windows.Forms
{
    using System;
    using System.Drawing;
    using System.ComponentModel;
    using System.Windows.Forms;
  
    public class Seperator : System.Windows.Forms.UserControl
    {
        private System.ComponentModel.Container _components = null;

        public Seperator()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();

            Height = 2;
        }

        protected override void Dispose(bool disposing)
        {
            // Clean up any resources being used.
            if (disposing && _components != null)
            {
                _components.Dispose();
            }
            base.Dispose(disposing);
        }


        #region Component Designer generated code

        private void InitializeComponent()
        {
            _components = new System.ComponentModel.Container();
        }
        #endregion


        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged (e);

            // Setting Height below raises OnSizeChanged again; returning early once it is 2 ends
            // that repetition.
            if( Height == 2 ) return;
            Height = 2;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint (e);
            Rectangle r = ClientRectangle;
            r.X += 10;
            r.Width -= 20;
            // The dark top row over the light second row gives the line its sunken look; with 20
            // pixels trimmed, a control narrower than that gets a negative width.
            e.Graphics.DrawLine( SystemPens.ControlDark, r.Left, r.Top, r.Right, r.Top );
            e.Graphics.DrawLine( SystemPens.ControlLightLight, r.Left, r.Top + 1, r.Right, r.Top + 1 );
        }
    }
}
