// Stand-in for WMI's System.Management (Mono's throws NotImplementedException): answers
// Win32_SystemDriver queries of the form Name = '...' from the driver store that the
// InfDefaultInstall stand-in writes: the folder $DRIVER_STORE (default ~/.driverstore).
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class SelectQuery
    {
        public SelectQuery(string className)
        {
            ClassName = className;
        }

        public string ClassName { get; private set; }

        public string Condition { get; set; }
    }

    public class ManagementObjectSearcher
    {
        private readonly SelectQuery query;

        public ManagementObjectSearcher(SelectQuery query)
        {
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            string store = Environment.GetEnvironmentVariable("DRIVER_STORE") ??
                           Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".driverstore");
            // WQL: Name = 'строка', где \\ и \' экранированы
            Match match = Regex.Match(query.Condition ?? "", @"^\s*Name\s*=\s*'((?:[^'\\]|\\.)*)'\s*$", RegexOptions.IgnoreCase);
            // A class other than Win32_SystemDriver, or any condition but a lone Name = '...',
            // gives an empty collection here, where WMI evaluates the full WQL condition.
            if (!string.Equals(query.ClassName, "Win32_SystemDriver", StringComparison.OrdinalIgnoreCase) || !match.Success || !Directory.Exists(store))
            {
                return new ManagementObjectCollection(0);
            }
            string name = Regex.Replace(match.Groups[1].Value, @"\\(.)", "$1");
            return new ManagementObjectCollection(Directory.GetFiles(store).Count(
                f => string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase)));
        }
    }

    public class ManagementObjectCollection
    {
        internal ManagementObjectCollection(int count)
        {
            Count = count;
        }

        public int Count { get; private set; }
    }
}
