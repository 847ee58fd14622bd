using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    public class DriverInstallerTests
    {
        private static readonly string program = Path.Combine(Files.root, "driver_installer/bin/Debug/net48/driver_installer.exe");

        // driver_installer started as the README says: the Windows stand-ins first on PATH
        private static string install(string exe, string store)
        {
            // Stdout is read to its end before WaitForExit, so a full pipe cannot stall the child.
            ProcessStartInfo start = new ProcessStartInfo("mono", exe) { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["PATH"] = Path.Combine(Files.root, "stubs/windows") + ":" + Environment.GetEnvironmentVariable("PATH");
            start.EnvironmentVariables["DRIVER_STORE"] = store;
            using (Process p = Process.Start(start))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void installsTheDriverFromTheInfBesideTheProgram()
        {
            string store = Files.tempDir();
            string output = install(program, store);
            Assert.Contains("Install driver...", output);
            Assert.EndsWith("Driver has been installed\n", output);
            // The store must then hold exactly one file, named usbser.
            Assert.Equal(new[] { "usbser" }, Array.ConvertAll(Directory.GetFiles(store), Path.GetFileName));

            // With the .inf taken away the installer fails, says so and records nothing
            string bare = Files.tempDir();
            // Only the program and its System.Management.dll are copied, so the .inf beside the
            // built program is missing.
            foreach (string name in new[] { "driver_installer.exe", "System.Management.dll" })
            {
                File.Copy(Path.Combine(Path.GetDirectoryName(program), name), Path.Combine(bare, name));
            }
            string emptyStore = Path.Combine(Files.tempDir(), "store");
            Assert.EndsWith("Driver could not be installed\n", install(Path.Combine(bare, "driver_installer.exe"), emptyStore));
            // Passes whether the store folder was never made or is empty.
            Assert.False(Directory.Exists(emptyStore) && Directory.GetFiles(emptyStore).Length > 0);
        }

        [Fact]
        public void isDriverInstalledFindsOnlyTheInstalledName()
        {
            string store = Files.tempDir();
            Environment.SetEnvironmentVariable("DRIVER_STORE", store);
            driver_installer.Program installer = new driver_installer.Program();
            Assert.False(installer.isDriverInstalled("usbser"));

            install(program, store);
            Assert.True(installer.isDriverInstalled("usbser"));
            Assert.False(installer.isDriverInstalled("usbccgp"));
            // A name with a quote must not widen the query to match usbser, nor may one with a
            // trailing backslash.
            Assert.False(installer.isDriverInstalled("x' OR Name = 'usbser"));
            Assert.False(installer.isDriverInstalled("usbser\\"));
        }
    }
}
