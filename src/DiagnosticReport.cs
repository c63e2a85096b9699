/*
 * Turns the dl_report and dl_mark console commands into Markdown snapshots and saves each one
 * under ChestDiagnostics.Directory. A snapshot covers this side's settings, plug-ins, kept Unity
 * errors and recent events. On a client the snapshot also goes to ReportUpload.Submit, together
 * with a builder that can redo it in compact form. The client then asks the server over
 * RequestRpc, and the server answers on ReplyRpc with a flag and either its redacted report or
 * Refusal's reason. PreservePrevious must run before this session writes a report, so that
 * `/dl_report last` finds the earlier session's file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BepInEx.Bootstrap;
using UnityEngine;

namespace DiagLayer
{
    // The chat commands, the Markdown report they write and upload, Unity's errors kept for it,
    // and the server's own report handed to clients that ServerAccess lets have it.
    internal static class DiagnosticReport
    {
        /// <summary>
        /// Levels read by Refusal: Nobody refuses every request, Admins admits only peers on the
        /// server's admin list, and Everyone admits all peers.
        /// </summary>
        internal enum Access { Nobody, Admins, Everyone }

        /// <summary>
        /// Both sides register and invoke these exact names, so a client and a server must carry
        /// the same strings for a request to be heard.
        /// </summary>
        internal const string RequestRpc = "DiagLayer.ServerReport.v1";
        internal const string ReplyRpc = "DiagLayer.ServerReportReply.v1";
        const int FullEvents = 200;
        // Few enough that a report too large to upload in full fits ReportUpload's limits.
        const int CompactEvents = 30;
        /// <summary>
        /// Sets both the size of the errors buffer and how many errors a full report shows; a
        /// compact report shows only the last 5.
        /// </summary>
        const int KeptErrors = 20;
        const string SentFile = "last-sent.txt";

        internal static Access ServerAccess = Access.Admins;

        // Unity raises logMessageReceived on the main thread only, where reports are built too.
        static readonly List<string> errors = new List<string>();
        /// <summary>
        /// Full path of the newest report-*.md that PreservePrevious found, or null when there was
        /// none; Last reads this file and sends it.
        /// </summary>
        static string previous;
        /// <summary>
        /// Terminal of the latest request to the server; Reply writes there and then clears it. If
        /// two requests go out before any reply, the first reply goes to the second terminal and
        /// the next reply goes to Chat.instance.
        /// </summary>
        static Terminal asking;
        [ThreadStatic] static bool logging;

        internal static void RegisterCommands()
        {
            new Terminal.ConsoleCommand("dl_report", "[note | last] write a DiagLayer report", args => Run(args, false));
            new Terminal.ConsoleCommand("dl_mark", "[note] mark this moment in DiagLayer's log", args => Run(args, true));
        }

        static void Run(Terminal.ConsoleEventArgs args, bool mark)
        {
            Terminal context = args.Context;
            try
            {
                // Args[0] is the command name; the remaining words, joined by single spaces, form
                // the note, which is empty when none are given.
                string note = string.Join(" ", args.Args.Skip(1).ToArray());
                // Only a connected side that is not the server counts as a client; with no ZNet
                // instance, nothing is uploaded and nothing is asked of a server.
                bool client = ZNet.instance != null && !ZNet.instance.IsServer();
                // Only an exact note of "last" on dl_report resends. `/dl_mark last` makes a mark
                // with the note "last", and `/dl_report last one` writes a report with that note.
                if (!mark && note == "last")
                {
                    Last(context, client);
                    return;
                }
                Player player = Player.m_localPlayer;
                // A dedicated server has no local player, so its report carries no probe.
                Vector3? point = player != null ? player.transform.position : null;
                ZDOID looked = player == null ? ZDOID.None : player.GetHoverCreature()?.GetZDOID() ?? ZDOID.None;
                // The probe is taken once, so the written file and every build the upload asks for
                // describe the same moment.
                string[] probe = point.HasValue ? WorldProbe.Capture(point.Value, looked) : null;
                // Deferred so that ReportUpload can ask for the compact form; each call builds a
                // fresh snapshot around the same probe.
                Func<bool, string> build = compact => Snapshot(compact, probe);
                if (mark)
                {
                    ChestDiagnostics.Mark(player != null ? player.GetPlayerName() : "server console", note);
                    context.AddString("DiagLayer: marked" + (note.Length == 0 ? "." : ": " + note));
                    if (client) ReportUpload.Submit(context, ReportUpload.KindMarker, note, build, point, looked);
                    return;
                }
                // The note leads the local file, so a later `/dl_report last` carries it too.
                context.AddString("DiagLayer: report written to " + Write("report-", (note.Length == 0 ? "" : "Note: " + note + "\n\n") + build(false)));
                if (!client) return;
                ReportUpload.Submit(context, ReportUpload.KindReport, note, build, point, looked);
                Ask(context, point, looked);
            }
            catch (Exception error)
            {
                ChestDiagnostics.Fault("DiagnosticReport." + args.Args[0], error);
                context.AddString("DiagLayer: the command failed: " + error.Message);
            }
        }

        static void Last(Terminal context, bool client)
        {
            // The checks run in order. A non-client is refused before anything is read, then a
            // missing previous report is reported, then a report whose name already sits in
            // last-sent.txt.
            string marker = Path.Combine(ChestDiagnostics.Directory, SentFile);
            string name = previous == null ? null : Path.GetFileName(previous);
            if (!client) context.AddString("DiagLayer: `/dl_report last` sends to the server, so it works only on a client.");
            else if (name == null) context.AddString("DiagLayer: there is no report from the previous session.");
            else if (File.Exists(marker) && File.ReadAllText(marker) == name) context.AddString("DiagLayer: the previous session's report (" + name + ") was sent already.");
            else
            {
                string text = File.ReadAllText(previous);
                // The stored text is sent unchanged for both full and compact requests, with no
                // position or hovered id; the file name is passed as the note and again as the
                // last argument.
                ReportUpload.Submit(context, ReportUpload.KindLast, name, compact => text, null, ZDOID.None, name);
            }
        }

        /// <summary>
        /// Overwrites last-sent.txt with the given name and no byte-order mark, so Last's
        /// whole-text comparison can match it.
        /// </summary>
        internal static void MarkPreviousSent(string sent) =>
            File.WriteAllText(Path.Combine(ChestDiagnostics.Directory, SentFile), sent, new UTF8Encoding(false));

        // Awake runs before this session writes a report, so the newest is the previous session's;
        // the pattern leaves out the server's reports (server-report-*.md).
        internal static void PreservePrevious() =>
            previous = Directory.GetFiles(ChestDiagnostics.Directory, "report-*.md")
                .OrderByDescending(file => Path.GetFileName(file), StringComparer.Ordinal).FirstOrDefault();

        static string Write(string prefix, string text)
        {
            // The stamp has a fixed width, so the ordinal order of the names is their time order.
            string path = Path.Combine(ChestDiagnostics.Directory, prefix + DateTime.UtcNow.ToString(ReportUpload.StampFormat, CultureInfo.InvariantCulture) + ".md");
            File.WriteAllText(path, text, new UTF8Encoding(false));
            return path;
        }

        /// <summary>
        /// compact cuts the errors to the last 5 and the events to CompactEvents. A null probe
        /// leaves out the World probe section. Every section is fenced, even when it is empty.
        /// </summary>
        internal static string Snapshot(bool compact, string[] probe)
        {
            var report = new StringBuilder();
            report.AppendLine("# DiagLayer report").AppendLine();
            report.AppendLine("- Side: " + (DiagLog.IsServer() ? "server" : "client") + ", " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC");
            report.AppendLine("- DiagLayer " + typeof(Plugin).Assembly.GetName().Version.ToString(3) + "; patch outcomes: " + CompatBridge.PatchOutcomes());
            report.AppendLine("- Compat bridge: " + (CompatBridge.Attached ? "attached" : "not attached") + "; chest settings: " + (CompatBridge.ChestSettingsSummary() ?? "none reported"));
            if (compact) report.AppendLine("- Compact: too large in full, so fewer events and errors.");
            var config = Plugin.Instance == null ? null : Plugin.Instance.Config;
            Section(report, "Settings", null, config == null ? new string[0] : config.Keys.Select(key =>
                key.Section + " / " + key.Key + " = " + Convert.ToString(config[key].BoxedValue, CultureInfo.InvariantCulture)));
            Section(report, "Plugins", null, Chainloader.PluginInfos.Values.Select(info =>
                info.Metadata.GUID + " (" + info.Metadata.Name + ") " + info.Metadata.Version + " sha256 " + Hash(info.Location)));
            if (probe != null) Section(report, "World probe", WorldProbe.Legend, probe);
            // Takes the newest errors. With 20 kept and compact set, Skip(15) leaves the last 5;
            // with 3 kept, Skip(0) leaves all 3.
            Section(report, "Latest errors", null, errors.Skip(Math.Max(0, errors.Count - (compact ? 5 : KeptErrors))));
            // Problems, then warnings, then the rest; within each, newest first, so trimming drops
            // the oldest Info rows.
            var events = ChestDiagnostics.Recent().Select((row, index) => (row, index))
                .OrderByDescending(entry => entry.row.Severity)
                .ThenByDescending(entry => entry.index).Take(compact ? CompactEvents : FullEvents).Select(entry => entry.row.Line);
            Section(report, "Latest events", "Problems and warnings first, newest first within each.", events);
            return report.ToString();
        }

        static void Section(StringBuilder report, string title, string lead, IEnumerable<string> lines)
        {
            report.AppendLine().AppendLine("## " + title).AppendLine();
            if (lead != null) report.AppendLine(lead).AppendLine();
            // A fence keeps tabs, indents and `*` marks as they are.
            report.AppendLine("```");
            foreach (string line in lines) report.AppendLine(line);
            report.AppendLine("```");
        }

        // One unreadable plugin file marks its own line instead of failing the whole report.
        static string Hash(string path)
        {
            try { return DiagLog.Sha256(path); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
            {
                return "unreadable (" + error.GetType().Name + ")";
            }
        }

        internal static void Prewarm()
        {
            // The locations are copied to an array on the calling thread, so the pool thread never
            // reads the Chainloader table; the hashes it computes are discarded.
            string[] files = Chainloader.PluginInfos.Values.Select(info => info.Location).ToArray();
            ThreadPool.QueueUserWorkItem(_ => { foreach (string file in files) Hash(file); });
        }

        internal static void Tick() => ReportUpload.Tick();

        internal static void Listen() => Application.logMessageReceived += Logged;

        internal static void StopListening() => Application.logMessageReceived -= Logged;

        static void Logged(string condition, string stackTrace, LogType type)
        {
            // Recording a Problem logs it too; if the host echoes that back as an error, the flag
            // stops the loop.
            if (type != LogType.Error && type != LogType.Exception || logging) return;
            logging = true;
            try
            {
                errors.Add(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + type + ": " + condition
                    + (string.IsNullOrEmpty(stackTrace) ? "" : "\n" + stackTrace.TrimEnd()));
                // Drops the oldest entry once the count passes KeptErrors: the 21st error removes
                // the first, so at most 20 are held.
                if (errors.Count > KeptErrors) errors.RemoveAt(0);
                ChestDiagnostics.Record("error", null, condition, Severity.Problem, stackTrace);
            }
            finally { logging = false; }
        }

        internal static void PeerAdded(ZNetPeer peer)
        {
            try
            {
                if (ZNet.instance.IsServer()) peer.m_rpc.Register<ZPackage>(RequestRpc, Request);
                else peer.m_rpc.Register<ZPackage>(ReplyRpc, Reply);
            }
            catch (Exception error) { ChestDiagnostics.Fault("DiagnosticReport.PeerAdded", error); }
        }

        /// <summary>
        /// The point travels with the request, so the server's probe covers the same spot as the
        /// client's report.
        /// </summary>
        static void Ask(Terminal context, Vector3? point, ZDOID looked)
        {
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server == null) return;
            ZPackage package = new ZPackage();
            package.Write(point.HasValue);
            if (point.HasValue)
            {
                package.Write(point.Value);
                package.Write(looked);
            }
            asking = context;
            server.m_rpc.Invoke(RequestRpc, package);
            context.AddString("DiagLayer: asking the server for its report...");
        }

        internal static string Refusal(ZNetPeer peer)
        {
            switch (ServerAccess)
            {
                case Access.Everyone: return null;
                // Admin status is looked up by the host name of the peer's socket.
                case Access.Admins: return ZNet.instance.IsAdmin(peer.m_socket.GetHostName()) ? null : "only admins (adminlist.txt) may fetch the server's report";
                default: return "the server's operator shares its report with nobody";
            }
        }

        static void Request(ZRpc rpc, ZPackage package)
        {
            try
            {
                // The peer is found by its RPC object. An unknown or not-ready peer gets no reply
                // at all, so the client's asking stays set.
                ZNetPeer peer = ZNet.instance.GetPeers().Find(value => value.m_rpc == rpc);
                if (peer == null || !peer.IsReady()) return;
                string refusal = Refusal(peer);
                ZPackage reply = new ZPackage();
                reply.Write(refusal == null);
                // The ?? operator evaluates its right side only when refusal is null, so a refused
                // request never reads the position or captures a probe. The bytes sent are either
                // the report or the reason.
                reply.Write(Encoding.UTF8.GetBytes(refusal ?? ReportUpload.Redact(Snapshot(false,
                    package.ReadBool() ? WorldProbe.Capture(package.ReadVector3(), package.ReadZDOID()) : null))));
                rpc.Invoke(ReplyRpc, reply);
            }
            catch (Exception error) { ChestDiagnostics.Fault("DiagnosticReport.Request", error); }
        }

        static void Reply(ZRpc rpc, ZPackage package)
        {
            try
            {
                // Only the server's own connection may hand us its report.
                if (ZNet.instance.GetServerPeer()?.m_rpc != rpc) return;
                bool granted = package.ReadBool();
                string text = Encoding.UTF8.GetString(package.ReadByteArray());
                // A reply with no pending request goes to the chat window; if there is neither,
                // the message is dropped.
                Terminal context = asking != null ? asking : Chat.instance;
                asking = null;
                string message = granted ? "DiagLayer: the server's report was written to " + Write("server-report-", text) : "DiagLayer: the server did not send its report: " + text;
                if (context != null) context.AddString(message);
            }
            catch (Exception error) { ChestDiagnostics.Fault("DiagnosticReport.Reply", error); }
        }
    }
}
