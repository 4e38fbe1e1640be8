using System;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using System.Diagnostics;

namespace Uninstall
{
    /// <summary>
    /// Removes the application's local data folder and this tool's own folder, shows a notice, then
    /// ends running server processes.
    /// </summary>
    class Program
    {
        static string updatesFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\GNG Print Server";
        static string appPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        
        static void Main(string[] args)
        {
            // Recursive delete; throws if the folder is missing, so the remaining steps would not
            // run.
            Directory.Delete(updatesFolder, true);
            // Deletes the folder holding this running executable.
            Directory.Delete(appPath, true);
            MessageBox.Show("Uninstall finished!!!", "ELLEVIA Print Server");
            Process[] ProcessList = Process.GetProcessesByName("VeldaNor");
            foreach (Process Proc in ProcessList) 
            { 
                Proc.Kill(); 
            } 
            
        }
    }
}
