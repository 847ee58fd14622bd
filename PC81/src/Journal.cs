using System;
using System.IO;
using System.Text;

namespace PC81
{
    /// <summary>
    /// Update journal: time-stamped lines from the UI, receive and send threads; finalize()
    /// appends the update's record to journal.log beside the program.
    /// </summary>
    class Journal
    {
        private readonly StringBuilder lines = new StringBuilder();

        public void write(string tag, string text)
        {
            lock (lines)
            {
                lines.AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + tag + ": " + text);
            }
        }

        public void finalize()
        {
            lock (lines)
            {
                lines.AppendLine("----");
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "journal.log"), lines.ToString());
                lines.Clear();
            }
        }
    }
}
