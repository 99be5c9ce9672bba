/*
 * Writes timestamped messages to a text file in a folder under the user's temp directory, and also
 * echoes them to a console once one is attached. The constructor builds the log path.
 * AttachToConsolApp turns off silent mode and obtains a console, so it must run before
 * AppendString, AppendLine or ShowHelp for their text to appear on screen. The three write methods
 * catch and discard every exception, so a failed write does not interrupt the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace DownloadFiles
{
    public class Log
    {
        private string _logFile = string.Empty;
        /// <summary>
        /// Starts true, so nothing is echoed to the console until AttachToConsolApp clears it, and
        /// no method sets it back.
        /// </summary>
        private bool _isSilent = true;
        private string _logPath;
        /// <summary>
        /// Passed to AttachConsole, this value makes Windows attach to the parent process's console
        /// instead of a given process id.
        /// </summary>
        private const int ATTACH_PARENT_PROCESS = -1;
        private string _logFolder = Path.GetTempPath() + @"\" + "Fabrikam";

        [DllImport("kernel32.dll")]
        static extern bool AttachConsole(int dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool FreeConsole();

        [DllImport("kernel32.dll", SetLastError=true)]
        static extern bool AllocConsole();

        [DllImport("user32.dll")]
        static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", SetLastError = true)]
        static extern uint GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId);


        /// <summary>
        /// Creates the log folder if it does not exist and joins it with fileName. The file itself
        /// is created by the first File.AppendAllText call.
        /// </summary>
        public Log(string fileName)
        {
            _logFile = fileName;
            if (!Directory.Exists(_logFolder))
            {
                Directory.CreateDirectory(_logFolder);
            }
            _logPath = String.Format("{0}\\{1}", _logFolder, _logFile);
        }
        public void AppendString(string text)
        {
            try
            {
                if (!_isSilent)
                {
                    Console.WriteLine(text);
                }
                if (_logPath != null)
                {
                    // No line break is written here, so consecutive calls run together on one line
                    // of the file; AppendLine supplies the break. Each entry begins with the local
                    // short date, the short time and a tab.
                    File.AppendAllText(_logPath, $"{ DateTime.Now.ToShortDateString()} { DateTime.Now.ToShortTimeString()}\t{text}");
                }
            }
            catch { }
        }
        public void ShowHelp()
        {
            try
            {
                string header = "Input arguments: \n";
                string silentMode = "/q - Silent mode; \n";
                string sourcePath = "/s - Source path; \n";
                string destinationPath = "/d - destination path; \n";
                string timeOut = "/t - time out (min) \n";
                string example = "Example: /q /s\"http://testsite/app.exe\" /d\"c:\\app.exe\" /t20";
                // All six parts go to the console, but only the example line goes to the log file.
                if (!_isSilent)
                {
                    Console.WriteLine(header);
                    Console.WriteLine(silentMode);
                    Console.WriteLine(sourcePath);
                    Console.WriteLine(destinationPath);
                    Console.WriteLine(timeOut);
                    Console.WriteLine(example);
                }
                if (_logPath != null)
                {
                    File.AppendAllText(_logPath, $"{DateTime.Now.ToShortDateString()} { DateTime.Now.ToShortTimeString()}\t{example}");
                }
            }
            catch { }
        }
        public void AttachToConsolApp()
        {
            _isSilent = false;
            //Get process of the foreground window
            IntPtr hwnd = GetForegroundWindow();
            int pid;
            // The process that owns the foreground window is treated as the shell that launched
            // the program, and its name decides how a console is obtained.
            GetWindowThreadProcessId(hwnd, out pid);
            Process parent = Process.GetProcessById(pid);
            if (parent.ProcessName == "cmd")
            {
                // The program attaches to the parent's existing console, so output appears in the
                // same command window.
                AttachConsole(ATTACH_PARENT_PROCESS); // Attach to console app C:\Windows\system32\cmd.exe
            }
            else
            {
                AllocConsole(); //Powershell - C:\Windows\system32
            }

        }
        public void FreeConsoleApp()
        {
            Console.WriteLine("Press 'Enter' key ...");
            // The prompt is only printed; no key press is awaited before the process detaches from
            // the console.
            FreeConsole(); 
        }
        public void AppendLine(string text)
        {
            try
            {
                if (_logPath != null)
                {
                    // AppendString already ends its console output with WriteLine, so the extra
                    // CRLF goes only to the file.
                    AppendString(text);
                    File.AppendAllText(_logPath, "\r\n");
                }
            }
            catch { }
        }
    }
}
