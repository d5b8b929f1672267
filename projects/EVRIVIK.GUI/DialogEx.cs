/*
 * Shows modal dialogs for picking a file to open, a file name to save, or a folder, and returns
 * the chosen path or "" when nothing is chosen. The open and save overloads both build the same
 * extension filter in GetFileNameImpl; the overloads without initialDir pass null, which leaves
 * the dialog's default start folder.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Reflection;

namespace EVRIVIK.GUI
{
    public class DialogEx
    {
        public static string GetFileName(string[] fileExtensions, string prompt)
        {
            return GetFileName(fileExtensions, prompt, null);
        }
        public static string GetFileName(string[] fileExtensions, string prompt, string initialDir)
        {
            return GetFileNameImpl(new OpenFileDialog(), fileExtensions, prompt, initialDir);
        }
        public static string ChooseFileName(string[] fileExtensions, string prompt)
        {
            return ChooseFileName(fileExtensions, prompt, null);
        }
        public static string ChooseFileName(string[] fileExtensions, string prompt, string initialDir)
        {
            // CheckFileExists is false, so a name for a file that does not exist yet is accepted.
            return GetFileNameImpl(new SaveFileDialog() { CheckFileExists = false }, fileExtensions, prompt, initialDir);
        }
        private static string GetFileNameImpl(FileDialog chooseFileDialog, string[] fileExtensions, string prompt, string initialDir)
        {
            chooseFileDialog.Title = prompt;
            if (!string.IsNullOrEmpty(initialDir))
            {
                chooseFileDialog.InitialDirectory = initialDir;
            }
            List<string> filter = new List<string>();
            foreach (string extension in fileExtensions)
            {
                // Each extension becomes one filter pair; {"txt","csv"} joins into "txt files
                // |*.txt|csv files |*.csv".
                filter.Add(string.Format("{0} files |*.{0}",extension));
            }
            // With no extensions the dialog is never shown and "" is returned.
            if (filter.Count == 0) return "";
            chooseFileDialog.Filter = string.Join("|",filter.ToArray());
            // FilterIndex is 1-based, so the first extension's filter is preselected.
            chooseFileDialog.FilterIndex = 1;
            chooseFileDialog.RestoreDirectory = true;
            if (chooseFileDialog.ShowDialog() == DialogResult.OK)
            {
                return chooseFileDialog.FileName;
            }
            return "";
        }
        public static string GetFolderName(string strCaption)
        {
            return GetFolderName(strCaption, null);
        }
        public static string GetFolderName(string strCaption, string rootFolder)
        {
            Shell32.ShellClass objShell = new Shell32.ShellClass();
            // A null rootFolder is passed as Missing.Value so the optional root argument is left
            // out.
            Shell32.Folder2 folder = (Shell32.Folder2)objShell.BrowseForFolder(0,strCaption,0,
                    (object)rootFolder ?? Missing.Value);
            if (folder == null) return "";
            return folder.Self.Path; 
        }
    }
}
