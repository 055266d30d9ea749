// Stand-in for WMI (System.Management) off Windows, with only what the programs call. It answers
// "SELECT ... FROM Class WHERE Property LIKE 'pattern' AND ..." itself: the instances of Class are
// the lines of Class.txt in the current directory, each a PNPDeviceID, a tab and a Name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObject
    {
        internal Dictionary<string, string> Properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public object this[string name]
        {
            get { return Properties[name]; }
        }
    }

    // The found objects; off Windows they hold nothing to release.
    public class ManagementObjectCollection : List<ManagementObject>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        string query;

        public ManagementObjectSearcher(string query)
        {
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            ManagementObjectCollection result = new ManagementObjectCollection();
            string file = Regex.Match(query, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value + ".txt";
            if (!File.Exists(file)) return result;
            int where = query.IndexOf(" WHERE ", StringComparison.OrdinalIgnoreCase);
            MatchCollection conditions = Regex.Matches(where < 0 ? "" : query.Substring(where),
                                                       @"(\w+)\s+LIKE\s+'([^']*)'", RegexOptions.IgnoreCase);
            foreach (string line in File.ReadAllLines(file))
            {
                string[] parts = line.Split('\t');
                if (parts.Length < 2) continue;
                ManagementObject obj = new ManagementObject();
                obj.Properties["PNPDeviceID"] = parts[0];
                obj.Properties["Name"] = parts[1];
                bool keep = true;
                foreach (Match c in conditions)
                    keep = keep && Like(obj[c.Groups[1].Value].ToString(), c.Groups[2].Value);
                if (keep) result.Add(obj);
            }
            return result;
        }

        public void Dispose()
        {
        }

        // WQL's LIKE: % is any run of characters, _ any one character, case-insensitive.
        static bool Like(string value, string pattern)
        {
            string regex = Regex.Escape(pattern).Replace("%", ".*").Replace("_", ".");
            return Regex.IsMatch(value, "^" + regex + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }
}
