// Stand-in for WMI's System.Management, which Mono does not implement, with only the members
// that the service calls. A query for Win32_ComputerSystem answers one object whose UserName is
// the user logged on at this machine's console as `who` lists it, or null when there is none.
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            if (!queryString.Contains("Win32_ComputerSystem"))
            {
                throw new NotSupportedException(queryString);
            }
            var computerSystem = new ManagementBaseObject();
            computerSystem.Properties["UserName"] = ConsoleUser();
            return new ManagementObjectCollection(computerSystem);
        }

        // The first session of `who` on a console or display, not on a pseudo-terminal.
        private static string ConsoleUser()
        {
            var startInfo = new ProcessStartInfo("who") { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process who = Process.Start(startInfo))
            {
                string output = who.StandardOutput.ReadToEnd();
                who.WaitForExit();
                return output.Split('\n')
                    .Select(line => line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    .Where(fields => fields.Length > 1 && !fields[1].StartsWith("pts/"))
                    .Select(fields => fields[0])
                    .FirstOrDefault();
            }
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly ManagementBaseObject[] objects;

        internal ManagementObjectCollection(params ManagementBaseObject[] objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }
    }

    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get { return Properties[propertyName]; }
        }
    }
}
