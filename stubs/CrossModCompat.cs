// Stand-in for CrossModCompat, the soft dependency DiagLayer observes through CompatEvents: its
// settings, idle-sync counters, and the craft and deposit commands that call the observer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace CrossModCompat
{
    using OperationHandler = Func<string, Player, float,
        (Action<IReadOnlyList<Container>, IReadOnlyList<(Container Chest, float Distance)>> OnRefresh, Action<Exception> OnEnd)?>;

    /// <summary>
    /// Awake binds the range and idle-sync settings and registers the cmc_craft and cmc_deposit
    /// commands. Update only counts, each frame, which ZSyncTransform instances the settled-skip
    /// rule would send or skip; it sends nothing. Both commands gather the player's inventory and
    /// the chests within Range, and announce the operation to the single observer held in
    /// CompatEvents.Current. They then run the operation, catch any exception and pass it to the
    /// observer's end callback before printing the result. Register refuses a second observer by
    /// returning null, and disposing the token clears Current only while it is still that observer.
    /// </summary>
    [BepInPlugin("CrossModCompat", "CrossModCompat", Version)]
    public class Plugin : BaseUnityPlugin
    {
        internal const string Version = "1.2.0";
        internal static ConfigEntry<float> Range;
        internal static ConfigEntry<bool> SkipSettled;
        internal static ConfigEntry<int> Interval;
        internal static long Sent, Skipped;
        private static long frame;

        private void Awake()
        {
            Range = Config.Bind("Chests", "Range", 10f, "Metres from the player within which chests are used.");
            SkipSettled = Config.Bind("Idle sync", "Skip settled", true, "Skip the sync of an object whose body sleeps.");
            Interval = Config.Bind("Idle sync", "Interval", 10, "Frames between syncs of a settled object.");
            new Terminal.ConsoleCommand("cmc_craft", "craft from your inventory and chests in range", Craft);
            new Terminal.ConsoleCommand("cmc_deposit", "move your items into chests in range", Deposit);
        }

        private void Update()
        {
            frame++;
            foreach (var updater in ZSyncTransform.Instances)
            {
                if (!(updater is ZSyncTransform sync) || !sync) continue;
                // A settled object is still sent every Interval frames, so a peer that missed one catches up.
                if (SkipSettled.Value && CompatEvents.Settled(sync) && frame % Math.Max(1, Interval.Value) != 0) Skipped++;
                else Sent++;
            }
        }

        // Live chests, nearest first.
        private static List<(Container Chest, float Distance)> Chests(Player player) =>
            Container.Instances.Where(chest => chest)
                .Select(chest => (chest, Vector3.Distance(chest.transform.position, player.transform.position)))
                .OrderBy(entry => entry.Item2).ToList();

        private static void Craft(Terminal.ConsoleEventArgs args)
        {
            var parts = new List<(string Name, int Amount)>();
            for (int at = 1; at + 1 < args.Args.Length; at += 2)
                if (int.TryParse(args.Args[at + 1], out int amount) && amount > 0) parts.Add((args.Args[at], amount));
            if (parts.Count == 0 || parts.Count * 2 + 1 != args.Args.Length)
            {
                args.Context.AddString("Usage: /cmc_craft RESULT AMOUNT [INGREDIENT AMOUNT]...");
                return;
            }
            var player = Player.m_localPlayer;
            var inventories = new[] { player.GetInventory() }
                .Concat(Chests(player).Where(entry => entry.Distance <= Range.Value).Select(entry => entry.Chest.GetInventory())).ToList();
            var observer = CompatEvents.Current;
            var close = observer?.OnOperationScope("craft");
            var end = observer?.OnCraft(player, "recipe=" + string.Join(" ", args.Args, 1, args.Args.Length - 1), inventories, false);
            Exception failure = null;
            try
            {
                // Every ingredient is checked before any is taken, so a short craft takes nothing.
                foreach (var (name, amount) in parts.Skip(1))
                {
                    int have = inventories.Sum(inventory => inventory.CountItems(name));
                    if (have < amount) throw new InvalidOperationException("not enough " + name + ": need " + amount + ", have " + have);
                }
                foreach (var (name, amount) in parts.Skip(1))
                {
                    int left = amount;
                    foreach (var inventory in inventories)
                    {
                        int taken = Math.Min(left, inventory.CountItems(name));
                        inventory.RemoveItem(name, taken);
                        left -= taken;
                    }
                }
                if (!player.GetInventory().AddItem(parts[0].Name, parts[0].Amount)) throw new InvalidOperationException("no room for " + parts[0].Name);
            }
            catch (Exception exception) { failure = exception; }
            end?.Invoke(failure);
            close?.Invoke();
            args.Context.AddString(failure == null ? "Crafted " + parts[0].Amount + " " + parts[0].Name + "." : "Craft failed: " + failure.Message);
        }

        private static void Deposit(Terminal.ConsoleEventArgs args)
        {
            var player = Player.m_localPlayer;
            var chests = Chests(player);
            var inside = chests.Where(entry => entry.Distance <= Range.Value).Select(entry => entry.Chest).ToList();
            var observer = CompatEvents.Current;
            var operation = observer?.OnOperation("deposit", player, Range.Value);
            operation?.OnRefresh(inside, chests.Where(entry => entry.Distance > Range.Value).ToList());
            Exception failure = null;
            int moved = 0, kept = 0;
            try
            {
                var inventory = player.GetInventory();
                foreach (var item in inventory.GetAllItems().ToList())
                {
                    string name = item.m_shared.m_name;
                    Container target = null;
                    foreach (var chest in inside)
                    {
                        if (chest.GetInventory().AddItem(name, item.m_stack)) { target = chest; break; }
                        observer?.OnEvent("chest-full", chest, "item=" + name, 1, "");
                    }
                    if (target == null) { kept++; continue; }
                    inventory.RemoveItem(name, item.m_stack);
                    moved++;
                }
            }
            catch (Exception exception) { failure = exception; }
            operation?.OnEnd(failure);
            args.Context.AddString(failure != null ? "Deposit failed: " + failure.Message : "Deposited " + moved + " stacks; " + kept + " found no room.");
        }
    }

    public static class CompatEvents
    {
        // One observer at a time; its token holds its handlers.
        internal static Observer Current;

        internal sealed class Observer : IDisposable
        {
            internal Action<string, Container, string, int, string> OnEvent;
            internal Func<string, Action> OnOperationScope;
            internal Func<Player, string, IReadOnlyList<Inventory>, bool, Action<Exception>> OnCraft;
            internal OperationHandler OnOperation;

            public void Dispose()
            {
                if (Current == this) Current = null;
            }
        }

        public static IDisposable Register(Action<string, Container, string, int, string> onEvent, Func<string, Action> onOperationScope,
            Func<Player, string, IReadOnlyList<Inventory>, bool, Action<Exception>> onCraft,
            OperationHandler onOperation)
        {
            return Current != null ? null : Current = new Observer { OnEvent = onEvent, OnOperationScope = onOperationScope, OnCraft = onCraft, OnOperation = onOperation };
        }

        public static string PatchOutcomes() =>
            "CrossModCompat " + Plugin.Version + ": idle sync " + (Plugin.SkipSettled.Value ? "skips settled objects" : "sends all");

        public static Func<string> ChestSettingsSummary { get; } = () => "Range = " + Plugin.Range.Value.ToString(CultureInfo.InvariantCulture) + " m";

        public static Func<ZSyncTransform, bool> IsIdleSettled { get; } = Settled;

        public static Func<(bool Skip, int Interval, long Sent, long Skipped)> IdleSyncStats { get; } =
            () => (Plugin.SkipSettled.Value, Plugin.Interval.Value, Plugin.Sent, Plugin.Skipped);

        internal static bool Settled(ZSyncTransform sync)
        {
            var body = sync.GetComponent<Rigidbody>();
            return body && body.IsSleeping();
        }
    }
}
