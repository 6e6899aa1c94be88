/*
 * Keeps "Style Jukebox.exe" in the startup folder running by relaunching it whenever its process
 * is gone and no closed.data marker is there, polling every two seconds. It exits once the process
 * has stopped and the marker is present.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Windows.Forms;

namespace AppManager
{
    class Program
    {
        private static string AppFolderPath = string.Empty;

        static void Main(string[] args)
        {
            AppFolderPath = Application.StartupPath;

            do
            {
                if (!IsStyleJukeboxRunning() && HasStyleJukeboxCrashed())
                {
                    StartStyleJukebox();
                    // Gives the launched process time to appear in the process list before the
                    // loop checks again.
                    System.Threading.Thread.Sleep(3000);
                }

                System.Threading.Thread.Sleep(2000);

            } while (IsStyleJukeboxRunning() || HasStyleJukeboxCrashed());
        }

        private static void StartStyleJukebox()
        {
            Process.Start(AppFolderPath + "\\Style Jukebox.exe");
        }

        private static bool IsStyleJukeboxRunning()
        {
            if (Process.GetProcessesByName("Style Jukebox").Count() == 0)
            { return false; }
            else
            { return true; }
        }

        private static bool HasStyleJukeboxCrashed()
        {
            // A missing marker counts as a crash, so it keeps the loop in Main going.
            if (System.IO.File.Exists(AppFolderPath + "\\closed.data"))
            { return false; }
            else
            { return true; }
        }
    }
}
