/*
 * Connects the diagnostics to a host compat plugin found through the BepInEx chainloader, using
 * reflection only. Attach finds a CompatEvents type and calls its static Register with four
 * handler delegates. It keeps the returned IDisposable as the registration and caches four
 * optional host members, which the guarded wrappers below read with a fallback default. The host
 * then calls the Handle* methods, which turn its events, craft and operation scopes into
 * ChestDiagnostics records and ItemLedger bookkeeping. Detach clears every cached member and
 * disposes the registration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace DiagLayer
{
    // The soft-dependency bridge. Consumer mods expose a CompatEvents type
    // with a static Register method; our handlers are passed to it at
    // startup. When no host plugin is found, remote events are skipped.
    internal static class CompatBridge
    {
        /// <summary>
        /// Together with registration, this lets Attach(Type) treat a repeat call for the same type
        /// as a no-op.
        /// </summary>
        static Type attachedType;
        /// <summary>
        /// The token returned by Register; Attached is true exactly while it is non-null, and
        /// disposing it in Detach ends the subscription.
        /// </summary>
        static IDisposable registration;
        /// <summary>
        /// These optional host members stay null when the host does not expose them, and each
        /// wrapper below then returns its fallback.
        /// </summary>
        static MethodInfo patchOutcomesMethod;
        static PropertyInfo chestSettingsSummaryProperty;
        static PropertyInfo isIdleSettledProperty;
        static PropertyInfo idleSyncStatsProperty;

        internal static bool Attached => registration != null;

        internal static void Attach()
        {
            // Already attached to some type, so scanning plugins again would only re-register.
            if (registration != null) return;
            // Plugins are checked in this order, and the first one present with a live instance
            // decides the outcome: the loop returns even when that plugin lacks CompatEvents,
            // without trying the next name.
            foreach (var pluginName in new[] { "CrossModCompat", "DeepNorthCompat" })
            {
                if (!Chainloader.PluginInfos.TryGetValue(pluginName, out var info) || info.Instance == null) continue;
                // For example, "CrossModCompat" gives "CrossModCompat.CompatEvents", looked up
                // only in that plugin's own assembly; the false argument yields null instead of
                // throwing.
                var type = info.Instance.GetType().Assembly.GetType(pluginName + ".CompatEvents", false);
                if (type == null)
                {
                    DiagLog.Info($"DiagLayer: {pluginName} has no CompatEvents; skipping {pluginName} events.");
                    return;
                }
                Attach(type);
                return;
            }
        }

        internal static void Attach(Type eventsType)
        {
            // Any other type, or a stale pairing, first drops the current registration so at most
            // one host is attached.
            if (attachedType == eventsType && registration != null) return;
            Detach();
            var eventsName = eventsType.FullName;
            var consumerName = eventsType.Assembly.GetName().Name;

            try
            {
                // Register is matched by the exact runtime types of the four handler fields, in
                // this order, so a host declaring different delegate types yields null here.
                var method = eventsType.GetMethod("Register",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new[] { onEventHandler.GetType(), onOperationScopeHandler.GetType(), onCraftHandler.GetType(), onOperationHandler.GetType() },
                    null);
                // The return type must be IDisposable because the result becomes the registration
                // that Detach disposes.
                if (method == null || !typeof(IDisposable).IsAssignableFrom(method.ReturnType))
                {
                    DiagLog.Warning($"DiagLayer: {eventsName} signature did not match; skipping {consumerName} events.");
                    return;
                }
                // A result that is not IDisposable, such as null, is read as the host refusing a
                // second observer, and nothing is cached.
                if (method.Invoke(null, new object[] { onEventHandler, onOperationScopeHandler, onCraftHandler, onOperationHandler }) is not IDisposable token)
                {
                    DiagLog.Warning($"DiagLayer: {eventsName} already has an observer; skipping {consumerName} events.");
                    return;
                }
                // State is stored only after Register succeeds, so Attached stays false on every
                // earlier failure path.
                attachedType = eventsType;
                registration = token;
                // PatchOutcomes must take no parameters; missing members here leave their fields
                // null without failing the attach.
                patchOutcomesMethod = eventsType.GetMethod("PatchOutcomes", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                chestSettingsSummaryProperty = eventsType.GetProperty("ChestSettingsSummary", BindingFlags.Public | BindingFlags.Static);
                isIdleSettledProperty = eventsType.GetProperty("IsIdleSettled", BindingFlags.Public | BindingFlags.Static);
                idleSyncStatsProperty = eventsType.GetProperty("IdleSyncStats", BindingFlags.Public | BindingFlags.Static);
                DiagLog.Info($"DiagLayer: attached to {eventsName}.");
            }
            catch (Exception exception)
            {
                // Resets everything, so a token already stored before a later lookup threw is
                // disposed and no half-filled state remains.
                Detach();
                DiagLog.Warning($"DiagLayer: could not attach to {eventsName}; skipping {consumerName} events. {exception}");
            }
        }

        internal static void Detach()
        {
            // Fields are cleared before Dispose, so the bridge reads as detached even if Dispose
            // throws; that exception is only logged.
            var previous = registration;
            registration = null;
            attachedType = null;
            patchOutcomesMethod = null;
            chestSettingsSummaryProperty = null;
            isIdleSettledProperty = null;
            idleSyncStatsProperty = null;
            if (previous == null) return;
            try { previous.Dispose(); }
            catch (Exception exception) { DiagLog.Warning($"DiagLayer: could not detach CompatEvents registration: {exception.Message}"); }
        }

        internal static string PatchOutcomes()
        {
            if (patchOutcomesMethod != null)
            {
                try
                {
                    // Only a non-empty string from the host is used; null, empty, a non-string or
                    // a throw all fall through to the local version.
                    if (patchOutcomesMethod.Invoke(null, null) is string joined && joined.Length > 0) return joined;
                }
                catch (Exception exception) { ChestDiagnostics.Fault("CompatBridge.PatchOutcomes", exception); }
            }
            // Falls back to this assembly's version in major.minor.build form.
            return "DiagLayer " + typeof(Plugin).Assembly.GetName().Version.ToString(3);
        }

        internal static string ChestSettingsSummary()
        {
            // The property's value is expected to be a Func<string> and is fetched on every call;
            // a missing property, a different value type or a throwing getter all give null.
            if (!(chestSettingsSummaryProperty?.GetValue(null) is Func<string> getter)) return null;
            try { return getter(); }
            catch (Exception exception)
            {
                ChestDiagnostics.Fault("CompatBridge.ChestSettingsSummary", exception);
                return null;
            }
        }

        internal static bool IsIdleSettled(ZSyncTransform sync)
        {
            // An unavailable or failing host check reports false, so callers treat the sync as not
            // settled.
            if (!(isIdleSettledProperty?.GetValue(null) is Func<ZSyncTransform, bool> getter)) return false;
            try { return getter(sync); }
            catch (Exception exception)
            {
                ChestDiagnostics.Fault("CompatBridge.IsIdleSettled", exception);
                return false;
            }
        }

        internal static (bool Skip, int Interval, long Sent, long Skipped)? IdleSyncStats()
        {
            // Null means no stats are available, whether the property is missing, holds another
            // type or its getter throws.
            if (!(idleSyncStatsProperty?.GetValue(null) is Func<(bool Skip, int Interval, long Sent, long Skipped)> getter)) return null;
            try { return getter(); }
            catch (Exception exception)
            {
                ChestDiagnostics.Fault("CompatBridge.IdleSyncStats", exception);
                return null;
            }
        }

        static void HandleEvent(string kind, Container chest, string details, int severity, string extra)
        {
            try
            {
                // The host's integer severity maps 1 to Warning and 2 to Problem; any other value,
                // including 0, negatives or 3, becomes Info.
                Severity value = severity == 1 ? Severity.Warning : severity == 2 ? Severity.Problem : Severity.Info;
                ChestDiagnostics.Record(kind, chest, details, value, extra);
            }
            catch (Exception exception) { ChestDiagnostics.Fault("CompatBridge.Event", exception); }
        }

        /// <summary>
        /// Sets the operation label and returns a callback that restores the label seen on entry;
        /// nested scopes restore correctly only when closed in reverse order.
        /// </summary>
        static Action HandleOperationScope(string operation)
        {
            var previous = ChestDiagnostics.Operation;
            ChestDiagnostics.Operation = operation;
            return () => ChestDiagnostics.Operation = previous;
        }

        static Action<Exception> HandleCraft(Player player, string description, IReadOnlyList<Inventory> inventories, bool unmeasured)
        {
            // Null means no end callback exists, both when diagnostics are disabled and when the
            // starting snapshot fails.
            if (!ChestDiagnostics.Enabled) return null;
            Dictionary<string, int> before;
            try { before = ChestDiagnostics.Counts(inventories); }
            catch (Exception exception) { ChestDiagnostics.Fault("CompatBridge.BeginCraft", exception); return null; }

            return (Exception exception) =>
            {
                try
                {
                    // Counts the same inventory list again at the end and compares it with the
                    // snapshot taken when the craft began.
                    var delta = ChestDiagnostics.Delta(before, ChestDiagnostics.Counts(inventories));
                    var station = player.GetCurrentCraftingStation();
                    ClassifyCraft(delta, unmeasured, station, exception, out var kind, out var severity);
                    ChestDiagnostics.Record(kind, null,
                        description + ";delta=" + ChestDiagnostics.Format(delta) +
                        (unmeasured ? ";note=some sources have no inventory and are not counted" : ""),
                        severity, exception == null ? "" : exception.ToString());
                }
                catch (Exception recordingException) { ChestDiagnostics.Fault("CompatBridge.EndCraft", recordingException); }
            };
        }

        static void ClassifyCraft(Dictionary<string, int> delta, bool unmeasured, CraftingStation station,
            Exception exception, out string kind, out Severity severity)
        {
            // Positive delta values count as produced items and negative ones as consumed items.
            bool output = delta.Values.Any(value => value > 0);
            bool consumption = delta.Values.Any(value => value < 0);
            kind = "craft-result";
            severity = Severity.Info;
            // A thrown exception outranks any delta and is always a Problem.
            if (exception != null) { kind = "craft-exception"; severity = Severity.Problem; return; }

            if (output && !consumption)
            {
                kind = "craft-output-without-consumption";
                // When some sources were not counted, their consumption may be invisible, so
                // output alone is only a Warning.
                severity = unmeasured ? Severity.Warning : Severity.Problem;
                return;
            }
            // For example, a delta of {Wood: -10} alone is consumed without output. A delta of
            // {Wood: -10, Stool: +1}, or an empty one, stays craft-result at Info.
            if (consumption && !output)
            {
                kind = "craft-consumed-without-output";
                // At a station with m_upgrader set this is only a Warning; anywhere else, or with
                // no station, it is a Problem.
                severity = station != null && station.m_upgrader ? Severity.Warning : Severity.Problem;
            }
        }

        static (Action<IReadOnlyList<Container>, IReadOnlyList<(Container Chest, float Distance)>> OnRefresh, Action<Exception> OnEnd)?
            HandleOperation(string operation, Player player, float range)
        {
            // When disabled this returns null before touching the operation label, so there is
            // nothing to restore.
            if (!ChestDiagnostics.Enabled) return null;
            var previous = ChestDiagnostics.Operation;
            ChestDiagnostics.Operation = operation;
            Dictionary<string, int> before = null;
            // If this setup throws, before stays null; OnEnd then records nothing and skips
            // EndOperation but still restores the label.
            try
            {
                var position = player.transform.position;
                before = ChestDiagnostics.Counts(new[] { player.GetInventory() });
                ChestDiagnostics.Record("operation-start", null,
                    "range=" + range + ";position=" + WorldProbe.Text(position) +
                    ";player_items=" + ChestDiagnostics.Items(player.GetInventory()), Severity.Info, "");
            }
            catch (Exception exception) { ChestDiagnostics.Fault("CompatBridge.BeginOperation", exception); }

            return (OnRefresh: (refreshed, outside) =>
                {
                    try
                    {
                        // ItemLedger.BeginOperation receives the refreshed and out-of-range chests
                        // and returns the chests to log, each as one operation-chest record.
                        foreach (var chest in ItemLedger.BeginOperation(operation, player, refreshed, outside))
                            ChestDiagnostics.Record("operation-chest", chest, "", Severity.Info, "");
                    }
                    catch (Exception exception) { ChestDiagnostics.Fault("ItemLedger.BeginOperation", exception); }
                },
                OnEnd: exception =>
                {
                    try
                    {
                        // Returning here still runs the finally block, so the label set on entry
                        // is always restored.
                        if (before == null) return;
                        ChestDiagnostics.Record("operation-end", null,
                            "player_delta=" + ChestDiagnostics.Format(
                                ChestDiagnostics.Delta(before, ChestDiagnostics.Counts(new[] { player.GetInventory() }))) +
                            (exception != null ? ";exception=" + exception : ""),
                            exception == null ? Severity.Info : Severity.Problem, "");
                        // The ledger is closed only after the end record, and only on the path
                        // where the starting snapshot succeeded.
                        ItemLedger.EndOperation(player);
                    }
                    catch (Exception recordingException) { ChestDiagnostics.Fault("CompatBridge.EndOperation", recordingException); }
                    finally { ChestDiagnostics.Operation = previous; }
                });
        }

        /// <summary>
        /// Static readonly fields keep one delegate instance per handler; their runtime types form
        /// the signature Register is looked up by.
        /// </summary>
        static readonly Action<string, Container, string, int, string> onEventHandler = HandleEvent;
        static readonly Func<string, Action> onOperationScopeHandler = HandleOperationScope;
        static readonly Func<Player, string, IReadOnlyList<Inventory>, bool, Action<Exception>> onCraftHandler = HandleCraft;
        static readonly Func<string, Player, float,
            (Action<IReadOnlyList<Container>, IReadOnlyList<(Container Chest, float Distance)>> OnRefresh, Action<Exception> OnEnd)?> onOperationHandler = HandleOperation;
    }
}
