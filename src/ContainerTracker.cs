using System.Collections.Generic;

namespace DiagLayer
{
    // Remembers each chest's counts from its last row, so a later row can tell what changed in it
    // between operations, while nothing of ours was moving items. Keyed by reference because the
    // game's objects override equality.
    internal static class ContainerTracker
    {
        static readonly Dictionary<Container, Dictionary<string, int>> seen =
            new Dictionary<Container, Dictionary<string, int>>(ReferenceComparer<Container>.Instance);
        // The chests of the open operation; true once the chest's first row in it is written.
        static readonly Dictionary<Container, bool> open = new Dictionary<Container, bool>(ReferenceComparer<Container>.Instance);

        /// <summary>
        /// Returns the change since the chest's last row ("" the first time or when nothing
        /// changed) and remembers the new counts. Inside an operation only the chest's first row
        /// compares: later ones would report the operation's own moves, which ItemLedger accounts
        /// for.
        /// </summary>
        internal static string Changes(Container chest, Dictionary<string, int> counts)
        {
            // Rows can be written from Unity's log callback on another thread.
            lock (seen)
            {
                if (open.TryGetValue(chest, out bool written))
                {
                    if (written) return "";
                    open[chest] = true;
                }
                seen.TryGetValue(chest, out var last);
                seen[chest] = counts;
                if (last == null) return "";
                var delta = ChestDiagnostics.Delta(last, counts);
                return delta.Count == 0 ? "" : " changed_since_seen=" + ChestDiagnostics.Format(delta);
            }
        }

        internal static void Open(IEnumerable<Container> chests)
        {
            lock (seen)
            {
                // An operation whose end never came leaves nothing behind.
                open.Clear();
                foreach (var chest in chests) open[chest] = false;
            }
        }

        internal static void Close(Container chest, Dictionary<string, int> counts)
        {
            lock (seen)
            {
                open.Remove(chest);
                seen[chest] = counts;
            }
        }

        internal static void Reset()
        {
            lock (seen)
            {
                seen.Clear();
                open.Clear();
            }
        }
    }
}
