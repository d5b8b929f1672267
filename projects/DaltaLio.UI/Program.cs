/*
 * Provides the application's entry points. Main only shows a stop message, while _Main does the
 * real start-up: it starts instrumentation, initializes HTTPS, sets WinForms rendering and opens
 * the license. A refused license ends the run, and licensing issues ask the user OK or Cancel.
 * With arguments it runs an unattended merge or shows a warning, and never starts the UI;
 * otherwise it runs MainForm. Exceptions are logged, and Finish runs on every path.
 */
using System;
using EVRIVIK.Common;
using System.Windows.Forms;

namespace DaltaLio.UI
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] arguments)
        {
            // Nothing is started here, so a launch has to go through _Main.
            MessageBox.Show("This executable cannot run as a standalone application.\nUse proper shortcut.", 
                "Fatal Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
        }


      public static void _Main(string strProduct, string strDefaultWriter, int licSeed, string[] arguments)
      {
         try
         {
            Support.Instrumentation.Begin();
            EVRIVIK.Net.Internet.Https.Initialize();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string issues = "";
            bool licensed = false;
            try
            {
               // The license can open and still report issues, which leads to the OK or Cancel
               // prompt below.
               licensed = Support.License.OpenLicense(strProduct, strDefaultWriter, licSeed, out issues );
            }
            catch ( Exception xpLic )
            {
               Support.Instrumentation.Exception( xpLic, "" );
               // An exception leaves licensed false, so this text becomes the refusal message.
               issues = "FATAL EXCEPTION\n" + xpLic.Message + "\n" + xpLic.ToString();
            }

            if ( !licensed )
            {
               EVRIVIK.GUI.DevExpressEx.MessageBoxEx.Show( "We found issues with launching our product:\n" + issues + "\nApplication will not start.", "Licensing Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation );
               return;
            }

            // Only OK continues; Cancel or closing the box returns before Diagnostics.
            if( issues.Length > 0 && MessageBox.Show( "We found issues with launching our product:\n" + issues + "\nIf you choose Cancel, application will not start.", "Licensing Warning", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation ) != DialogResult.OK )
               return;

            Support.License.Diagnostics();

            if ( arguments.IsNotEmpty() )
            {
               Support.Instrumentation.Trace.Write( "Lifetime", "????", "" );
               // Relies on enum ordering: Pro and every higher mode allow unattended runs.
               if ( Support.License.Current.Mode >= Support.LicenseMode.Pro )
               {
                  Support.Instrumentation.Trace.Write( "Lifetime", "Unattended run", "" );
                  // For arguments {"a"} this calls Execute("a", ""); any arguments after the
                  // second are ignored.
                  Engine.Merge.UnattendedExecution.Execute( arguments[0], arguments.Length > 1 ? arguments[1] : "" );
               }
               else
                  EVRIVIK.GUI.DevExpressEx.MessageBoxEx.Show( $"The version you are running is {Support.License.Current.LicenseNotice}\nThis version does not support unattended run.", "", MessageBoxButtons.OK, MessageBoxIcon.Warning );
               return;
            }

            Support.Instrumentation.Trace.Write( "Lifetime", "Beginning UI session", "" );
              
            DevExpress.UserSkins.BonusSkins.Register();

            // Blocks until the main form closes.
            Application.Run(new MainForm() { DefaultWriteProvider = strDefaultWriter});

         }
         catch ( Exception xp )
         {
            // The exception is logged, not rethrown.
            Support.Instrumentation.Exception( xp, "" );
         }
         finally
         {
            // Also runs on the early returns above, pairing with Begin.
            Support.Instrumentation.Finish();
         }
      }
   }
}
