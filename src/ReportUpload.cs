/*
 * Moves diagnostic reports from a client to the server and stores them there. On the client,
 * Submit redacts and gzips a built report, packs it with Pack and sends it over UploadRpc, then
 * holds one Pending entry until ReceiveAck matches its id or Tick times it out. On the server,
 * Receive finds the sending peer and Process rate-limits it with Admit, parses with Read, and
 * writes a Markdown file and an index.tsv row in Store. Every outcome of Process, saved or
 * refused, is answered over AckRpc. Prune caps the stored files by age, per-reporter count, total
 * count and bytes. The per-peer dictionaries, the pending slot and serverAccepts are guarded by
 * gate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using UnityEngine;

namespace DiagLayer;

internal static class ReportUpload
{
    internal const string UploadRpc = "DiagLayer.ReportUpload.v1";
    internal const string AckRpc = "DiagLayer.ReportAck.v1";
    internal const string KindMarker = "marker";
    internal const string KindReport = "report";
    internal const string KindLast = "last";
    /// <summary>
    /// Upload size limits: the gzip body may be at most 64 KB and the text it expands to at most
    /// 512 KB; the note and the name are clipped to these character counts before sending.
    /// </summary>
    internal const int CompressedLimit = 64 * 1024;
    internal const int TextLimit = 512 * 1024;
    internal const int NoteLimit = 500;
    internal const int NameLimit = 64;

    /// <summary>
    /// Retention rules applied by Prune: files older than 30 days, beyond 20 per platform ID,
    /// beyond 200 in total or beyond 100 MB in total are deleted.
    /// </summary>
    private const int RetainedDays = 30;
    private const int RetainedFiles = 200;
    private const int PerReporter = 20;
    private const long RetainedBytes = 100L * 1024 * 1024;
    private const int Format = 1;
    /// <summary>
    /// Rate limit for Admit: each peer starts with 3 tokens and regains one every 20 seconds.
    /// </summary>
    private const int Burst = 3;
    private const int LoggedRejections = 5;
    private const double RefillSeconds = 20;
    private const double AckSeconds = 15;
    private const string Index = "index.tsv";
    internal const string StampFormat = "yyyyMMddTHHmmssfff";
    private const int SuffixLength = 4;
    private static readonly string IndexHeader = TsvColumns.Header<IndexColumn>();
    private static readonly int NamePartCount = Enum.GetNames(typeof(NamePart)).Length;
    /// <summary>
    /// Kinds that Read accepts; any other kind string makes the upload malformed.
    /// </summary>
    private static readonly string[] Kinds = { KindMarker, KindReport, KindLast };
    /// <summary>
    /// Matches a Users or home folder segment; group 1 keeps the prefix so only the folder name
    /// after it is replaced.
    /// </summary>
    private static readonly Regex UserFolder = new("(?i)((?:[a-z]:)?[\\\\/]+(?:Users|home)[\\\\/]+)[^\\\\/\\s\"'`<>|:;,]+", RegexOptions.Compiled);
    private static readonly Regex Ipv4 = new("(?<!\\w|\\d\\.)(?:25[0-5]|2[0-4]\\d|1?\\d?\\d)(?:\\.(?:25[0-5]|2[0-4]\\d|1?\\d?\\d)){2}\\.(?<last>25[0-5]|2[0-4]\\d|1?\\d?\\d)(?<port>:\\d{1,5})?(?!\\w|\\.\\d)", RegexOptions.Compiled);
    /// <summary>
    /// Tested against up to 24 characters before a dotted quad; a match means the quad follows a
    /// version cue such as "version" or "plugin Name".
    /// </summary>
    private static readonly Regex VersionBefore = new("(?i)(?:\\bver(?:sion)?\\s*[=:]?\\s*|\\bplugin\\s+\\S+\\s+|\\bv)$", RegexOptions.Compiled);
    private static readonly Regex Ipv6 = new("(?<![\\w:])(?:(?:[0-9A-Fa-f]{1,4}:){7}[0-9A-Fa-f]{1,4}|(?:[0-9A-Fa-f]{1,4}:){1,7}:(?:[0-9A-Fa-f]{1,4}(?::[0-9A-Fa-f]{1,4}){0,5})?|::[0-9A-Fa-f]{1,4}(?::[0-9A-Fa-f]{1,4}){0,6})(?![\\w:])", RegexOptions.Compiled);
    internal static bool Send = true;
    internal static bool Accept = true;

    private enum IndexColumn
    {
        ReceivedUtc,
        Reference,
        Kind,
        Player,
        PlatformId,
        Peer,
        File,
        Note
    }

    private enum NamePart
    {
        Stamp,
        Player,
        PlatformId,
        Suffix
    }

    private static readonly object gate = new();
    /// <summary>
    /// Token bucket per peer uid: tokens left and the time they were last updated.
    /// </summary>
    private static readonly Dictionary<long, (double Tokens, DateTime Seen)> buckets = new();
    /// <summary>
    /// Count of refused uploads per peer uid, used to limit how many rejections are logged.
    /// </summary>
    private static readonly Dictionary<long, int> rejections = new();
    /// <summary>
    /// At most one client upload awaits its acknowledgement; Submit refuses to send while this is
    /// set.
    /// </summary>
    private static Pending pending;
    private static bool serverAccepts;

    private sealed class Pending
    {
        internal long Id;
        internal Terminal Context;
        internal DateTime Until;
        internal string Sent;
    }

    /// <summary>
    /// The server accepts uploads only while every switch is on and a diagnostics directory exists.
    /// </summary>
    internal static bool Accepting => Accept && DiagnosticsPatch.Enabled && ChestDiagnostics.Enabled && ChestDiagnostics.Directory != null;

    internal static bool ServerAccepts
    {
        get { lock (gate) return serverAccepts; }
        set { lock (gate) serverAccepts = value; }
    }

    internal sealed class Upload
    {
        internal long PlayerId;
        internal DateTime ClientUtc;
        internal Vector3? Point;
        internal int Compressed;
        internal string Kind = "";
        internal string Note = "";
        internal string Name = "";
        internal string Text = "";
        internal ZDOID Looked = ZDOID.None;
    }

    /// <summary>
    /// Runs for each newly added peer: the server registers the upload handler, a client registers
    /// the acknowledgement handler.
    /// </summary>
    internal static void PeerAdded(ZNetPeer peer)
    {
        try
        {
            if (!ChestDiagnostics.Enabled || ZNet.instance == null || peer?.m_rpc == null) return;
            if (ZNet.instance.IsServer())
            {
                // A peer keeps this registration even if the server stops accepting afterwards.
                if (Accepting) peer.m_rpc.Register<ZPackage>(UploadRpc, Receive);
            }
            else peer.m_rpc.Register<ZPackage>(AckRpc, ReceiveAck);
        }
        catch (Exception error) { ChestDiagnostics.Fault("ReportUpload.PeerAdded", error); }
    }

    internal static void WorldStarted()
    {
        // Clears rate limits, rejection counts, the pending upload and serverAccepts so nothing
        // carries over from a previous world.
        Clear();
        if (ZNet.instance != null && ZNet.instance.IsServer() && Accepting) Prune(Directory());
    }

    /// <summary>
    /// Drops the rate-limit and rejection state of a disconnected peer, so a later peer with the
    /// same uid starts fresh.
    /// </summary>
    internal static void PeerGone(long uid)
    {
        lock (gate)
        {
            buckets.Remove(uid);
            rejections.Remove(uid);
        }
    }

    /// <summary>
    /// Client entry point: sends only from a connected client, and tells the user in the terminal
    /// why a report stays local.
    /// </summary>
    internal static void Submit(Terminal context, string kind, string note, Func<bool, string> build, Vector3? point, ZDOID looked, string sent = null)
    {
        if (!Send || ZNet.instance == null || ZNet.instance.IsServer() || ZNet.instance.GetServerPeer() == null) return;
        if (!DiagnosticsPatch.Enabled)
        {
            context.AddString("DiagLayer: report uploads failed to start on this computer (see the BepInEx log), so the report stays here.");
            return;
        }
        if (!ServerAccepts)
        {
            context.AddString("DiagLayer: this server doesn't collect reports, so the report stays on this computer.");
            return;
        }
        lock (gate)
        {
            if (pending != null)
            {
                context.AddString("DiagLayer: the server hasn't confirmed the previous report yet. Try again in a few seconds.");
                return;
            }
        }

        (byte[] Body, int Length)? compressed = Compress(Redact(build(false)))
            ?? Compress(Redact(build(true)));
        if (compressed == null)
        {
            context.AddString("DiagLayer: report not sent to the server: it is larger than the upload limit.");
            return;
        }
        Player player = Player.m_localPlayer;
        // The current tick count serves as the upload id that the server echoes back in its
        // acknowledgement.
        long id = DateTime.UtcNow.Ticks;
        ZPackage package = Pack(id, kind, Redact(note), player != null ? player.GetPlayerName() : "",
            player != null ? player.GetPlayerID() : 0L, DateTime.UtcNow, point, looked, compressed.Value.Body, compressed.Value.Length);
        // Pending is set before the RPC is sent so an acknowledgement arriving quickly finds it.
        lock (gate) pending = new Pending { Id = id, Context = context, Until = DateTime.UtcNow.AddSeconds(AckSeconds), Sent = sent };
        ZNet.instance.GetServerPeer().m_rpc.Invoke(UploadRpc, package);
        // The size shown is rounded up by adding one, so a 3000-byte body prints as 3 KB.
        context.AddString("DiagLayer: sending the report to the server (" + (compressed.Value.Body.Length / 1024 + 1) + " KB)...");
    }

    /// <summary>
    /// Writes format, id, kind, note, name, player ID, client time, an optional point with the
    /// looked-at ZDOID, the text length and the gzip body; Read consumes the fields in this same
    /// order.
    /// </summary>
    internal static ZPackage Pack(long id, string kind, string note, string name, long playerId, DateTime clientUtc, Vector3? point, ZDOID looked, byte[] body, int length)
    {
        ZPackage package = new();
        package.Write(Format);
        package.Write(id);
        WriteText(package, kind);
        // Clip counts UTF-16 characters, so 500 characters encode to at most 1500 bytes, inside
        // the 2000-byte limit Read uses.
        WriteText(package, Clip(note, NoteLimit));
        WriteText(package, Clip(name, NameLimit));
        package.Write(playerId);
        package.Write(clientUtc.Ticks);
        package.Write(point != null);
        if (point != null)
        {
            package.Write(point.Value);
            package.Write(looked);
        }
        package.Write(length);
        package.Write(body);
        return package;
    }

    /// <summary>
    /// Returns null for empty text, for text over 512 KB of UTF-8, or when the gzip result exceeds
    /// 64 KB; Length is the uncompressed byte count the server needs to check the expansion.
    /// </summary>
    internal static (byte[] Body, int Length)? Compress(string text)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        if (bytes.Length > TextLimit || bytes.Length == 0) return null;
        using MemoryStream output = new();
        using (GZipStream gzip = new(output, CompressionMode.Compress)) gzip.Write(bytes, 0, bytes.Length);
        byte[] body = output.ToArray();
        return body.Length <= CompressedLimit ? (body, bytes.Length) : null;
    }

    private static void ReceiveAck(ZRpc rpc, ZPackage package)
    {
        try
        {
            // Only acknowledgements from the current server connection are accepted.
            if (ZNet.instance == null || ZNet.instance.GetServerPeer()?.m_rpc != rpc) return;
            if (package.ReadInt() != Format) return;
            long id = package.ReadLong();
            bool saved = package.ReadBool();
            string message = ReadText(package, 1024);
            Pending current;
            lock (gate)
            {
                current = pending;
                // An acknowledgement for an id other than the pending one, or one arriving after
                // Tick timed it out, is ignored.
                if (current == null || current.Id != id) return;
                pending = null;
            }
            // The previous-session report is marked as sent only when the server confirms it saved
            // it.
            if (saved && current.Sent != null) DiagnosticReport.MarkPreviousSent(current.Sent);
            Print(current.Context, saved ? "DiagLayer: report saved on the server. Reference: " + message : "DiagLayer: the server did not save the report: " + message);
        }
        catch (Exception error) { ChestDiagnostics.Fault("ReportUpload.ReceiveAck", error); }
    }

    /// <summary>
    /// Polled to expire the pending upload 15 seconds after sending, which frees the slot for a new
    /// report.
    /// </summary>
    internal static void Tick()
    {
        Pending timedOut;
        lock (gate)
        {
            if (pending == null || DateTime.UtcNow < pending.Until) return;
            timedOut = pending;
            pending = null;
        }
        Print(timedOut.Context, "DiagLayer: delivery unconfirmed. The server didn't confirm the report within " + (int)AckSeconds + " seconds. It may still have saved it.");
    }

    /// <summary>
    /// Falls back to chat when the report was not started from a terminal.
    /// </summary>
    private static void Print(Terminal context, string text)
    {
        if (context != null) context.AddString(text);
        else if (Chat.instance != null) Chat.instance.AddString(text);
    }

    /// <summary>
    /// Replaces local paths, the user folder name and network addresses with placeholders before
    /// the text leaves the client.
    /// </summary>
    internal static string Redact(string text)
    {
        List<(string Path, string Label)> roots = new();
        void add(string path, string label)
        {
            // Paths of three characters or fewer, such as a bare drive root, are skipped because
            // replacing them would mangle unrelated text.
            if (path != null && !string.IsNullOrWhiteSpace(path) && path.Trim().Length > 3) roots.Add((path.TrimEnd('\\', '/'), label));
        }
        add(ChestDiagnostics.Directory, "<diagnostics>");
        add(Paths.BepInExRootPath, "<BepInEx>");
        add(Paths.GameRootPath, "<game>");
        add(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "<home>");
        // Longest paths are replaced first so a folder nested inside another root gets its own
        // more specific label.
        foreach ((string path, string label) in roots.OrderByDescending(root => root.Path.Length))
        {
            // Each path segment is escaped and segments are joined by one or more slashes of
            // either kind, so a path written with the other separator style still matches.
            string pattern = string.Join("[\\\\/]+", path.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Regex.Escape));
            // A leading slash is lost by the split, so it is restored for absolute Unix-style
            // paths.
            if (path.StartsWith("/", StringComparison.Ordinal)) pattern = "/" + pattern;
            text = Regex.Replace(text, pattern, label, RegexOptions.IgnoreCase);
        }
        text = UserFolder.Replace(text, match => match.Groups[1].Value + "<user>");
        // Only a port gives proof that a dotted quad is an endpoint rather than a version.
        string source = text;
        text = Ipv4.Replace(source, match => match.Groups["port"].Success
            || !VersionBefore.IsMatch(source.Substring(Math.Max(0, match.Index - 24), Math.Min(24, match.Index))) ? "<address>" : match.Value);
        return Ipv6.Replace(text, "<address>");
    }

    /// <summary>
    /// Server handler for uploads; the sender must be a known peer that is ready.
    /// </summary>
    private static void Receive(ZRpc rpc, ZPackage package)
    {
        try
        {
            if (!Accepting || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            ZNetPeer authenticated = ZNet.instance.GetPeers().Find(value => value.m_rpc == rpc);
            if (authenticated == null || !authenticated.IsReady()) return;
            Process(rpc, authenticated, package);
        }
        catch (Exception error) { ChestDiagnostics.Fault("ReportUpload.Receive", error); }
    }

    private static void Process(ZRpc rpc, ZNetPeer peer, ZPackage package)
    {
        long id = 0;
        // The format and id are peeked first (4 + 8 bytes) so even a refused upload is
        // acknowledged with the client's id; the position is then reset so Read parses from the
        // start.
        if (package.Size() >= 12 && package.ReadInt() == Format) id = package.ReadLong();
        package.SetPos(0);
        string error = Admit(peer.m_uid);
        if (error != null) { Refuse(rpc, peer, id, error); return; }
        Upload upload = ReadReport(package, out error);
        if (upload == null) { Refuse(rpc, peer, id, error ?? "unknown"); return; }
        string reference = Store(peer, upload, out error);
        if (reference == null) { Refuse(rpc, peer, id, error ?? "unknown"); return; }
        // Marker uploads also place a mark in the diagnostics log under the connection's player
        // name and peer uid.
        if (upload.Kind == KindMarker)
        {
            string name = Clean(peer.m_playerName ?? "");
            ChestDiagnostics.Mark((name.Length == 0 ? "unknown" : name) + " (peer " + peer.m_uid + ")", upload.Note.Length == 0 ? "(no note)" : upload.Note);
        }
        ChestDiagnostics.RecordText("report-upload-saved", "peer=" + peer.m_uid + ";player=" + peer.m_playerName + ";kind=" + upload.Kind + ";reference=" + reference);
        Ack(rpc, id, true, reference);
    }

    private static void Refuse(ZRpc rpc, ZNetPeer peer, long id, string error)
    {
        Reject(peer, error);
        Ack(rpc, id, false, error);
    }

    private static Upload ReadReport(ZPackage package, out string error)
    {
        error = null;
        // The package may be up to 4 KB larger than the 64 KB body limit to leave room for the
        // other fields.
        if (package.Size() > 68 * 1024) { error = "the report is larger than the upload limit"; return null; }
        try { return Read(package); }
        catch (Exception exception) when (Malformed(exception)) { error = "the report was malformed (" + exception.Message + ")"; return null; }
    }

    /// <summary>
    /// Returns null when the peer may upload, or a refusal message. Example: three uploads at once
    /// leave 0 tokens; 10 seconds later there is 0.5 and the upload is refused, and 10 seconds
    /// after that there is 1 again.
    /// </summary>
    private static string Admit(long uid)
    {
        DateTime now = DateTime.UtcNow;
        lock (gate)
        {
            double tokens = Burst;
            if (buckets.TryGetValue(uid, out (double Tokens, DateTime Seen) old)) tokens = Math.Min(Burst, old.Tokens + (now - old.Seen).TotalSeconds / RefillSeconds);
            // A refused attempt still stores the refilled count and time, so refusals do not cost
            // tokens but tokens keep refilling from this point.
            if (tokens < 1) { buckets[uid] = (tokens, now); return "too many reports in a short time; wait a minute and try again"; }
            buckets[uid] = (tokens - 1, now);
        }
        return null;
    }

    internal static Upload Read(ZPackage package)
    {
        if (package.ReadInt() != Format) throw new FormatException("unsupported report format");
        package.ReadLong();
        Upload upload = new()
        {
            Kind = ReadText(package, 16)
        };
        if (!Kinds.Contains(upload.Kind)) throw new FormatException("unknown report kind");
        // The byte limits for note and name leave room for multi-byte UTF-8 in text the client
        // clipped to 500 and 64 characters.
        upload.Note = Clean(ReadText(package, 2000));
        upload.Name = Clean(ReadText(package, 256));
        upload.PlayerId = package.ReadLong();
        long ticks = package.ReadLong();
        if (ticks < DateTime.MinValue.Ticks || ticks > DateTime.MaxValue.Ticks) throw new FormatException("invalid client time");
        upload.ClientUtc = new DateTime(ticks, DateTimeKind.Utc);
        if (package.ReadBool())
        {
            Vector3 point = package.ReadVector3();
            upload.Looked = package.ReadZDOID();
            // The sum is NaN or infinite if any component is, and also when large finite
            // components overflow, so all such points are refused.
            float sum = point.x + point.y + point.z;
            if (float.IsNaN(sum) || float.IsInfinity(sum)) throw new FormatException("invalid position");
            upload.Point = point;
        }
        int length = package.ReadInt();
        // The declared length is checked before Decompress allocates a buffer of that size.
        if (length <= 0 || length > TextLimit) throw new FormatException("declared size out of range");
        byte[] body = ReadBytes(package, CompressedLimit);
        upload.Compressed = body.Length;
        upload.Text = Encoding.UTF8.GetString(Decompress(body, length));
        return upload;
    }

    /// <summary>
    /// Requires the gzip stream to expand to exactly the declared length: a short stream throws,
    /// and one extra byte left over throws too.
    /// </summary>
    private static byte[] Decompress(byte[] body, int length)
    {
        byte[] output = new byte[length];
        using (GZipStream gzip = new(new MemoryStream(body), CompressionMode.Decompress))
        {
            int offset = 0;
            while (offset < length)
            {
                int read = gzip.Read(output, offset, length - offset);
                if (read == 0) throw new FormatException("report shorter than declared");
                offset += read;
            }
            if (gzip.Read(new byte[1], 0, 1) != 0) throw new FormatException("report longer than declared");
            return output;
        }
    }

    private static bool Malformed(Exception invalid) => invalid is FormatException or IOException or InvalidDataException or ArgumentException or OverflowException;

    /// <summary>
    /// Returns the reference for the saved report, or null with an error message for the client.
    /// </summary>
    private static string Store(ZNetPeer peer, Upload upload, out string error)
    {
        error = null;
        string directory = Directory();
        if (directory == null) { error = "the server has no diagnostics directory"; return null; }
        DateTime now = DateTime.UtcNow;
        string stamp = now.ToString(StampFormat, CultureInfo.InvariantCulture);
        string suffix = Guid.NewGuid().ToString("N").Substring(0, SuffixLength);
        // The reference is the millisecond UTC stamp plus four random hex digits, and it also
        // starts the file name.
        string reference = stamp + "-" + suffix;
        string player = Clean(peer.m_playerName ?? "");
        string platformId = Clean(peer.m_socket?.GetHostName() ?? "");
        string file = SubmissionName(stamp, player, platformId, suffix);
        string server;
        try
        {
            // A failure while building the server's own snapshot is written into the report
            // instead of failing the upload.
            string[] probe = upload.Point.HasValue ? WorldProbe.Capture(upload.Point.Value, upload.Looked) : null;
            server = DiagnosticReport.Snapshot(false, probe);
        }
        catch (Exception exception) { server = "The server could not build its report: " + exception + "\n"; }
        string content = Body(reference, upload, peer, player, platformId, now, server);
        string full = Path.Combine(directory, file);
        string temporary = full + ".tmp";
        try
        {
            System.IO.Directory.CreateDirectory(directory);
            // The file is written under a .tmp name and then moved, so a finished .md never holds
            // partial content; Prune deletes leftover .tmp files.
            File.WriteAllText(temporary, content, new UTF8Encoding(false));
            File.Move(temporary, full);
            string index = Path.Combine(directory, Index);
            string row = IndexRow(now, reference, upload, peer.m_uid, player, platformId, file);
            // The header line is written only when the index file does not exist yet.
            File.AppendAllText(index, (File.Exists(index) ? "" : IndexHeader + "\n") + row, new UTF8Encoding(false));
            Prune(directory);
            return reference;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
            DiagLog.Error("DiagLayer could not save a player report: " + exception);
            error = "the server could not write the report";
            return null;
        }
    }

    /// <summary>
    /// Builds "stamp-player-platformId-suffix.md"; Safe keeps only ASCII letters, digits and
    /// underscores, so the parts cannot contain the dash separator.
    /// </summary>
    private static string SubmissionName(string stamp, string player, string platformId, string suffix)
    {
        string[] parts = new string[NamePartCount];
        parts[(int)NamePart.Stamp] = stamp;
        parts[(int)NamePart.Player] = Safe(player, 24);
        parts[(int)NamePart.PlatformId] = Safe(platformId, 40);
        parts[(int)NamePart.Suffix] = suffix;
        return string.Join("-", parts) + ".md";
    }

    /// <summary>
    /// Only names with four dash-separated parts, a parseable stamp and a four-hex-digit suffix
    /// count as submissions, so Prune leaves index.tsv and unrelated files alone.
    /// </summary>
    private static bool IsSubmission(string fileName)
    {
        string[] parts = Path.GetFileNameWithoutExtension(fileName).Split('-');
        return parts.Length == NamePartCount && DateTime.TryParseExact(parts[(int)NamePart.Stamp], StampFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out _)
            && parts[(int)NamePart.Suffix].Length == SuffixLength && parts[(int)NamePart.Suffix].All(Uri.IsHexDigit);
    }

    private static string IndexRow(DateTime now, string reference, Upload upload, long peer, string player, string platformId, string file)
    {
        string[] fields = new string[TsvColumns.Count<IndexColumn>()];
        fields[(int)IndexColumn.ReceivedUtc] = now.ToString("O", CultureInfo.InvariantCulture);
        fields[(int)IndexColumn.Reference] = reference;
        fields[(int)IndexColumn.Kind] = upload.Kind;
        fields[(int)IndexColumn.Player] = player;
        fields[(int)IndexColumn.PlatformId] = platformId;
        fields[(int)IndexColumn.Peer] = peer.ToString(CultureInfo.InvariantCulture);
        fields[(int)IndexColumn.File] = file;
        fields[(int)IndexColumn.Note] = upload.Note;
        return string.Join("\t", fields.Select(Field)) + "\n";
    }

    internal static string Directory() => ChestDiagnostics.Directory == null ? null : Path.Combine(ChestDiagnostics.Directory, "submissions");

    /// <summary>
    /// Keeps the newest submissions that fit every retention rule and deletes the rest, then
    /// removes their index rows.
    /// </summary>
    internal static void Prune(string directory)
    {
        if (directory == null || !System.IO.Directory.Exists(directory)) return;
        try
        {
            DirectoryInfo folder = new(directory);
            foreach (FileInfo file in folder.GetFiles("*.md.tmp")) file.Delete();
            // The names start with a fixed-width stamp, so ordinal descending order is newest
            // first and the budget goes to recent files.
            FileInfo[] files = folder.GetFiles("*.md").Where(file => IsSubmission(file.Name)).OrderByDescending(file => file.Name, StringComparer.Ordinal).ToArray();
            HashSet<string> kept = new(StringComparer.Ordinal);
            Dictionary<string, int> perReporter = new(StringComparer.Ordinal);
            // The cutoff is formatted like the stamps so an ordinal string comparison works as a
            // time comparison.
            string oldest = DateTime.UtcNow.AddDays(-RetainedDays).ToString(StampFormat, CultureInfo.InvariantCulture);
            long total = 0;
            List<FileInfo> delete = new();
            foreach (FileInfo file in files)
            {
                string[] names = file.Name.Split('-');
                // The per-reporter cap counts by the platform ID part, so every report without an
                // ID shares the "unknown" allowance.
                string reporter = names[(int)NamePart.PlatformId];
                int count = perReporter.TryGetValue(reporter, out int found) ? found : 0;
                bool keep = string.CompareOrdinal(names[(int)NamePart.Stamp], oldest) >= 0 && count < PerReporter && kept.Count < RetainedFiles && total + file.Length <= RetainedBytes;
                if (!keep) delete.Add(file);
                else { perReporter[reporter] = count + 1; total += file.Length; kept.Add(file.Name); }
            }
            foreach (FileInfo file in delete) file.Delete();
            string index = Path.Combine(directory, Index);
            if (delete.Count == 0 || !File.Exists(index)) return;
            HashSet<string> gone = new(delete.Select(file => file.Name), StringComparer.Ordinal);
            // Rows whose File column names a deleted file are dropped; lines too short to have a
            // File column are kept.
            IEnumerable<string> lines = File.ReadAllLines(index).Where(line => { string[] fields = line.Split('\t'); return fields.Length <= (int)IndexColumn.File || !gone.Contains(fields[(int)IndexColumn.File]); });
            // The rewritten index goes to a .tmp file first and then replaces the old one.
            File.WriteAllText(index + ".tmp", string.Join("\n", lines) + "\n", new UTF8Encoding(false));
            File.Delete(index);
            File.Move(index + ".tmp", index);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { DiagLog.Error("DiagLayer could not prune player reports: " + exception); }
    }

    private static void Ack(ZRpc rpc, long id, bool saved, string message)
    {
        ZPackage package = new();
        package.Write(Format);
        package.Write(id);
        package.Write(saved);
        WriteText(package, message);
        rpc.Invoke(AckRpc, package);
    }

    private static void Reject(ZNetPeer peer, string reason)
    {
        int count;
        // The count keeps growing after logging stops, so only the first five refusals per peer
        // reach the log, the fifth with a note saying so.
        lock (gate) rejections[peer.m_uid] = count = (rejections.TryGetValue(peer.m_uid, out int old) ? old : 0) + 1;
        if (count <= LoggedRejections) ChestDiagnostics.RecordText("report-upload-rejected", "peer=" + peer.m_uid + ";player=" + peer.m_playerName + ";reason=" + reason
            + (count == LoggedRejections ? ";further rejections for this peer are not logged" : ""));
    }

    private static void WriteText(ZPackage package, string text) => package.Write(Encoding.UTF8.GetBytes(text));
    private static string ReadText(ZPackage package, int limit) => Encoding.UTF8.GetString(ReadBytes(package, limit));
    /// <summary>
    /// Peeks the length prefix to check it against the limit and the bytes left, then rewinds so
    /// ReadByteArray reads the same prefix.
    /// </summary>
    private static byte[] ReadBytes(ZPackage package, int limit)
    {
        int position = package.GetPos();
        int length = package.ReadInt();
        if (length < 0 || length > limit || length > package.Size() - package.GetPos()) throw new FormatException("field length out of range");
        package.SetPos(position);
        return package.ReadByteArray();
    }
    /// <summary>
    /// Removes control characters and trims, so client strings cannot break the Markdown report
    /// lines.
    /// </summary>
    private static string Clean(string value) => new string(value.Where(c => !char.IsControl(c)).ToArray()).Trim();

    /// <summary>
    /// Builds the Markdown file: the reporter as seen by the connection, what the client claims
    /// about itself, timing, sizes, the client text, then the server's snapshot.
    /// </summary>
    private static string Body(string reference, Upload upload, ZNetPeer peer, string player, string platformId, DateTime now, string server)
    {
        StringBuilder body = new();
        body.Append("# DiagLayer player report ").AppendLine(reference).AppendLine();
        body.AppendLine("- Reporter: " + (player.Length == 0 ? "unknown" : player) + " (platform ID " + (platformId.Length == 0 ? "unknown" : platformId) + ", peer " + peer.m_uid + ")");
        body.AppendLine("- Client claims: " + (upload.Name.Length == 0 ? "no name" : upload.Name) + " (player ID " + upload.PlayerId + ")" + (upload.Name.Length > 0 && upload.Name != player ? ". This differs from the name the connection logged in with." : ""));
        body.AppendLine("- Kind: " + upload.Kind + (upload.Kind == KindLast ? " (the client's report from its previous session)" : ""));
        if (upload.Note.Length > 0) body.AppendLine("- Note: " + upload.Note);
        // The offset is client time minus receipt time in whole seconds, so a client clock 5
        // seconds ahead prints "+5".
        body.AppendLine("- Received " + now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC. Client clock " + upload.ClientUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC, offset " + (upload.ClientUtc - now).TotalSeconds.ToString("+0;-0;0", CultureInfo.InvariantCulture) + " s.");
        body.AppendLine("- Upload: " + upload.Compressed + " bytes compressed, " + Encoding.UTF8.GetByteCount(upload.Text) + " bytes of text.").AppendLine();
        body.AppendLine("---").AppendLine().Append(upload.Text.TrimEnd()).AppendLine().AppendLine();
        body.AppendLine("---").AppendLine().AppendLine("# Server report at receipt").AppendLine().Append(server);
        return body.ToString();
    }

    /// <summary>
    /// Keeps ASCII letters, digits and underscores only, then truncates; "Iron Wolf!" becomes
    /// "IronWolf", and an empty result becomes "unknown".
    /// </summary>
    private static string Safe(string value, int length)
    {
        string safe = new(value.Where(c => c < 128 && (char.IsLetterOrDigit(c) || c == '_')).ToArray());
        return safe.Length == 0 ? "unknown" : safe.Substring(0, Math.Min(length, safe.Length));
    }

    /// <summary>
    /// Tabs and line breaks become spaces so each index row stays one line with its columns in
    /// place.
    /// </summary>
    internal static string Field(string value) => value.Replace("\t", " ").Replace("\r", " ").Replace("\n", " ");
    private static string Clip(string value, int length) => value.Length <= length ? value : value.Substring(0, length);

    internal static void Clear()
    {
        lock (gate) { buckets.Clear(); rejections.Clear(); pending = null; serverAccepts = false; }
    }
}
