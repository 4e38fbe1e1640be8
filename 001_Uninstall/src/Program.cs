/*
 * Deletes the per-user data folder and this tool's own folder, tells the user, then kills
 * processes with a given name.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using System.Diagnostics;

namespace Uninstall
{
    class Program
    {
        static string updatesFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\GNG Print Server";
        /// <summary>
        /// Folder holding the running assembly, meaning wherever the tool was launched from.
        /// </summary>
        static string appPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        
        static void Main(string[] args)
        {
            // Recursive delete, when the folder is there.
            if (Directory.Exists(updatesFolder)) Directory.Delete(updatesFolder, true);
            // Deletes this tool's folder; Windows keeps the running executable.
            try { Directory.Delete(appPath, true); } catch { }
            // The box is modal, so the process kill below waits until the user dismisses it.
            MessageBox.Show("Uninstall finished!!!", "ELLEVIA Print Server");
            Process[] ProcessList = Process.GetProcessesByName("VeldaNor");
            foreach (Process Proc in ProcessList) 
            { 
                Proc.Kill(); 
            } 
            
        }
    }
}
