using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using MetroFramework.Controls;
using PC81;
using PC81.Properties;
using Xunit;

namespace Tests
{
    /// <summary>
    /// PC81's Main with the device stand-in on the serial link (stubs/device/start). PC81 and
    /// these tests run with stubs/device/modemlines.so preloaded, as the README says.
    /// </summary>
    public sealed class DeviceFixture : IDisposable
    {
        /// <summary>
        /// The flash file, its key file and every update file the tests write live in this one
        /// folder for the whole class.
        /// </summary>
        public readonly string dir = Files.tempDir();
        public readonly Main main;
        /// <summary>
        /// Only the last started process is kept, so stopDevice must run before startDevice starts
        /// another on the same flash file.
        /// </summary>
        private Process device;

        public DeviceFixture()
        {
            startDevice("1.2.3");
            main = Ui.run(() => { Main m = new Main(); m.Show(); return m; });
        }

        public string flash
        {
            get { return Path.Combine(dir, "flash.bin"); }
        }

        public void startDevice(string firmware)
        {
            // The start script gets the flash path, board version 1.0.0 and the firmware version;
            // the connect test expects exactly "Версия платы: 1.0.0" and this firmware string in
            // the label.
            device = Process.Start(new ProcessStartInfo(Path.Combine(Files.root, "stubs/device/start"), flash + " 1.0.0 " + firmware) { UseShellExecute = false });
            DateTime end = DateTime.Now.AddSeconds(20);
            while (!File.Exists(flash + ".key") && DateTime.Now < end)
            {
                Thread.Sleep(50);
            }
        }

        // SIGSTOP or SIGCONT to the stand-in: it stops answering, or answers again
        public void signalDevice(string signal)
        {
            // pkill -f matches the whole command line, so every running process whose command line
            // holds device.exe gets the signal.
            Process.Start("pkill", "-" + signal + " -f device.exe").WaitForExit();
        }

        public void stopDevice()
        {
            Process.Start("kill", device.Id.ToString()).WaitForExit();
            device.WaitForExit();
        }

        public string label
        {
            get { return Ui.run(() => ((MetroLabel)Ui.get(main, "metroLabelVersionPC81")).Text); }
        }

        public bool connected(int seconds = 20)
        {
            // Both conditions must hold at once: a green indicator alone is not taken as connected
            // until the update button is visible too; false after the given seconds.
            return Ui.waitFor(() => ((MetroCheckBox)Ui.get(main, "indicatorConnect")).Style == MetroFramework.MetroColorStyle.Green &&
                                    ((Button)Ui.get(main, "metroButtonUpdateFW")).Visible, seconds);
        }

