using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace DiagLayer
{
    // The event log: one TSV row an event, stamped with the side and the current operation, plus
    // the latest rows in memory for the report.
    internal static class ChestDiagnostics
    {
        const string LogName = "events.tsv";
        const string OlderName = "events.1.tsv";
        const int Kept = 200;
        static readonly string Header = TsvColumns.Header<Column>();

        enum Column
        {
            TimeUtc,
            Side,
            Severity,
            Operation,
            Kind,
            Chest,
            Details,
            Extra
        }

        // Rows can come from Unity's log callback on another thread, so the file and the recent
        // rows are only touched under this lock.
        static readonly object gate = new object();
        static readonly Queue<(Severity Severity, string Line)> recent = new Queue<(Severity Severity, string Line)>();
        static StreamWriter log;
        static string side = "";
        static long limit;

        internal static bool Enabled { get; private set; }
        internal static string Directory { get; private set; }
        internal static string Operation { get; set; } = "";

        internal static void Configure(string directory, bool server, long limit)
        {
            Disable();
            Directory = null;
            try
            {
                System.IO.Directory.CreateDirectory(directory);
                lock (gate)
                {
                    side = server ? "server" : "client";
                    ChestDiagnostics.limit = limit;
                    recent.Clear();
                    Open(directory);
                    Directory = directory;
                    Enabled = true;
                }
            }
            catch (Exception exception)
            {
                // Plugin sees Enabled still false and sets up nothing else.
                DiagLog.Error("DiagLayer: can't write the event log in " + directory + " (" + exception.Message + "); diagnostics are off.");
            }
        }

        internal static void Disable()
        {
            lock (gate)
            {
                Enabled = false;
                log?.Dispose();
                log = null;
            }
        }

        internal static void Record(string kind, Container chest, string details, Severity severity, string extra)
        {
            if (!Enabled) return;
            Write(severity, kind, chest == null ? "" : Describe(chest), details, extra);
            if (severity == Severity.Problem) DiagLog.Warning("DiagLayer: " + kind + ": " + details);
        }

        internal static void RecordText(string kind, string details) => Record(kind, null, details, Severity.Info, "");

        internal static void Mark(string who, string note)
        {
            if (!Enabled) return;
            Write(Severity.Info, "marker", "", "who=" + who + ";note=" + note, "");
            DiagLog.Info("DiagLayer: marker by " + who + ": " + note);
        }

        /// <summary>
        /// The plugin's own failure. Callers use it from their catch blocks, so it must not throw
        /// in turn.
        /// </summary>
        internal static void Fault(string where, Exception exception)
        {
            if (!Enabled) return;
            try
            {
                DiagLog.Warning("DiagLayer: " + where + " failed: " + exception);
                Write(Severity.Problem, "plugin-fault", "", where + ": " + exception?.Message, exception?.ToString());
            }
            catch
            {
                // A failure to record a failure has nowhere left to go.
            }
        }

        internal static (Severity Severity, string Line)[] Recent()
        {
            lock (gate) return recent.ToArray();
        }

        internal static Dictionary<string, int> Counts(IEnumerable<Inventory> inventories)
        {
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var inventory in inventories)
            {
                if (inventory == null) continue;
                foreach (var item in inventory.GetAllItems())
                {
                    counts.TryGetValue(item.m_shared.m_name, out int count);
                    counts[item.m_shared.m_name] = count + item.m_stack;
                }
            }
            return counts;
        }

        internal static Dictionary<string, int> Delta(Dictionary<string, int> before, Dictionary<string, int> after)
        {
            var delta = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var name in before.Keys.Union(after.Keys))
            {
                before.TryGetValue(name, out int was);
                after.TryGetValue(name, out int now);
                if (now != was) delta[name] = now - was;
            }
            return delta;
        }

        /// <summary>
        /// Ordinal order keeps the same delta the same text on every machine, for example
        /// "Stone:+1,Wood:-2".
        /// </summary>
        internal static string Format(Dictionary<string, int> delta) => delta.Count == 0 ? "none" :
            string.Join(",", delta.OrderBy(entry => entry.Key, StringComparer.Ordinal)
                .Select(entry => entry.Key + ":" + entry.Value.ToString("+0;-0", CultureInfo.InvariantCulture)).ToArray());

        internal static string Items(Inventory inventory)
        {
            var counts = Counts(new[] { inventory });
            return counts.Count == 0 ? "empty" :
                string.Join(",", counts.OrderBy(entry => entry.Key, StringComparer.Ordinal)
                    .Select(entry => entry.Key + " x" + entry.Value.ToString(CultureInfo.InvariantCulture)).ToArray());
        }

        internal static string Name(Container chest) =>
            Utils.GetPrefabName(chest.gameObject) + " id=" + chest.GetComponent<ZNetView>()?.GetZDO().m_uid;

        static string Describe(Container chest)
        {
            var inventory = chest.GetInventory();
            return Name(chest) + " position=" + WorldProbe.Text(chest.transform.position) + " items=" + Items(inventory) +
                ContainerTracker.Changes(chest, Counts(new[] { inventory }));
        }

        static void Write(Severity severity, string kind, string chest, string details, string extra)
        {
            string line = string.Join("\t", new[]
            {
                DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
                side, severity.ToString(), Operation, kind, chest, details, extra
            }.Select(field => ReportUpload.Field(field ?? "")).ToArray());
            lock (gate)
            {
                // Disable can win the race against a row from another thread.
                if (log == null) return;
                log.WriteLine(line);
                recent.Enqueue((severity, line));
                if (recent.Count > Kept) recent.Dequeue();
                if (log.BaseStream.Length >= limit) Rotate();
            }
        }

        static void Rotate()
        {
            log.Dispose();
            log = null;
            string older = Path.Combine(Directory, OlderName);
            try
            {
                File.Delete(older);
                File.Move(Path.Combine(Directory, LogName), older);
            }
            finally
            {
                // Reopened even when the move failed (a reader holding the file on Windows), so
                // recording goes on in the full log and rotation is tried again on the next row.
                Open(Directory);
            }
        }

        static void Open(string directory)
        {
            // Appends, so a restart keeps the previous session's rows; the header is written only
            // into a new or empty file. Others may read it while it is open.
            var stream = new FileStream(Path.Combine(directory, LogName), FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            log = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
            if (stream.Length == 0) log.WriteLine(Header);
        }
    }
}
