// Stand-in for the System.Management (WMI) types that the scanner calls; Mono's throw
// NotImplementedException. Compiled into the build only off Windows.
//
// Each query is answered from the machine folder (the working folder): the class CLASS in the
// scope root\x\y is the file wmi/root/x/y/CLASS.txt. Objects are separated by a blank line, one
// property a line, "Name = value" for a string or "Name:type = value" with type bool, uint,
// uint[] or string[] (list items separated by ';'):
//   Name = SysMain
//   State = Stopped
//   SecurityServicesRunning:uint[] = 1;2
// SELECT keeps the named properties (or all with *); WHERE takes "Prop = value",
// "Prop IS NULL" and "Prop IS NOT NULL" joined by AND.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> Props = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string name] =>
            Props.TryGetValue(name, out var v) ? v : throw new ArgumentException("Not found: " + name);
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementBaseObject> items;
        internal ManagementObjectCollection(List<ManagementBaseObject> items) { this.items = items; }
        public IEnumerator GetEnumerator() => items.GetEnumerator();
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly string scope, query;
        public ManagementObjectSearcher(string scope, string query) { this.scope = scope; this.query = query; }
        public void Dispose() { }

        public ManagementObjectCollection Get()
        {
            var m = Regex.Match(query, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)(?:\s+WHERE\s+(.+?))?\s*$", RegexOptions.IgnoreCase);
            if (!m.Success) throw new ArgumentException("Invalid query: " + query);
            string file = Path.Combine(new[] { "wmi" }.Concat(scope.Split('\\', '/')).Concat(new[] { m.Groups[2].Value + ".txt" }).ToArray());
            var select = m.Groups[1].Value.Split(',').Select(s => s.Trim()).ToList();
            var where = m.Groups[3].Success ? Regex.Split(m.Groups[3].Value, @"\s+AND\s+", RegexOptions.IgnoreCase) : new string[0];
            var found = new List<ManagementBaseObject>();
            if (!File.Exists(file)) return new ManagementObjectCollection(found);
            foreach (var block in Regex.Split(File.ReadAllText(file).Replace("\r", ""), @"\n\s*\n"))
            {
                var all = new ManagementBaseObject();
                foreach (var line in block.Split('\n'))
                {
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var name = line.Substring(0, eq).Trim().Split(':');
                    all.Props[name[0]] = Typed(name.Length > 1 ? name[1] : "string", line.Substring(eq + 1).Trim());
                }
                if (all.Props.Count == 0 || !where.All(c => Holds(all, c))) continue;
                var o = new ManagementBaseObject();
                foreach (var p in select[0] == "*" ? all.Props.Keys.ToList() : select)
                    o.Props[p] = all.Props.TryGetValue(p, out var v) ? v : null;
                found.Add(o);
            }
            return new ManagementObjectCollection(found);
        }

        static object Typed(string type, string v)
        {
            switch (type.Trim())
            {
                case "bool": return bool.Parse(v);
                case "uint": return uint.Parse(v);
                case "uint[]": return v.Split(';').Where(s => s.Trim() != "").Select(s => uint.Parse(s.Trim())).ToArray();
                case "string[]": return v.Split(';').Select(s => s.Trim()).Where(s => s != "").ToArray();
                default: return v;
            }
        }

        static bool Holds(ManagementBaseObject o, string condition)
        {
            o.Props.TryGetValue(Regex.Match(condition, @"^\s*(\w+)").Groups[1].Value, out var v);
            var isNull = Regex.Match(condition, @"IS\s+(NOT\s+)?NULL\s*$", RegexOptions.IgnoreCase);
            if (isNull.Success) return (v == null) != isNull.Groups[1].Success;
            var eq = Regex.Match(condition, @"=\s*'?(.*?)'?\s*$");
            return v != null && string.Equals(Convert.ToString(v, CultureInfo.InvariantCulture), eq.Groups[1].Value, StringComparison.OrdinalIgnoreCase);
        }
    }

    public static class ManagementDateTimeConverter
    {
        // WMI's DMTF format: yyyyMMddHHmmss.ffffff and the offset from UTC in minutes (+060).
        public static DateTime ToDateTime(string dmtf)
        {
            if (dmtf == null || dmtf.Length != 25 || (dmtf[21] != '+' && dmtf[21] != '-')) throw new ArgumentOutOfRangeException(nameof(dmtf));
            var t = DateTime.ParseExact(dmtf.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
            int offset = int.Parse(dmtf.Substring(22), CultureInfo.InvariantCulture) * (dmtf[21] == '-' ? -1 : 1);
            return DateTime.SpecifyKind(t.AddMinutes(-offset), DateTimeKind.Utc).ToLocalTime();
        }
    }
}