        public byte[] readFlash()
        {
            using (FileStream f = new FileStream(flash, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                byte[] data = new byte[f.Length];
                f.Read(data, 0, data.Length);
                return data;
            }
        }

        public void Dispose()
        {
            Ui.run(() =>
            {
                // OnApplicationExit is not public, so it is called by reflection with a null
                // sender and null arguments; the timer and serial port are then stopped and closed
                // before the window.
                main.GetType().GetMethod("OnApplicationExit", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(main, new object[] { null, null });
                ((System.Windows.Forms.Timer)Ui.get(main, "timer")).Stop();
                ((SerialPort)Ui.get(main, "pc81")).Close();
                main.Close();
            });
            stopDevice();
        }
    }

    public class DeviceTests : IClassFixture<DeviceFixture>
    {
        /// <summary>
        /// One fixture for every test in the class, so flash contents and the device process carry
        /// over from test to test.
        /// </summary>
        private readonly DeviceFixture pc;
        // Neither a whole number of pages nor of blocks; the logo is a single page
        private static readonly byte[] firmware = Files.withCrc(12000, 3);
        private static readonly byte[] logo = Files.withCrc(512, 5);
        private static readonly byte[] font = Files.withCrc(16384, 7);
        private static readonly byte[] state = Files.withCrc(8192, 11);
        /// <summary>
        /// Palettes and service have no flash area of their own: runUpdate finds palettes at
        /// PALETTE_PROFILE inside the 8192-byte resource area, and checks only that the 512-byte
        /// service table there ends with a CRC.
        /// </summary>
        private static readonly byte[] palettes = Files.withCrc(500, 13);
        private static readonly byte[] service = Files.withCrc(512, 17);

        public DeviceTests(DeviceFixture fixture)
        {
            pc = fixture;
            Assert.True(pc.connected(), "PC81 did not connect to the stand-in");
        }

        private static byte[] updateFile(byte board)
        {
            return Files.pnc(new[]
            {
                new KeyValuePair<Main.SectionType, byte[]>(Main.SectionType.Version, System.Text.Encoding.UTF8.GetBytes("1.3.0")),
                new KeyValuePair<Main.SectionType, byte[]>(Main.SectionType.VersionBoard, new byte[] { board, 0, 0 }),
                new KeyValuePair<Main.SectionType, byte[]>(Main.SectionType.DeviceId, new byte[] { 1 }),
                new KeyValuePair<Main.SectionType, byte[]>(Main.SectionType.BASIC, firmware),
                new KeyValuePair<Main.SectionType, byte[]>(Main.SectionType.Logo, logo),
                new KeyValuePair<Main.SectionType, byte[]>(Main.SectionType.Font, font),
                new KeyValuePair<Main.SectionType, byte[]>(Main.SectionType.CurrentState, state),
                new KeyValuePair<Main.SectionType, byte[]>(Main.SectionType.Palettes, palettes),
                new KeyValuePair<Main.SectionType, byte[]>(Main.SectionType.Service, service),
            });
        }

        private static byte[] part(byte[] data, int start, int length)
        {
            // Skip and Take return fewer bytes when data ends early, so a short flash makes the
            // equality checks fail instead of throwing.
            return data.Skip(start).Take(length).ToArray();
        }

        // From the version question on: the update runs every stage and the device reboots
        private void runUpdate()
        {
            // Yes on the version question starts the upload; the question must name version 1.3.0
            // from updateFile.
            Assert.Contains("Загрузить ПО в эхолот: 1.3.0", Ui.answer(DialogResult.Yes));
            HashSet<string> stages = new HashSet<string>();
            MetroLabel progress = (MetroLabel)Ui.get(pc.main, "metroLabelProgressBar");
            // Each poll records the progress label's text; polling stops when any MetroMessageBox
            // opens, the success notice, or after 60 s.
            Ui.waitFor(() =>
            {
                stages.Add(progress.Text);
                return Application.OpenForms.OfType<MetroFramework.MetroMessageBox>().Any();
            }, 60);
            Assert.Contains("Обновление ПО успешно завершено.", Ui.answer(DialogResult.OK));
            // No second box may appear within 3 s of the first notice.
            Assert.True(Ui.noMessageBox(3), "the notice came twice");
            // Polling can miss stages, so only one recorded text of the form "Стадия … из 16" is
            // required.
            Assert.Contains(stages, s => s.StartsWith("Процесс выполнения \t| Стадия ") && s.Contains(" из 16 "));

            // After the reboot the flash file holds what PC81 wrote, section by section at the
            // AddressMap offsets.
            byte[] flash = pc.readFlash();
            Assert.Equal(firmware, part(flash, (int)Main.AddressMap.firmware, firmware.Length));
            Assert.Equal(logo, part(flash, (int)Main.AddressMap.logo, logo.Length));
            Assert.Equal(font, part(flash, (int)Main.AddressMap.font, font.Length));
            Assert.Equal(state, part(flash, (int)Main.AddressMap.currentState, state.Length));
            byte[] settings = part(flash, (int)Main.AddressMap.resource, 8192);
            Assert.Equal(palettes, part(settings, (int)Main.ResourceOffsets.PALETTE_PROFILE, palettes.Length));
            byte[] table = part(settings, (int)Main.ResourceOffsets.TABLE_SERVICE, 512);
            // The service image is not compared byte for byte: its 512-byte table must end with
            // the four bytes that crc32().ComputeChecksumBytes gives for that table.
            Assert.Equal(new crc32().ComputeChecksumBytes(table), part(table, 508, 4));
            Assert.True(pc.connected());
        }

        [Fact]
        public void connectsShowsTheDeviceAndReconnectsAfterItComesBack()
        {
            Assert.Contains("Подключено устройство: Практик 8.", pc.label);
            Assert.Contains("Версия платы: 1.0.0", pc.label);
            Assert.EndsWith("ПО: 1.2.3", pc.label);

            // Once the process is gone PC81 must show the no-link text and a red indicator, each
            // within 10 s.
            pc.stopDevice();
            Assert.True(Ui.waitFor(() => pc.label.StartsWith("Нет связи с эхолотом."), 10));
            Assert.True(Ui.waitFor(() => ((MetroCheckBox)Ui.get(pc.main, "indicatorConnect")).Style == MetroFramework.MetroColorStyle.Red, 10));

            pc.startDevice("1.2.4");
            Assert.True(pc.connected());
            Assert.EndsWith("ПО: 1.2.4", pc.label);
        }

        [Fact]
        public void updatesFromAFileChosenOnDisk()
        {
            string file = Path.Combine(pc.dir, "update.pnc");
            File.WriteAllBytes(file, updateFile(1));
            // The button opens a file dialog, and Ui.choose gives it the file just written.
            Ui.click(pc.main, "metroButtonUpdateFW");
            Ui.choose(file);
            runUpdate();
        }

        [Fact]
        public void refusesABrokenFileAndOneForAnotherBoard()
        {
            byte[] before = pc.readFlash();
            byte[] broken = updateFile(1);
            // One bit flipped at byte 200 corrupts the file; PC81 must reject it with error code
            // 255 before asking anything.
            broken[200] ^= 1;
            string[] files = { Path.Combine(pc.dir, "broken.pnc"), Path.Combine(pc.dir, "board2.pnc") };
            File.WriteAllBytes(files[0], broken);
            File.WriteAllBytes(files[1], updateFile(2));

            Ui.click(pc.main, "metroButtonUpdateFW");
            Ui.choose(files[0]);
            Assert.Contains("код ошибки: 255", Ui.answer(DialogResult.OK));

            Ui.click(pc.main, "metroButtonUpdateFW");
            Ui.choose(files[1]);
            Assert.Contains("Загрузить ПО в эхолот", Ui.answer(DialogResult.Yes));
            Assert.Contains("Подключите эхолот с версией платы: 2.0.0", Ui.answer(DialogResult.OK));
            Assert.True(Ui.noMessageBox(2));
            // Neither refusal may touch the flash, compared byte for byte with its state at the
            // start of this test.
            Assert.Equal(before, pc.readFlash());
        }

        [Fact]
        public void aboutShowsTheProgramsNameAndVersion()
        {
            Ui.click(pc.main, "toolStripMenuItemAbout");
            About about = null;
            Assert.True(Ui.waitFor(() => (about = Application.OpenForms.OfType<About>().FirstOrDefault()) != null, 10));
            string text = Ui.run(() => string.Join(" ", about.Controls.OfType<Label>().Select(l => l.Text)));
            // What Application.ProductName and ProductVersion give in PC81 itself
            System.Reflection.Assembly program = typeof(Main).Assembly;
            // A missing attribute makes these lines throw instead of failing the assertion.
            string name = ((System.Reflection.AssemblyProductAttribute)Attribute.GetCustomAttribute(program, typeof(System.Reflection.AssemblyProductAttribute))).Product;
            string version = ((System.Reflection.AssemblyInformationalVersionAttribute)Attribute.GetCustomAttribute(program, typeof(System.Reflection.AssemblyInformationalVersionAttribute))).InformationalVersion;
            Assert.Contains(name + ", версия " + version, text);
            Ui.run(() => about.Close());
        }

        [Fact]
        public void savesTheDevicesCryptoToken()
        {
            string key = Path.Combine(pc.dir, "token.key");
            Ui.click(pc.main, "toolStripMenuItemReqKey");
            Ui.choose(key);
            Assert.Contains("криптотокен успешно сохранен", Ui.answer(DialogResult.OK));
            Assert.Equal(File.ReadAllBytes(pc.flash + ".key"), File.ReadAllBytes(key));

            // A device that does not answer: a notice, and no save dialog
            pc.signalDevice("STOP");
            Ui.click(pc.main, "toolStripMenuItemReqKey");
            Assert.Contains("Подключите эхолот и повторите попытку", Ui.answer(DialogResult.OK));
            // Resumed and awaited so later tests find the device connected.
            pc.signalDevice("CONT");
            Assert.True(pc.connected());
        }

        [Fact]
        public void downloadsTheLatestVersionFromTheServerAndUpdates()
        {
            string served = Path.Combine(pc.dir, "served");
            // The folder mirrors the server path: latest_version.txt names the file PC81 should
            // fetch next to it.
            string folder = Path.Combine(served, "upload", "update_PC81");
            Directory.CreateDirectory(folder);
            byte[] update = updateFile(1);
            File.WriteAllBytes(Path.Combine(folder, "PC81_1.3.0.pnc"), update);
            File.WriteAllText(Path.Combine(folder, "latest_version.txt"), "PC81_1.3.0.pnc");
            string saved = Path.Combine(pc.dir, "saved.pnc");

            using (Server server = new Server(served))
            {
                // The setting is changed only in memory for this process and still names the dead
                // server after this test.
                Settings.Default["UpdateServer"] = server.url + "upload/update_PC81/";
                Ui.click(pc.main, "metroButtonDownloadFW");
                // The first box names the version from latest_version.txt, then the save dialog
                // gets the path, then the saved notice; runUpdate takes over at the version
                // question.
                Assert.Contains("Актуальная версия ПО на сайте: PC81_1.3.0", Ui.answer(DialogResult.OK));
                Ui.choose(saved);
                Assert.Contains("успешно сохранен", Ui.answer(DialogResult.OK));
                runUpdate();
                Assert.Equal(update, File.ReadAllBytes(saved));

                // A name on the server that has no file
                File.WriteAllText(Path.Combine(folder, "latest_version.txt"), "PC81_9.9.9.pnc");
                Ui.click(pc.main, "metroButtonDownloadFW");
                Assert.Contains("PC81_9.9.9", Ui.answer(DialogResult.OK));
                Assert.Contains("Запрашиваемый файл не найден", Ui.answer(DialogResult.OK));
            }

            // The server stopped
            Ui.click(pc.main, "metroButtonDownloadFW");
            Assert.Contains("Проверьте подключение к интернету", Ui.answer(DialogResult.OK));
        }
    }

    // Python's static file server on 127.0.0.1, on a free port
    sealed class Server : IDisposable
    {
        private readonly Process process;
        public readonly string url;

        public Server(string folder)
        {
            // Port 0 lets the OS pick a free port; the listener is stopped at once so Python can
            // bind that port.
            System.Net.Sockets.TcpListener probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            url = "http://127.0.0.1:" + port + "/";
            // http.server logs each request to stderr; it is redirected and drained by an empty
            // handler so the log neither reaches the test output nor fills the pipe.
            process = Process.Start(new ProcessStartInfo("python3", "-m http.server " + port + " --bind 127.0.0.1 --directory " + folder) { UseShellExecute = false, RedirectStandardError = true });
            process.ErrorDataReceived += (s, e) => { };
            process.BeginErrorReadLine();
            // Polls the root URL until a GET succeeds or 10 s pass; WebException means Python is
            // not listening yet, and the result is not checked.
            Ui.waitFor(() =>
            {
                try
                {
                    new System.Net.WebClient().DownloadString(url);
                    return true;
                }
                catch (System.Net.WebException)
                {
                    return false;
                }
            }, 10);
        }

        public void Dispose()
        {
            // Waiting for exit lets go of the port before the next server starts.
            process.Kill();
            process.WaitForExit();
        }
    }
}
