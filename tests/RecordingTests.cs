/*
 * Checks the diagnostics event log from end to end. It starts hosts with different settings,
 * drives craft and deposit commands through a live client and server, and reads back the
 * tab-separated rows in events.tsv. Other tests call ChestDiagnostics, ItemLedger and CompatBridge
 * directly. The log is static state shared by every test, so any test that calls
 * ChestDiagnostics.Configure calls Disable in a finally block. The ledger test also resets
 * ContainerTracker. Example.Host.Stop ends each started host before its files are read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace DiagLayer.Tests;

public class RecordingTests
{
    /// <summary>
    /// Column order of every events.tsv row, and the first line of each new log file. Tests index
    /// rows by it: side [1], severity [2], operation [3], kind [4], chest [5], details [6].
    /// </summary>
    private const string Header = "time_utc\tside\tseverity\toperation\tkind\tchest\tdetails\textra";

    /// <summary>
    /// Each call gives a new folder that does not exist yet under the temp directory, so tests
    /// never see each other's log files. The N format gives the GUID as 32 hex digits without
    /// hyphens.
    /// </summary>
    private static string Folder() => Path.Combine(Path.GetTempPath(), "diaglayer-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void StartOpensTheLogOnlyWhenEnabledAndWritable()
    {
        // GetTempFileName creates a real file, so a directory path under it can't be created, and
        // the third case is unwritable.
        string blocker = Path.GetTempFileName();
        // Each tuple pairs a setting line with whether events.tsv must exist afterwards. The
        // Directory case turns the log off through failure, not through Enabled.
        foreach (var (setting, opened) in new[] { ("Enabled = true", true), ("Enabled = false", false), ("Directory = " + blocker + "/events", false) })
        {
            string root = Hosts.Root(setting);
            // A free port keeps runs from colliding. The returned log gathers the console output
            // checked below.
            var log = Hosts.Start("--root", root, "--server", "--port", Hosts.FreePort().ToString());
            Example.Host.Stop();
            string events = Path.Combine(root, "BepInEx", "DiagLayer", "events.tsv");
            Assert.Equal(opened, File.Exists(events));
            if (opened) Assert.Equal(Header, File.ReadAllLines(events)[0]);
            // Only the unwritable case prints the warning that names the blocked path. A disabled
            // log stays silent.
            Assert.Equal(setting.StartsWith("Directory"), Hosts.Text(log).Contains("can't write the event log in " + blocker));
        }
    }

    [Fact]
    public void CraftAndDepositAreRecordedThroughCompatEvents()
    {
        using var server = new ServerProcess();
        string root = Hosts.Root();
        var log = Hosts.Client(root, server.Port);
        string held;
        try
        {
            Hosts.Type(log, "/cmc_craft Bronze 1 Copper 2 Tin 1", "Crafted 1 Bronze.");
            // Taken after crafting and before depositing. Delta runs from the counts to an empty
            // dictionary, so every item comes out negative: a pack holding only one Bronze gives
            // "Bronze:-1". That is what the player loses when everything goes into chests.
            held = ChestDiagnostics.Format(ChestDiagnostics.Delta(ChestDiagnostics.Counts(new[] { Player.m_localPlayer.GetInventory() }), new()));
            Hosts.Type(log, "/cmc_deposit", "Deposited ");
        }
        finally { Example.Host.Stop(); }

        string[] lines = File.ReadAllLines(Path.Combine(root, "BepInEx", "DiagLayer", "events.tsv"));
        Assert.Equal(Header, lines[0]);
        var rows = lines.Skip(1).Select(line => line.Split('\t')).ToList();
        // Assert.Single fails on zero rows or several, so exactly one craft is logged.
        var craft = Assert.Single(rows, row => row[4] == "craft-result");
        Assert.Equal(("client", "Info", "craft"), (craft[1], craft[2], craft[3]));
        // The delta lists names in sorted order with signed counts: 2 Copper and 1 Tin consumed
        // for 1 Bronze.
        Assert.Contains(";delta=Bronze:+1,Copper:-2,Tin:-1", craft[6]);

        var deposit = rows.Where(row => row[3] == "deposit").ToList();
        // The order is fixed: start, one chest out of range, then the two chests in range.
        Assert.Equal(new[] { "operation-start", "operation-outside", "operation-chest", "operation-chest" }, deposit.Take(4).Select(row => row[4]));
        // The out-of-range chest row gives its distance, 40.x, in the details column.
        Assert.Matches("^piece_chest id=\\S+ distance=40\\.", deposit[1][6]);
        Assert.All(deposit.Skip(2).Take(2), row => Assert.StartsWith("piece_chest_wood id=", row[5]));
        // No imbalance row means that everything the player lost turned up in the chests.
        Assert.DoesNotContain(deposit, row => row[4] == "operation-imbalance");
        // All that the player held fits in the chests in range.
        Assert.Equal("player_delta=" + held, Assert.Single(deposit, row => row[4] == "operation-end")[6]);
    }

    /// <summary>
    /// Output with no consumption is a Problem unless unmeasured. Consumption with no output is a
    /// Problem unless the station is an upgrader. A thrown exception gives craft-exception whatever
    /// the delta.
    /// </summary>
    [Theory]
    [InlineData("A:-2,B:1", false, false, false, "craft-result", "Info")]
    [InlineData("", false, false, false, "craft-result", "Info")]
    [InlineData("B:1", false, false, false, "craft-output-without-consumption", "Problem")]
    [InlineData("B:1", true, false, false, "craft-output-without-consumption", "Warning")]
    [InlineData("A:-1", false, null, false, "craft-consumed-without-output", "Problem")]
    [InlineData("A:-1", false, false, false, "craft-consumed-without-output", "Problem")]
    [InlineData("A:-1", false, true, false, "craft-consumed-without-output", "Warning")]
    [InlineData("A:-2,B:1", true, true, true, "craft-exception", "Problem")]
    public void ClassifyCraftBranches(string delta, bool unmeasured, bool? upgrader, bool thrown, string kind, string severity)
    {
        // Parses "A:-2,B:1" into {A:-2, B:1}. With RemoveEmptyEntries the empty string gives an
        // empty dictionary, which still classifies as a plain craft-result.
        var values = delta.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(part => part.Split(':'))
            .ToDictionary(part => part[0], part => int.Parse(part[1]));
        // A null upgrader means no station at all, and that stays a Problem like a station that is
        // not an upgrader.
        var station = upgrader == null ? null : new GameObject("forge").AddComponent<CraftingStation>();
        if (station != null) station.m_upgrader = upgrader.Value;
        // The last two parameters are out values. Reflection writes them back into args, so kind
        // is read from args[4] and severity from args[5].
        var args = new object[] { values, unmeasured, station, thrown ? new InvalidOperationException() : null, null, null };
        // If the private static method is renamed, GetMethod returns null and the test fails.
        typeof(CompatBridge).GetMethod("ClassifyCraft", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        Assert.Equal((kind, severity), ((string)args[4], args[5].ToString()));
    }

    [Fact]
    public void CountsDeltaAndFormat()
    {
        var pack = new Inventory("pack", 2, 1);
        pack.AddItem("Wood", 3);
        var chest = new Inventory("chest", 2, 1);
        chest.AddItem("Wood", 2);
        chest.AddItem("Tin", 1);
        // The null inventory is skipped, and counts from several inventories are summed: Wood 3 +
        // 2 = 5.
        var before = ChestDiagnostics.Counts(new[] { pack, null, chest });
        Assert.Equal(new Dictionary<string, int> { ["Wood"] = 5, ["Tin"] = 1 }, before);

        // Delta is after minus before: Tin 0-1 = -1, Wood 3-5 = -2, amber +1. Stone is 0 on both
        // sides, so it does not appear.
        var after = new Dictionary<string, int> { ["Wood"] = 3, ["amber"] = 1, ["Stone"] = 0 };
        // Ordinal order puts capitals first, whatever the machine's culture.
        Assert.Equal("Tin:-1,Wood:-2,amber:+1", ChestDiagnostics.Format(ChestDiagnostics.Delta(before, after)));
        // Dropping a key whose count is zero is no change, and an empty delta formats as "none".
        Assert.Equal("none", ChestDiagnostics.Format(ChestDiagnostics.Delta(after, new Dictionary<string, int> { ["Wood"] = 3, ["amber"] = 1 })));
    }

    [Fact]
    public void LogRotatesAtTheLimitIntoOneOlderFile()
    {
        string folder = Folder();
        // The limit is compared in bytes below. At 400 it is small enough that twenty rows of
        // about fifty characters rotate more than once.
        ChestDiagnostics.Configure(folder, true, 400);
        try
        {
            // Numbers 10 to 29 keep every row number at two digits, so Number can read it with
            // Substring(4, 2).
            for (int row = 10; row < 30; row++) ChestDiagnostics.RecordText("filler", "row " + row + new string('x', 40));
        }
        finally { ChestDiagnostics.Disable(); }

        // Exactly two files remain, whatever the number of rotations, so rows that rotated out
        // twice are lost.
        Assert.Equal(new[] { "events.1.tsv", "events.tsv" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
        string[] older = File.ReadAllLines(Path.Combine(folder, "events.1.tsv"));
        string[] current = File.ReadAllLines(Path.Combine(folder, "events.tsv"));
        Assert.Equal(Header, older[0]);
        Assert.Equal(Header, current[0]);
        // A file rotates only once it reaches the limit, and the current file stays under it.
        Assert.True(new FileInfo(Path.Combine(folder, "events.1.tsv")).Length >= 400);
        Assert.True(new FileInfo(Path.Combine(folder, "events.tsv")).Length < 400);
        // The rows kept run on to the latest, and the earliest are gone.
        int Number(string line) => int.Parse(line.Split('\t')[6].Substring(4, 2));
        var kept = older.Skip(1).Concat(current.Skip(1)).Select(Number).ToList();
        // Consecutive numbers show that no row was lost across the boundary between the two files.
        Assert.Equal(Enumerable.Range(kept[0], kept.Count), kept);
        Assert.Equal(29, kept.Last());
        Assert.NotEqual(10, kept[0]);
    }

    [Fact]
    public void LedgerFlagsItemsThatAppearOrVanishInAnOperation()
    {
        // Rows are read back through Recent, not from a file.
        ChestDiagnostics.Configure(Folder(), false, 1 << 20);
        var player = new GameObject("Tester").AddComponent<Player>();
        var chest = new GameObject("piece_chest_wood(Clone)").AddComponent<Container>();
        var none = Array.Empty<(Container, float)>();
        void Begin()
        {
            // Each chest that BeginOperation returns is recorded as an operation-chest row, giving
            // the order that the expected list below checks.
            foreach (var found in ItemLedger.BeginOperation("deposit", player, new[] { chest }, none))
                ChestDiagnostics.Record("operation-chest", found, "", Severity.Info, "");
        }
        try
        {
            player.GetInventory().AddItem("Wood", 5);
            // Moved, so it balances.
            Begin();
            player.GetInventory().RemoveItem("Wood", 5);
            chest.GetInventory().AddItem("Wood", 5);
            ItemLedger.EndOperation(player);
            // This change happens outside any operation, so the next Begin finds the chest
            // different from what was last seen.
            chest.GetInventory().AddItem("Resin", 1);
            // Stone appears from nowhere and Wood vanishes.
            Begin();
            chest.GetInventory().AddItem("Stone", 3);
            chest.GetInventory().RemoveItem("Wood", 2);
            // A row recorded during an operation lands between the chest rows and the delta rows.
            ChestDiagnostics.Record("chest-full", chest, "", Severity.Warning, "");
            ItemLedger.EndOperation(player);
        }
        finally
        {
            ChestDiagnostics.Disable();
            // ContainerTracker remembers chest contents across operations. Resetting it keeps the
            // Resin count from reaching other tests.
            ContainerTracker.Reset();
            UnityEngine.Object.Destroy(player);
            UnityEngine.Object.Destroy(chest);
        }

        var rows = ChestDiagnostics.Recent().Select(row => row.Line.Split('\t')).ToList();
        // The first operation moves 5 Wood from player to chest, so the net is zero and there is
        // no imbalance. The second adds 3 Stone and removes 2 Wood, which leaves a net change and
        // an imbalance.
        Assert.Equal(new[] { "operation-outside", "operation-chest", "operation-chest-delta", "operation-outside", "operation-chest", "chest-full",
            "operation-chest-delta", "operation-imbalance" }, rows.Select(row => row[4]));
        Assert.Equal("delta=Wood:+5", rows[2][6]);
        // Only the Resin added between the operations is reported as a change since last seen.
        Assert.Equal(new[] { 4 }, Enumerable.Range(0, rows.Count).Where(index => rows[index][5].Contains("changed_since_seen")));
        Assert.EndsWith("changed_since_seen=Resin:+1", rows[4][5]);
        Assert.Equal("delta=Stone:+3,Wood:-2", rows[6][6]);
        // The player is unchanged in the second operation, so the net equals the chest's delta.
        Assert.Equal(("Problem", "net=Stone:+3,Wood:-2"), (rows[7][2], rows[7][6]));
    }
}
