/*
 * Keeps an application to one running copy. A named mutex built from the entry assembly's file
 * name shows whether another copy exists. If one does, that copy's main window is restored and
 * brought to the front instead of a new copy starting. Run(Form) does the check, the activation
 * and Application.Run, while Run() only does the check.
 */
using System.Runtime.InteropServices;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO;
using System.Reflection;

namespace Utility.SingleInstance
{
    public class SingleApplication
    {
        private static Mutex mutex;

        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        private static extern int ShowWindow(System.IntPtr hwnd, int cmdShow);

        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern int SetForegroundWindow(System.IntPtr hwnd);

        [DllImport("user32.dll", EntryPoint = "IsIconic")]
        private static extern int IsIconic(System.IntPtr hwnd);


        /// <summary>
        /// Returns the main window of the first other process with the same name and executable
        /// path that has a main window, or zero if none is found.
        /// </summary>
        private static System.IntPtr GetRunningInstance()
        {
            System.IntPtr hw = System.IntPtr.Zero;
            Process current = Process.GetCurrentProcess();
            foreach (Process process in Process.GetProcessesByName(current.ProcessName))
            {
                // Only a process running the same executable path is activated. A same-named
                // process from another folder is skipped, and so is one whose main module cannot
                // be read (another user's or session's).
                try
                {
                    if ((process.Id != current.Id) && (process.MainModule.FileName == current.MainModule.FileName))
                    {
                        if (process.MainWindowHandle != System.IntPtr.Zero)
                        {
                            hw = process.MainWindowHandle;
                            break;
                        }

                    }
                }
                catch (System.ComponentModel.Win32Exception)
                {
                }
            }
            return hw;
        }

        private static void HandleRunningInstance()
        {
            System.IntPtr hw = GetRunningInstance();
            if (hw != System.IntPtr.Zero)
            {
                // A minimized window is restored with SW_RESTORE before it is made the foreground
                // window.
                if (IsIconic(hw) != 0)
                    ShowWindow(hw, 0x9); // SW_RESTORE

                // Active
                SetForegroundWindow(hw);
            }
        }

        public static bool Run(Form frmMain)
        {
            if (IsInstanceAlreadyRuning())
            {
                HandleRunningInstance();
                return false;
            }
            // Blocks until the main form closes, so true is returned only after the application
            // has finished.
            Application.Run(frmMain);
            return true;
        }

        public static bool Run()
        {
            if (IsInstanceAlreadyRuning())
            {
                return false;
            }
            return true;
        }

        private static bool IsInstanceAlreadyRuning()
        {
            // The "Global\\" prefix puts the mutex in the machine-wide namespace, so copies in
            // other user sessions are detected too. Because only the file name is used, an
            // executable with the same file name in another folder also counts as running.
            string mutexKey = "Global\\";
            FileInfo fileInfo = new FileInfo(Assembly.GetEntryAssembly().Location);
            mutexKey += fileInfo.Name;

            bool notExists;
            // notExists is true only when this call created the mutex, and only then is ownership
            // released. The static field keeps the mutex referenced for the life of the process,
            // so later copies find the name in use.
            mutex = new Mutex(true, mutexKey, out notExists);

            if (notExists) mutex.ReleaseMutex();
            return !notExists;
        }

    }
}
