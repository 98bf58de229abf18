// Stand-in for the System.Diagnostics.Eventing.Reader types that the scanner calls; Mono lacks
// them (TypeLoadException). Compiled into the build only off Windows.
//
// The events of a log are read from the machine folder (the working folder): the log
// Microsoft-Windows-CodeIntegrity/Operational is the file
// events/Microsoft-Windows-CodeIntegrity%4Operational.txt, as Windows names its .evtx files.
// One event a line, fields separated by tabs:
//   local time (yyyy-MM-dd HH:mm:ss)  EventID  provider  property 0  property 1 ...
// A property written as yyyy-MM-ddTHH:mm:ssZ is a DateTime in UTC, any other a string.
// Lines starting with # are comments. The query's EventIDs, provider name and
// timediff(@SystemTime) <= ms are honoured; ReverseDirection gives the newest event first.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType { LogName = 1, FilePath = 2 }

    public class EventLogQuery
    {
        internal readonly string Path, Query;
        public EventLogQuery(string path, PathType pathType, string query) { Path = path; Query = query; }
        public bool ReverseDirection { get; set; }
    }

    public class EventProperty
    {
        internal EventProperty(object value) { Value = value; }
        public object Value { get; }
    }

    public class EventRecord : IDisposable
    {
        public void Dispose() { }
        public int Id { get; internal set; }
        public DateTime? TimeCreated { get; internal set; }
        public string ProviderName { get; internal set; }
        public IList<EventProperty> Properties { get; internal set; }
    }

    public class EventLogReader : IDisposable
    {
        readonly IEnumerator<EventRecord> events;

        public EventLogReader(EventLogQuery q)
        {
            string file = System.IO.Path.Combine("events", q.Path.Replace("/", "%4") + ".txt");
            var ids = Regex.Matches(q.Query, @"EventID\s*=\s*(\d+)").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToList();
            var provider = Regex.Match(q.Query, @"Provider\[@Name='([^']*)'\]");
            var within = Regex.Match(q.Query, @"timediff\(@SystemTime\)\s*<=\s*(\d+)");
            var list = new List<EventRecord>();
            foreach (var line in File.Exists(file) ? File.ReadAllLines(file) : new string[0])
            {
                if (line.Trim() == "" || line.StartsWith("#")) continue;
                var f = line.Split('\t');
                var e = new EventRecord
                {
                    TimeCreated = DateTime.ParseExact(f[0].Trim(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                    Id = int.Parse(f[1].Trim()),
                    ProviderName = f.Length > 2 ? f[2].Trim() : "",
                    Properties = f.Skip(3).Select(Typed).ToList(),
                };
                if (ids.Count > 0 && !ids.Contains(e.Id)) continue;
                if (provider.Success && !string.Equals(provider.Groups[1].Value, e.ProviderName, StringComparison.OrdinalIgnoreCase)) continue;
                if (within.Success && (DateTime.Now - e.TimeCreated.Value).TotalMilliseconds > double.Parse(within.Groups[1].Value)) continue;
                list.Add(e);
            }
            list = q.ReverseDirection ? list.OrderByDescending(e => e.TimeCreated).ToList() : list.OrderBy(e => e.TimeCreated).ToList();
            events = list.GetEnumerator();
        }

        static EventProperty Typed(string v) =>
            new EventProperty(DateTime.TryParseExact(v, "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t) ? (object)t : v);

        public EventRecord ReadEvent() => events.MoveNext() ? events.Current : null;

        public void Dispose() { }
    }
}
