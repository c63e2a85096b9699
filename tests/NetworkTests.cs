using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using Xunit;

namespace DiagLayer.Tests;

// The example in this process as a client of the example as a server process, joined through
// DiagnosticsPatch's patches on ZNet.
public sealed class NetworkTests
{
    static string Events(string root) => Read(Path.Combine(root, "BepInEx", "DiagLayer", "events.tsv"));

    // The logs stay open for writing while they are read.
    static string Read(string path)
    {
        if (!File.Exists(path)) return "";
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        return reader.ReadToEnd();
    }

    // Connects a client and runs a few frames past the server's peer-ready row, by which time the
    // accept answer sent just before that row has arrived.
    static StringBuilder Join(ServerProcess server, params string[] settings)
    {
        int before = Hosts.Count(Events(server.Root), "peer-ready"), frames = 0;
        var log = Hosts.Client(Hosts.Root(settings), server.Port);
        Hosts.Until(() => Hosts.Count(Events(server.Root), "peer-ready") > before && ++frames > 10);
        return log;
    }

    static void Upload(ZPackage package) => ZNet.instance.GetServerPeer().m_rpc.Invoke(ReportUpload.UploadRpc, package);

    static ZPackage Pack(string kind, byte[] body) =>
        ReportUpload.Pack(1, kind, "", "Ada", 7, DateTime.UtcNow, null, ZDOID.None, body, 1);

    [Fact]
    public void HandshakeTellsTheClientTheServerAccepts()
    {
        using var server = new ServerProcess();
        string root = Hosts.Root();
        try
        {
            Hosts.Client(root, server.Port);
            Hosts.Until(() => ReportUpload.ServerAccepts);
            Assert.Contains("peer-connected", Events(root));
            // The server writes its row just after it sends the answer.
            Hosts.Until(() => Events(server.Root).Contains("peer-ready"));
            string events = Events(server.Root);
            Assert.Contains("peer-connected", events);
            Assert.Contains("player=Ada", events);
        }
        finally { Example.Host.Stop(); }
    }

    [Fact]
    public void MarkerUploadIsStoredAndAcked()
    {
        using var server = new ServerProcess();
        try
        {
            var log = Join(server);
            Hosts.Type(log, "/dl_mark chest ate my wood", "report saved on the server. Reference: ");
            string reference = Regex.Match(Hosts.Text(log), "Reference: (\\S+)").Groups[1].Value;
            string index = Read(Path.Combine(server.Submissions, "index.tsv"));
            Assert.Contains("\t" + reference + "\tmarker\tAda\t76561190000000001\t", index);
            Assert.Single(Directory.GetFiles(server.Submissions, "*.md"));
            string events = Events(server.Root);
            Assert.Contains("report-upload-saved", events);
            Assert.Contains("who=Ada (peer ", events);
            Assert.Contains("note=chest ate my wood", events);
        }
        finally { Example.Host.Stop(); }
    }

    [Fact]
    public void AcceptOffKeepsTheReportOnTheClient()
    {
        using var server = new ServerProcess("Accept player reports = false");
        try
        {
            var log = Join(server);
            Hosts.Type(log, "/dl_mark", "this server doesn't collect reports, so the report stays on this computer");
            Assert.False(Directory.Exists(server.Submissions));
        }
        finally { Example.Host.Stop(); }
    }

    [Fact]
    public void SendOffKeepsTheReportOnTheClient()
    {
        using var server = new ServerProcess();
        try
        {
            var log = Join(server, "Send reports to server = false");
            Hosts.Type(log, "/dl_mark kept", "DiagLayer: marked: kept");
            Assert.DoesNotContain("sending the report", Hosts.Text(log));
            Assert.False(Directory.Exists(server.Submissions));
        }
        finally { Example.Host.Stop(); }
    }

    [Fact]
    public void UploadWithoutAckIsReportedUnconfirmed()
    {
        using var server = new ServerProcess();
        try
        {
            var log = Join(server);
            // A server that has stopped running answers nothing.
            server.Signal("STOP");
            Hosts.Type(log, "/dl_mark", "sending the report");
            Hosts.Until(() => Hosts.Text(log).Contains("DiagLayer: delivery unconfirmed."), 25);
            server.Signal("CONT");
        }
        finally { Example.Host.Stop(); }
    }

    [Fact]
    public void FourthUploadInARowIsRefused()
    {
        using var server = new ServerProcess();
        try
        {
            var log = Join(server);
            for (int sent = 1; sent <= 3; sent++)
            {
                Example.Host.Type("/dl_mark " + sent);
                Hosts.Until(() => Hosts.Count(Hosts.Text(log), "report saved on the server") == sent);
            }
            Hosts.Type(log, "/dl_mark 4", "too many reports in a short time");
            Hosts.Until(() => Events(server.Root).Contains("report-upload-rejected"));
            Assert.Equal(3, Directory.GetFiles(server.Submissions, "*.md").Length);
        }
        finally { Example.Host.Stop(); }
    }

