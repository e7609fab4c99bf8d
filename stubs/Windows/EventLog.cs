// STAND-IN for Windows' event log reader (System.Diagnostics.Eventing.Reader), compiled only into
// non-Windows builds: Mono's System.Core lacks these types, and a class with such a field cannot
// even load there. Only the members Vallalin calls. A log is a file of the stand-in machine (the
// current folder): EventLog/<log name, '/' as '%4'>.xml, one record's XML per line, in the form
// Windows' EventRecord.ToXml gives. The watcher follows the file and raises EventRecordWritten
// for every new record whose EventID the query names.
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType { LogName = 1, FilePath = 2 }

    public class EventLogQuery
    {
        internal readonly string File;
        internal readonly int[] Ids;

        public EventLogQuery(string path, PathType pathType, string query)
        {
            File = pathType == PathType.FilePath ? path : Path.Combine("EventLog", path.Replace("/", "%4") + ".xml");
            MatchCollection ms = Regex.Matches(query ?? "", @"EventID\s*=\s*(\d+)");
            Ids = new int[ms.Count];
            for (int i = 0; i < ms.Count; i++) Ids[i] = int.Parse(ms[i].Groups[1].Value);
        }
    }

    public class EventRecord : IDisposable
    {
        private readonly string xml;
        internal EventRecord(string xml) { this.xml = xml; }
        public string ToXml() { return xml; }
        public void Dispose() { }
    }

    public class EventRecordWrittenEventArgs : EventArgs
    {
        internal EventRecordWrittenEventArgs(EventRecord r) { EventRecord = r; }
        public EventRecord EventRecord { get; private set; }
    }

    public class EventLogWatcher : IDisposable
    {
        private readonly EventLogQuery query;
        private Timer timer;
        private long pos;
        private int busy;

        public event EventHandler<EventRecordWrittenEventArgs> EventRecordWritten;

        public EventLogWatcher(EventLogQuery query) { this.query = query; }

        public bool Enabled
        {
            get { return timer != null; }
            set
            {
                if (value == Enabled) return;
                if (!value) { timer.Dispose(); timer = null; return; }
                // Only records written from now on are reported, as on Windows.
                pos = System.IO.File.Exists(query.File) ? new FileInfo(query.File).Length : 0;
                timer = new Timer(delegate { Poll(); }, null, 500, 500);
            }
        }

        private void Poll()
        {
            if (Interlocked.Exchange(ref busy, 1) == 1) return;
            try
            {
                if (!System.IO.File.Exists(query.File)) { pos = 0; return; }
                string chunk;
                using (FileStream fs = new FileStream(query.File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    if (fs.Length < pos) pos = 0;
                    fs.Position = pos;
                    byte[] buf = new byte[fs.Length - pos];
                    int n = fs.Read(buf, 0, buf.Length);
                    // Only whole lines are taken; a record still being written waits for the next poll.
                    int end = Array.LastIndexOf(buf, (byte)'\n', Math.Max(0, n - 1));
                    if (n == 0 || end < 0) return;
                    pos += end + 1;
                    chunk = Encoding.UTF8.GetString(buf, 0, end + 1);
                }
                foreach (string line in chunk.Split('\n'))
                {
                    Match m = Regex.Match(line, @"<EventID[^>]*>(\d+)</EventID>");
                    if (!m.Success || (query.Ids.Length > 0 && Array.IndexOf(query.Ids, int.Parse(m.Groups[1].Value)) < 0)) continue;
                    EventHandler<EventRecordWrittenEventArgs> h = EventRecordWritten;
                    if (h != null) h(this, new EventRecordWrittenEventArgs(new EventRecord(line.Trim())));
                }
            }
            catch { }
            finally { Interlocked.Exchange(ref busy, 0); }
        }

        public void Dispose() { Enabled = false; }
    }
}
