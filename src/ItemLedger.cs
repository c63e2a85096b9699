using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DiagLayer
{
    // Balances one operation at a time: what the player and the refreshed chests hold together
    // should be the same at the end as at the start, since an operation only moves items.
    internal static class ItemLedger
    {
        static readonly Dictionary<Container, Dictionary<string, int>> chests =
            new Dictionary<Container, Dictionary<string, int>>(ReferenceComparer<Container>.Instance);
        static Dictionary<string, int> total;

        /// <summary>
        /// The rows carry the operation through ChestDiagnostics.Operation, which CompatBridge has
        /// already set to this operation, so the name is not kept here.
        /// </summary>
        internal static IReadOnlyList<Container> BeginOperation(string operation, Player player,
            IReadOnlyList<Container> refreshed, IReadOnlyList<(Container Chest, float Distance)> outside)
        {
            chests.Clear();
            foreach (var chest in refreshed) chests[chest] = ChestDiagnostics.Counts(new[] { chest.GetInventory() });
            total = ChestDiagnostics.Counts(Inventories(player));
            ContainerTracker.Open(chests.Keys);
            ChestDiagnostics.Record("operation-outside", null, outside.Count == 0 ? "none" :
                string.Join(",", outside.Select(entry => ChestDiagnostics.Name(entry.Chest) +
                    " distance=" + entry.Distance.ToString("0.##", CultureInfo.InvariantCulture)).ToArray()),
                Severity.Info, "");
            return refreshed;
        }

        internal static void EndOperation(Player player)
        {
            // Null when OnRefresh never ran, and then there is no start to compare with.
            if (total == null) return;
            try
            {
                foreach (var entry in chests)
                {
                    var now = ChestDiagnostics.Counts(new[] { entry.Key.GetInventory() });
                    var delta = ChestDiagnostics.Delta(entry.Value, now);
                    ContainerTracker.Close(entry.Key, now);
                    if (delta.Count == 0) continue;
                    ChestDiagnostics.Record("operation-chest-delta", entry.Key, "delta=" + ChestDiagnostics.Format(delta), Severity.Info, "");
                }
                var net = ChestDiagnostics.Delta(total, ChestDiagnostics.Counts(Inventories(player)));
                if (net.Count > 0)
                    ChestDiagnostics.Record("operation-imbalance", null, "net=" + ChestDiagnostics.Format(net), Severity.Problem, "");
            }
            finally
            {
                chests.Clear();
                total = null;
            }
        }

        static IEnumerable<Inventory> Inventories(Player player) =>
            new[] { player.GetInventory() }.Concat(chests.Keys.Select(chest => chest.GetInventory()));
    }
}
