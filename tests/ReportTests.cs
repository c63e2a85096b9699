/*
 * Drives the report and marker commands through real hosts and checks what lands on each side:
 * events.tsv rows, report markdown files, and the server's submissions folder with its index.tsv.
 * Most tests start a ServerProcess, connect a client, type a chat command and wait for the
 * expected reply. Example.Host.Stop then runs in finally, so files are read only after the host is
 * down. Separate tests cover redaction, the world probe, the access setting for server reports,
 * sending the previous session's report only once, capture of errors, and compaction of the event
 * log.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace DiagLayer.Tests;

public class ReportTests
{
    /// <summary>
    /// Where a host root keeps its DiagLayer files. The server uses the same layout under its own
    /// Root.
    /// </summary>
    private static string Folder(string root) => Path.Combine(root, "BepInEx", "DiagLayer");

    // The client once the server has told it that it takes reports.
    private static StringBuilder Connect(string root, ServerProcess server)
    {
        var log = Hosts.Client(root, server.Port);
        // Blocks until ServerAccepts turns true, so commands typed after Connect can be sent to
        // the server.
        Hosts.Until(() => ReportUpload.ServerAccepts);
        return log;
    }

    /// <summary>
    /// Treats the ordinally greatest path as the newest, which holds only for names that sort in
    /// time order.
    /// </summary>
    private static string Newest(string folder, string pattern) => File.ReadAllText(Directory.GetFiles(folder, pattern).Max(StringComparer.Ordinal));

    // The marker with a note is NetworkTests.MarkerUploadIsStoredAndAcked.
    [Fact]
    public void MarkWithoutNoteIsRecordedOnBothSides()
    {
        using var server = new ServerProcess();
        string root = Hosts.Root();
        try
        {
            var log = Connect(root, server);
            Hosts.Type(log, "/dl_mark", "report saved on the server");
            Assert.Contains("DiagLayer: marked.", Hosts.Text(log));
        }
        finally { Example.Host.Stop(); }

        // The client's row has kind marker, an empty chest column, and an empty note after who.
        Assert.Contains("\tmarker\t\twho=Ada;note=\t", File.ReadAllText(Path.Combine(Folder(root), "events.tsv")));
        // The server adds the sender's peer number and writes "(no note)" for an empty note.
        Assert.Matches("who=Ada \\(peer \\d+\\);note=\\(no note\\)", File.ReadAllText(Path.Combine(Folder(server.Root), "events.tsv")));
        // One marker gives exactly one markdown submission on the server.
        Assert.Single(Directory.GetFiles(server.Submissions, "*.md"));
    }

    [Fact]
    public void ReportCarriesTheProbeAndArrivesRedacted()
    {
        using var server = new ServerProcess();
        string root = Hosts.Root();
        // The user's home path goes into the note, to check that it arrives as <home>.
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        try
        {
            var log = Connect(root, server);
            Hosts.Type(log, "/dl_report lost at " + home + "/saves and /home/alice/x via 127.0.0.1:2456", "report saved on the server");
            Assert.Contains("DiagLayer: report written to " + Folder(root), Hosts.Text(log));
        }
        finally { Example.Host.Stop(); }

        string local = Newest(Folder(root), "report-*.md");
        // Lines the probe writes into the local report. All but the first are matched after a
        // newline, so each must start its own line.
        foreach (string line in new[] { "position: (0, 4.7, 0)", "\nground: 4.7", "\nheightmap: ", "\nterrain edits in this zone: ", "\nterrain hooks: ",
            "\nheight limit mod: ", "\nworkbench mod: ", "\nspawn system: ", "\nbase areas within 150 m: 1", "\n* Neck id=", "\nsynced objects: 1 loaded" })
            Assert.Contains(line, local);
        string sent = Newest(server.Submissions, "*.md");
        // The server appends its own report after this heading, so halves[0] is the client's
        // redacted report and halves[1] is the server's.
        string[] halves = sent.Split(new[] { "# Server report at receipt" }, StringSplitOptions.None);
        // Redaction has replaced the home folder, the user name in a /home path, and the address
        // with its port.
        Assert.Contains("- Note: lost at <home>/saves and /home/<user>/x via <address>", halves[0]);
        Assert.Contains("\n* Neck id=", halves[0]);
        Assert.Contains("- Side: server", halves[1]);
        Assert.Contains("position: (0, 4.7, 0)", halves[1]);
        // Each submission is listed in index.tsv with its kind followed by the sender.
        Assert.Contains("\treport\tAda\t", File.ReadAllText(Path.Combine(server.Submissions, "index.tsv")));

        // The looked-at creature ranks 26th of 27, past the 25 listed: it is listed anyway, so only
        // one is left out. Far from the example's world, whose creatures stay out of range.
        var wolves = Enumerable.Range(1, 27).Select(rank => Example.Host.Place<Character>("Wolf", 5000 + rank, 0, 0)).ToArray();
        // Capture takes a point and the id of the creature being looked at.
        string[] probe = WorldProbe.Capture(new UnityEngine.Vector3(5000, 0, 0), wolves[25].GetZDOID());
        Assert.Contains(probe, line => line.StartsWith("* Wolf id=" + wolves[25].GetZDOID() + " "));
        Assert.Contains("  (1 farther creatures not listed)", probe);
    }

    [Theory]
    [InlineData("Everyone", false, "DiagLayer: the server's report was written to ")]
    [InlineData("Admins", true, "DiagLayer: the server's report was written to ")]
    [InlineData("Admins", false, "DiagLayer: the server did not send its report: only admins (adminlist.txt) may fetch the server's report")]
    [InlineData("Nobody", true, "DiagLayer: the server did not send its report: the server's operator shares its report with nobody")]
    public void ServerReportFollowsTheAccessSetting(string access, bool listed, string expected)
    {
        using var server = new ServerProcess("Server report access = " + access);
        // The client's platform ID, as Hosts.Client gives it.
        if (listed) File.WriteAllText(Path.Combine(server.Root, "adminlist.txt"), "76561190000000001\n");
        string root = Hosts.Root();
        try { Hosts.Type(Connect(root, server), "/dl_report", expected); }
        finally { Example.Host.Stop(); }

        string[] saved = Directory.GetFiles(Folder(root), "server-report-*.md");
        // Only a permitted fetch saves a server-report file on the client. A refusal prints its
        // reason and saves nothing.
        Assert.Equal(expected.Contains("written") ? 1 : 0, saved.Length);
        if (saved.Length == 0) return;
        string report = File.ReadAllText(saved[0]);
        // Taken at the client's point.
        Assert.Contains("- Side: server", report);
        Assert.Contains("position: (0, 4.7, 0)", report);
    }

    [Fact]
    public void LastSendsThePreviousSessionsReportOnce()
    {
        using var server = new ServerProcess();
        string root = Hosts.Root();
        // Each call is a whole session: connect, one command, stop. The server process keeps
        // running between sessions.
        StringBuilder Session(string line, string expected)
        {
            try
            {
                var log = Connect(root, server);
                Hosts.Type(log, line, expected);
                return log;
            }
            finally { Example.Host.Stop(); }
        }

        // The first session has no earlier report to send.
        Session("/dl_report last", "DiagLayer: there is no report from the previous session.");
        Session("/dl_report", "report saved on the server");
        // This session leaves exactly one local report, which the next connection treats as the
        // previous session's.
        string name = Path.GetFileName(Directory.GetFiles(Folder(root), "report-*.md").Single());
        try
        {
            var log = Connect(root, server);
            Hosts.Type(log, "/dl_report last", "report saved on the server");
            // A second request in the same session is refused and names the file, and the log
            // shows only one send.
            Hosts.Type(log, "/dl_report last", "the previous session's report (" + name + ") was sent already.");
            Assert.Equal(1, Hosts.Count(Hosts.Text(log), "sending the report"));
        }
        finally { Example.Host.Stop(); }
        // Remembered across a restart too.
        Session("/dl_report last", "(" + name + ") was sent already.");

        // Rows of kind last in index.tsv. Column 7 holds the name of the local report that was
        // sent.
        var last = File.ReadAllLines(Path.Combine(server.Submissions, "index.tsv")).Select(row => row.Split('\t')).Where(row => row[2] == "last").ToList();
        Assert.Equal(name, Assert.Single(last)[7]);
    }

    [Fact]
    public void UnityErrorIsRecordedAndListedInTheNextReport()
    {
        string root = Hosts.Root();
        var log = Hosts.Start("--root", root, "--server", "--port", Hosts.FreePort().ToString());
        try
        {
            // Makes the host log an error. The hooks record it as a Problem row of kind error.
            Example.Host.Type("error the ledger broke");
            Hosts.Type(log, "/dl_report", "DiagLayer: report written to ");
        }
        finally { Example.Host.Stop(); }

        Assert.Contains(File.ReadAllLines(Path.Combine(Folder(root), "events.tsv")), row => row.Contains("\tProblem\t\terror\t\tthe ledger broke\t"));
        string report = Newest(Folder(root), "report-*.md");
        // Searched only after the Latest errors heading, where a stack line must follow the
        // message.
        Assert.Contains("Error: the ledger broke\n   at ", report.Substring(report.IndexOf("## Latest errors")));
        // The raw event row is copied into the report as well.
        Assert.Contains("\terror\t\tthe ledger broke\t", report);
    }

    [Fact]
    public void ServerConsoleWritesLocallyAndSendsNothing()
    {
        string root = Hosts.Root();
        var log = Hosts.Start("--root", root, "--server", "--port", Hosts.FreePort().ToString());
        try
        {
            Hosts.Type(log, "/dl_mark on the server", "DiagLayer: marked: on the server");
            Hosts.Type(log, "/dl_report", "DiagLayer: report written to ");
        }
        finally { Example.Host.Stop(); }

        // A server sends nothing to any server.
        Assert.DoesNotContain("to the server", Hosts.Text(log));
        Assert.Contains("who=server console;note=on the server", File.ReadAllText(Path.Combine(Folder(root), "events.tsv")));
        // A server has no local player, so no probe.
        Assert.DoesNotContain("## World probe", Newest(Folder(root), "report-*.md"));
        // No submissions folder is created, because nothing was received.
        Assert.False(Directory.Exists(Path.Combine(Folder(root), "submissions")));
    }

    [Fact]
    public void CompactKeepsProblemsAndWarningsThenTheNewestRows()
    {
        ChestDiagnostics.Configure(Path.Combine(Path.GetTempPath(), "diaglayer-" + Guid.NewGuid().ToString("N")), false, 1 << 20);
        try
        {
            ChestDiagnostics.Record("old-problem", null, "", Severity.Problem, "");
            ChestDiagnostics.Record("old-warning", null, "", Severity.Warning, "");
            for (int row = 0; row < 60; row++) ChestDiagnostics.RecordText("filler", "row " + row);
            // For each snapshot row, takes the kind and, for filler rows, the row text. The regex
            // needs the empty chest column between them.
            string[] Events(bool compact) => Regex.Matches(DiagnosticReport.Snapshot(compact, null), "\t(\\S+)\t\t(row \\d+)?\t").Select(match => match.Groups[1].Value + match.Groups[2].Value).ToArray();

            string[] full = Events(false), compact = Events(true);
            // 62 rows: the two flagged rows plus 60 fillers.
            Assert.Equal(62, full.Length);
            // Compact keeps 30 rows: every Problem and Warning first, then the newest filler rows,
            // newest first. That leaves 28 fillers, from row 59 down to row 32.
            Assert.Equal(30, compact.Length);
            Assert.Equal(new[] { "old-problem", "old-warning", "fillerrow 59", "fillerrow 58" }, compact.Take(4));
            Assert.Equal("fillerrow 32", compact.Last());
        }
        finally { ChestDiagnostics.Disable(); }
    }
}