    // Three refusals use up the burst; the fourth arrives on a new connection, which only gets
    // a token because the disconnect dropped the peer's rate-limit state.
    [Fact]
    public void BadUploadsAreRefusedWithTheirReason()
    {
        using var server = new ServerProcess();
        try
        {
            Join(server);
            byte[] body = ReportUpload.Compress("x").Value.Body;
            Upload(new ZPackage(Pack(ReportUpload.KindMarker, body).GetArray().Take(30).ToArray()));
            var wrongFormat = new ZPackage();
            wrongFormat.Write(2);
            wrongFormat.Write(1L);
            Upload(wrongFormat);
            Upload(Pack("bogus", body));
            Hosts.Until(() => Hosts.Count(Events(server.Root), "report-upload-rejected") == 3);
            Example.Host.Stop();
            Hosts.Until(() => Events(server.Root).Contains("peer-disconnected"));

            Join(server);
            Upload(Pack(ReportUpload.KindReport, new byte[70 * 1024]));
            Hosts.Until(() => Hosts.Count(Events(server.Root), "report-upload-rejected") == 4);
            string[] reasons = Events(server.Root).Split('\n').Where(line => line.Contains("report-upload-rejected"))
                .Select(line => line.Substring(line.IndexOf("reason=", StringComparison.Ordinal))).ToArray();
            Assert.StartsWith("reason=the report was malformed (", reasons[0]);
            Assert.StartsWith("reason=the report was malformed (unsupported report format)", reasons[1]);
            Assert.StartsWith("reason=the report was malformed (unknown report kind)", reasons[2]);
            Assert.StartsWith("reason=the report is larger than the upload limit", reasons[3]);
            Assert.False(Directory.Exists(server.Submissions));
        }
        finally { Example.Host.Stop(); }
    }

    [Fact]
    public void VerifyTurnsUploadsOffWhenAPatchWasRemoved()
    {
        using var server = new ServerProcess();
        try
        {
            var log = Join(server);
            // As another plugin would, after DiagLayer's Awake.
            new Harmony("DiagLayer.Tests").Unpatch(AccessTools.Method(typeof(ZNet), "Disconnect"), HarmonyPatchType.Prefix, Plugin.Guid);
            DiagnosticsPatch.Verify();
            Assert.Contains("ZNet.Disconnect no longer carries DiagLayer's patch", Hosts.Text(log));
            Hosts.Type(log, "/dl_mark", "report uploads failed to start on this computer");
        }
        finally { Example.Host.Stop(); }
    }

    [Fact]
    public void PruneKeepsWhatTheRetentionRulesAllow()
    {
        string directory = Path.Combine(Hosts.Root(), "submissions");
        Directory.CreateDirectory(directory);
        int made = 0;
        string Submission(double minutesAgo, string reporter, long size = 10)
        {
            string path = Path.Combine(directory, DateTime.UtcNow.AddMinutes(-minutesAgo).ToString("yyyyMMddTHHmmssfff")
                + "-Ada-" + reporter + "-" + (made++).ToString("x4") + ".md");
            using (var file = File.Create(path)) file.SetLength(size);
            return path;
        }
        string Row(string path) => "t\tr\tmarker\tAda\tid\t1\t" + Path.GetFileName(path) + "\tnote";

        // Newest first: 60 MB kept, 60 MB more (over 100 MB in all), 21 of reporter A (one over
        // 20), and one past 30 days; 22 files, so the count does not reach it.
        string big = Submission(0, "C", 60L << 20);
        string overBytes = Submission(0.5, "D", 60L << 20);
        var a = Enumerable.Range(1, 21).Select(minute => Submission(minute, "A")).ToList();
        string old = Submission(31 * 24 * 60, "E");
        File.WriteAllText(Path.Combine(directory, "notes.md"), "");
        File.WriteAllText(Path.Combine(directory, "half.md.tmp"), "");
        string index = Path.Combine(directory, "index.tsv");
        File.WriteAllText(index, string.Join("\n", "header", Row(a[0]), Row(a[20]), Row(overBytes), Row(old), "short") + "\n");

        ReportUpload.Prune(directory);

        Assert.True(File.Exists(big) && a.Take(20).All(File.Exists));
        Assert.False(File.Exists(overBytes) || File.Exists(a[20]) || File.Exists(old));
        Assert.True(File.Exists(Path.Combine(directory, "notes.md")));
        Assert.False(File.Exists(Path.Combine(directory, "half.md.tmp")));
        Assert.Equal(new[] { "header", Row(a[0]), "short" }, File.ReadAllLines(index));

        // 21 kept and 180 more single reporters make 201 files: the oldest goes.
        var singles = Enumerable.Range(100, 180).Select(minute => Submission(minute, "R" + minute)).ToList();
        ReportUpload.Prune(directory);
        Assert.True(File.Exists(big) && singles.Take(179).All(File.Exists));
        Assert.False(File.Exists(singles[179]));
        Directory.Delete(directory, true);
    }
}
