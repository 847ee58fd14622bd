/*
 * Installs a driver by running the system InfDefaultInstall tool on a setup file through cmd.exe,
 * and forwards a nonzero exit code as the process exit code. A separate instance method asks WMI
 * whether a system driver with a given name exists; Main never calls it.
 */
using System;
using System.Diagnostics;
using System.Management;

namespace driver_installer
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("Install driver...\r\n");

            // The setup file is located by swapping the executable name for the .inf name, so it
            // must sit beside the executable, and the executable must keep its name.
            string path = System.Reflection.Assembly.GetEntryAssembly().Location;
            path = path.Replace("driver_installer.exe", "mchpcdc.inf");

            Process proc = new Process();
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.RedirectStandardError = true;
            proc.StartInfo.FileName = "cmd.exe";
            // The path is wrapped in quotes so a folder name with spaces stays one argument; /c
            // makes cmd exit with the tool's exit code.
            proc.StartInfo.Arguments = @"/c C:\Windows\System32\InfDefaultInstall.exe " + @"""" + path + @"""";
            proc.Start();
            // ExitCode can only be read once the process has exited, otherwise it throws.
            proc.WaitForExit(); // this is needed!
            int exitCode = proc.ExitCode;
            proc.Dispose();

            if (exitCode != 0)
            {
                Console.WriteLine("Driver could not be installed");
                Environment.ExitCode = exitCode;
                return;
            }
            Console.WriteLine("Driver has been installed");
        }

        public bool isDriverInstalled(String driverName)
        {
            Console.WriteLine("Searching for driver...");

            // Backslashes and single quotes are escaped so the name fits inside the quoted WQL
            // condition; null becomes an empty name.
            string escapedName = (driverName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");

            ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                new SelectQuery("Win32_SystemDriver")
                {
                    Condition = $"Name = '{escapedName}'"
                });

            // Any matching driver counts as installed.
            if (searcher.Get().Count > 0)
            {
                Console.WriteLine("Driver exists.");
                return true;
            }

            Console.WriteLine("Driver could not be found.");
            return false;
        }
    }
}
