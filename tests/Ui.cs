/*
 * Helpers that drive the program's WinForms UI from xUnit. Ui starts one message-pumping STA
 * thread on first use, and every other call is marshalled onto it through a hidden control, either
 * blocking (run) or not (post, click). waitFor polls a condition on that thread, and answer,
 * noMessageBox and choose use it to find and close modal message boxes and file dialogs. Files
 * finds the solution root, makes scratch directories and builds byte arrays with crc32 trailers,
 * including whole .pnc files. Parallel tests are turned off because all tests share this thread
 * and its list of open forms.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MetroFramework;
using PC81;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// One UI thread for all tests: the forms live on it, and the tests call into it, click the
    /// program's own controls and answer its modal dialogs from outside.
    /// </summary>
    static class Ui
    {
        /// <summary>
        /// Created on the UI thread, so Invoke and BeginInvoke on it run work on that thread.
        /// </summary>
        private static Control host;

        static Ui()
        {
            // The thread must not touch Ui's fields while this constructor runs
            ManualResetEvent ready = new ManualResetEvent(false);
            Control created = null;
            Thread thread = new Thread(() =>
            {
                created = new Control();
                // Reading Handle forces the window handle to be created, and Invoke needs a
                // handle. ready is set only after this, so callers never see a control without a
                // handle.
                IntPtr handle = created.Handle;
                ready.Set();
                // Pumps messages for the life of the process. As a background thread it does not
                // keep the test run alive.
                Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            ready.WaitOne();
            host = created;
        }

        public static T run<T>(Func<T> f)
        {
            // Invoke blocks until f has run on the UI thread. An exception thrown there is raised
            // again in the caller.
            return (T)host.Invoke(f);
        }

        public static void run(Action a)
        {
            host.Invoke(a);
        }

        // Without waiting: for what opens a modal dialog
        public static void post(Action a)
        {
            // A modal ShowDialog blocks inside the posted action, so Invoke would never return.
            // The test instead finds the dialog with answer or choose.
            host.BeginInvoke(a);
        }

        public static object get(object o, string name)
        {
            // Walks up the base types, because GetField with NonPublic does not return private
            // fields that are declared in a base class.
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (f != null)
                {
                    return f.GetValue(o);
                }
            }
            throw new MissingFieldException(name);
        }

        public static void click(object o, string control)
        {
            // Posted rather than invoked, because a click may open a modal dialog. Any field that
            // is neither a ToolStripItem nor a Button fails the cast on the UI thread.
            post(() =>
            {
                object c = get(o, control);
                if (c is ToolStripItem)
                {
                    ((ToolStripItem)c).PerformClick();
                }
                else
                {
                    ((Button)c).PerformClick();
                }
            });
        }

        public static bool waitFor(Func<bool> condition, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            // The condition runs on the UI thread at least once, even with seconds = 0. After that
            // it is retried every 50 ms until the deadline passes.
            while (!run(condition))
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }

        // Answers the message box that comes up and returns its title and text
        public static string answer(DialogResult result, int seconds = 10)
        {
            string text = null;
            Assert.True(waitFor(() =>
            {
                MetroMessageBox box = Application.OpenForms.OfType<MetroMessageBox>().FirstOrDefault();
                if (box == null)
                {
                    return false;
                }
                text = string.Join(" ", box.Controls.OfType<Label>().Select(l => l.Text));
                // Setting DialogResult closes the modal box, and ShowDialog in the program returns
                // this value.
                box.DialogResult = result;
                return true;
            }, seconds), "no message box came up");
            return text;
        }

        public static bool noMessageBox(int seconds)
        {
            // True only when no message box is seen during the whole period, so a passing check
            // always takes the full number of seconds.
            return !waitFor(() => Application.OpenForms.OfType<MetroMessageBox>().Any(), seconds);
        }

        // Picks a file in Mono's open or save dialog
        public static void choose(string path, int seconds = 10)
        {
            Assert.True(waitFor(() =>
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().FullName.Contains("DialogForm"));
                if (dialog == null)
                {
                    return false;
                }
                // The editable drop-down combo is the file name box. Setting its text and pressing
                // the dialog's accept button chooses path.
                dialog.Controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
                ((Button)dialog.AcceptButton).PerformClick();
                return true;
            }, seconds), "no file dialog came up");
        }
    }

    /// <summary>
    /// File helpers for tests that read or write the program's files or build test input.
    /// </summary>
    static class Files
    {
        public static readonly string root = findRoot();

        private static string findRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs from the test binary directory, one parent at a time, until the directory
            // holding PC81.sln is found.
            while (!File.Exists(Path.Combine(dir, "PC81.sln")))
            {
                // The trailing '/' is trimmed because GetDirectoryName of "a/b/" gives "a/b" and
                // would not go up.
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            return dir;
        }

        public static string tempDir()
        {
            // The Guid in "N" format is 32 hex digits with no dashes, so each call gets a fresh
            // directory.
            string dir = Path.Combine(Path.GetTempPath(), "pc81-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // Bytes whose last 4 are the crc32 of the rest
        public static byte[] withCrc(int length, int seed)
        {
            byte[] data = new byte[length];
            for (int i = 0; i < length - 4; i++)
            {
                // For example, with seed 3 and i = 8: 24 + 8 / 7 = 25.
                data[i] = (byte)(i * seed + i / 7);
            }
            // The checksum is taken over the whole array while its last four bytes are still zero,
            // then written into them.
            Array.Copy(new crc32().ComputeChecksumBytes(data), 0, data, length - 4, 4);
            return data;
        }

        // A .pnc: 0x7E, section count, sections (id, length, data, crc32), crc32 of the file
        public static byte[] pnc(IList<KeyValuePair<Main.SectionType, byte[]>> sections)
        {
            // The count is cast to byte, so more than 255 sections would wrap.
            List<byte> file = new List<byte>() { 0x7E, (byte)sections.Count };
            foreach (KeyValuePair<Main.SectionType, byte[]> s in sections)
            {
                List<byte> section = new List<byte>() { (byte)s.Key };
                // The length is written in BitConverter's machine byte order.
                section.AddRange(BitConverter.GetBytes(s.Value.Length));
                section.AddRange(s.Value);
                section.AddRange(new byte[4]);
                byte[] bytes = section.ToArray();
                // Each section's crc32 covers its id, length, data and four zero bytes. For one
                // 10-byte section, the section is 1 + 4 + 10 + 4 = 19 bytes and the file is 2 + 19
                // + 4 = 25 bytes.
                Array.Copy(new crc32().ComputeChecksumBytes(bytes), 0, bytes, bytes.Length - 4, 4);
                file.AddRange(bytes);
            }
            file.AddRange(new byte[4]);
            byte[] result = file.ToArray();
            Array.Copy(new crc32().ComputeChecksumBytes(result), 0, result, result.Length - 4, 4);
            return result;
        }
    }
}
