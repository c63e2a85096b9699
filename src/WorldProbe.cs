/*
 * Builds a plain-text report of what this peer holds at one world position. It covers the ground
 * height, generated versus stored versus applied terrain edits, Harmony patch owners on terrain
 * methods, settings of two other plugins, the spawn system's owner, nearby base-protection areas,
 * nearby creatures and a census of synced transforms. Capture runs each section in a fixed order
 * through Part, and every section appends to one shared list. The ground height found by the
 * ground section is reused by the base-protection section. Numbers are formatted with the
 * invariant culture, so reports from a client and a server can be compared textually.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace DiagLayer
{
    /// <summary>
    /// Holds no state besides read-only field accessors, so each Capture call starts from an empty
    /// list.
    /// </summary>
    internal static class WorldProbe
    {
        /// <summary>
        /// The 1 m rule and the LIMITED rule described here mirror CreatureLine and Limited, so
        /// changing either threshold means updating this text too.
        /// </summary>
        internal const string Legend =
            "What this peer holds at the position the report was requested from. The client and server reports each carry this block for the same point, so compare them line by line. " +
            "`ground` is the terrain collider that creatures and spawn checks use. `generated` is the height before any edit, `stored` is the saved terrain edit and `applied` is how much of it this peer's terrain shows. `LIMITED` marks a peer that applies less than it stores, which happens when its terrain height limit is lower than the one used to make the edit. " +
            "`owner` is `self`, `server`, `none` or a peer ID. A creature line ends with `BELOW GROUND` when the creature is more than 1 m under this peer's terrain. " +
            "In the synced-object census, `settled` means the next vanilla sync would change nothing, and `skipped` counts sync calls the patch avoided.";

        /// <summary>
        /// Measured from each area's computed sphere centre, not from its edge.
        /// </summary>
        private const float AreaRange = 150f;
        /// <summary>
        /// The looked-at creature is listed even when it is farther than this.
        /// </summary>
        private const float CreatureRange = 64f;
        /// <summary>
        /// Caps only the per-area detail lines; the summary line still counts every area in range.
        /// </summary>
        private const int AreaLimit = 30;
        /// <summary>
        /// Caps the nearest creatures listed; the looked-at creature is added beyond this cap.
        /// </summary>
        private const int CreatureLimit = 25;

        /// <summary>
        /// Hooks reports patch owners for these methods; nameof ties them to the real members at
        /// compile time.
        /// </summary>
        private static readonly string[] TerrainMethods =
        {
            nameof(TerrainComp.LevelTerrain),
            nameof(TerrainComp.RaiseTerrain),
            nameof(TerrainComp.ApplyToHeightmap)
        };
        /// <summary>
        /// Accessors for private game fields, looked up by name once when the class is first used.
        /// </summary>
        private static readonly AccessTools.FieldRef<Heightmap, HeightmapBuilder.HMBuildData> buildData =
            AccessTools.FieldRefAccess<Heightmap, HeightmapBuilder.HMBuildData>("m_buildData");
        private static readonly AccessTools.FieldRef<TerrainComp, float[]> levelDelta =
            AccessTools.FieldRefAccess<TerrainComp, float[]>("m_levelDelta");
        private static readonly AccessTools.FieldRef<TerrainComp, float[]> smoothDelta =
            AccessTools.FieldRefAccess<TerrainComp, float[]>("m_smoothDelta");
        private static readonly AccessTools.FieldRef<TerrainComp, ZNetView> terrainView =
            AccessTools.FieldRefAccess<TerrainComp, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<TerrainComp, int> operations =
            AccessTools.FieldRefAccess<TerrainComp, int>("m_operations");
        /// <summary>
        /// Static accessor for SpawnSystem's instance list, called with no instance argument.
        /// </summary>
        private static readonly AccessTools.FieldRef<List<SpawnSystem>> spawnSystems =
            AccessTools.StaticFieldRefAccess<List<SpawnSystem>>(AccessTools.Field(typeof(SpawnSystem), "m_instances"));
        private static readonly AccessTools.FieldRef<SpawnSystem, ZNetView> spawnView =
            AccessTools.FieldRefAccess<SpawnSystem, ZNetView>("m_nview");

        /// <summary>
        /// Returns one string per report line. Ground must run before base protection: that lambda
        /// reads the captured ground value when it runs, and the value stays null if the ground
        /// section threw or found no collider.
        /// </summary>
        internal static string[] Capture(Vector3 point, ZDOID looked)
        {
            var lines = new List<string>();
            // Water level reads "unknown" when there is no ZoneSystem, such as before a world is
            // loaded.
            Part(lines, "position", () =>
                lines.Add("position: " + Text(point) + "; zone " + Zone(point) + "; water level " +
                    (ZoneSystem.instance == null ? "unknown" : Number(ZoneSystem.instance.m_waterLevel))));
            float? ground = null;
            Part(lines, "ground", () =>
            {
                ground = Ground(point);
                lines.Add("ground: " + (!ground.HasValue ? "no terrain collider here. This peer has not loaded the zone." : Number(ground.Value)));
            });
            Part(lines, "terrain", () => Terrain(lines, point));
            Part(lines, "terrain hooks", () => lines.Add("terrain hooks: " + Hooks()));
            // Reports only the config keys ending in " Height" from that plugin.
            Part(lines, "height limit mod", () =>
                lines.Add("height limit mod: " + Mod("digitalroot.mods.heightmapunlimitedjvl", key => key.EndsWith(" Height", StringComparison.Ordinal))));
            Part(lines, "spawn system", () => lines.Add("spawn system: " + Spawner(point)));
            // Reports only the config keys starting with "WorkBenchRange" from that plugin.
            Part(lines, "workbench mod", () =>
                lines.Add("workbench mod: " + Mod("Azumatt.AzuWorkbenchTweaks", key => key.StartsWith("WorkBenchRange", StringComparison.Ordinal))));
            Part(lines, "base protection", () => Areas(lines, point, ground));
            Part(lines, "creatures", () => Creatures(lines, point, looked));
            Part(lines, "synced objects", () => Synced(lines));
            return lines.ToArray();
        }

        /// <summary>
        /// Lines added before an exception are kept. For example, Terrain can add its head line and
        /// then fail in Scan, giving both that line and "terrain: unavailable (...)". Only the
        /// first line of the message is used, so each entry stays one line.
        /// </summary>
        private static void Part(List<string> lines, string name, Action capture)
        {
            try { capture(); }
            catch (Exception problem)
            {
                lines.Add(name + ": unavailable (" + problem.GetType().Name + ": " + problem.Message.Split('\n')[0] + ")");
            }
        }

        /// <summary>
        /// Null when no ZoneSystem exists or GetGroundHeight finds nothing, which the report treats
        /// as the zone not being loaded.
        /// </summary>
        private static float? Ground(Vector3 point) =>
            ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(point, out float height) ? height : null;

        /// <summary>
        /// Compares three heights at the heightmap vertex nearest the point: generated (base
        /// heights), current (GetHeight) and stored edits (level plus smooth deltas). Each early
        /// return leaves a line explaining which piece was not available.
        /// </summary>
        private static void Terrain(List<string> lines, Vector3 point)
        {
            var map = Heightmap.FindHeightmap(point);
            if (map == null)
            {
                lines.Add("heightmap: none loaded here");
                return;
            }
            var data = buildData(map);
            var generated = data?.m_baseHeights;
            // The grid has one more vertex per row than its width; a width of 64 gives 65 × 65 =
            // 4225 entries.
            int side = map.m_width + 1;
            // Indexing below assumes exactly side × side base heights; any other count means the
            // build data is absent or incomplete.
            if (generated == null || generated.Count != side * side)
            {
                lines.Add("heightmap: loaded, but its generated heights are not ready");
                return;
            }
            map.WorldToVertex(point, out int x, out int y);
            // WorldToVertex can yield coordinates off the grid when the point lies at or past the
            // heightmap edge.
            if (x < 0 || y < 0 || x >= side || y >= side)
            {
                lines.Add("heightmap: position is outside the loaded heightmap");
                return;
            }
            // Arrays are row-major, so the index is y × side + x.
            int index = y * side + x;
            // Heights are local to the heightmap transform; adding its y converts them to world
            // heights for the report.
            float center = map.transform.position.y;
            // applied is current minus generated, so it is the edit this peer actually shows.
            float applied = map.GetHeight(x, y) - generated[index];
            var head = "heightmap: nearest vertex " + Number(map.GetHeight(x, y) + center) +
                "; generated " + Number(generated[index] + center) + "; applied " + Signed(applied);

            var edits = TerrainComp.FindTerrainCompiler(point);
            var level = edits == null ? null : levelDelta(edits);
            var smooth = edits == null ? null : smoothDelta(edits);
            // The delta arrays must match the grid size, or the per-vertex indexing in this method
            // and in Scan would be wrong.
            if (edits == null || level == null || smooth == null || level.Length != side * side || smooth.Length != side * side)
            {
                lines.Add(head);
                lines.Add("terrain edits: " + (edits == null ? "none stored for this zone on this peer" : "stored, but not loaded yet"));
                return;
            }

            // The stored edit is the sum of both delta layers.
            float stored = level[index] + smooth[index];
            lines.Add(head + "; stored " + Signed(stored) + " (level " + Signed(level[index]) + ", smooth " + Signed(smooth[index]) + "); " + Verdict(stored, applied));
            Scan(lines, edits, map, generated, level, smooth, side);
        }

        /// <summary>
        /// Walks every vertex and skips unedited ones, so minimum and maximum cover edited vertices
        /// only. Grid coordinates come from the flat index: with side 65, index 132 gives x 2 and y
        /// 2.
        /// </summary>
        private static void Scan(List<string> lines, TerrainComp edits, Heightmap map, List<float> generated, float[] level, float[] smooth, int side)
        {
            int changed = 0, limited = 0;
            float minimum = float.MaxValue, maximum = float.MinValue;
            for (int index = 0; index < level.Length; index++)
            {
                float delta = level[index] + smooth[index];
                if (delta == 0f) continue;
                changed++;
                minimum = Math.Min(minimum, delta);
                maximum = Math.Max(maximum, delta);
                if (Limited(delta, map.GetHeight(index % side, index / side) - generated[index])) limited++;
            }
            var view = terrainView(edits);
            // When nothing is edited, minimum and maximum still hold their sentinels, so the range
            // and LIMITED count are left out.
            lines.Add("terrain edits in this zone: owner " + Owner(view) + "; " + operations(edits) + " operations; " +
                changed + " edited vertices" + (changed == 0 ? "" : ", stored from " + Signed(minimum) + " to " + Signed(maximum) + "; " + limited + " LIMITED"));
        }

        /// <summary>
        /// True when the stored magnitude exceeds the applied magnitude by more than 0.1 m and both
        /// have the same sign, or applied is zero. Stored +8 with applied +5 gives 3 &gt; 0.1 and a
        /// product of 40 ≥ 0, so it is LIMITED. Stored +8 with applied −2 has a negative product
        /// and is not LIMITED.
        /// </summary>
        private static bool Limited(float stored, float applied) =>
            Math.Abs(stored) - Math.Abs(applied) > 0.1f && stored * applied >= 0f;

        /// <summary>
        /// Checked in order. LIMITED is tested first, then any other gap over 0.1 m, then stored
        /// zero. Stored 0 with applied 0.05 therefore reads "not edited".
        /// </summary>
        private static string Verdict(float stored, float applied)
        {
            if (Limited(stored, applied)) return "LIMITED: this peer stores " + Signed(stored) + " and applies " + Signed(applied);
            if (Math.Abs(stored - applied) > 0.1f) return "applied differs from stored";
            return stored == 0f ? "not edited" : "applied in full";
        }

        /// <summary>
        /// For each method, lists owners grouped as transpilers, prefixes, postfixes and
        /// finalizers. A null patch info means nothing is patched, which shows as "none".
        /// DeclaredMethod only finds methods declared on TerrainComp itself.
        /// </summary>
        private static string Hooks() =>
            string.Join("; ", TerrainMethods.Select(name =>
            {
                var original = AccessTools.DeclaredMethod(typeof(TerrainComp), name);
                if (original == null) return name + " not found";
                var info = Harmony.GetPatchInfo(original);
                var owners = info == null ? new List<string>() : info.Transpilers.Select(patch => "transpiler " + patch.owner)
                    .Concat(info.Prefixes.Select(patch => "prefix " + patch.owner))
                    .Concat(info.Postfixes.Select(patch => "postfix " + patch.owner))
                    .Concat(info.Finalizers.Select(patch => "finalizer " + patch.owner)).ToList();
                return name + " " + (owners.Count == 0 ? "none" : string.Join(", ", owners));
            }));

        /// <summary>
        /// Looks the plugin up by GUID among the plugins BepInEx loaded and reports its version
        /// plus the config entries that pass the filter. An empty filter result reads "no matching
        /// settings".
        /// </summary>
        private static string Mod(string guid, Func<string, bool> wanted)
        {
            if (!Chainloader.PluginInfos.TryGetValue(guid, out var info)) return guid + " absent";
            var config = info.Instance == null ? null : info.Instance.Config;
            string settings = config == null ? "settings unavailable" : string.Join("; ", config.Keys.Where(key => wanted(key.Key))
                .Select(key => key.Key + " = " + Convert.ToString(config[key].BoxedValue, CultureInfo.InvariantCulture)));
            return guid + " " + info.Metadata.Version + "; " + (settings.Length == 0 ? "no matching settings" : settings);
        }

        /// <summary>
        /// Takes the first loaded spawn system whose own position falls in the point's zone. When
        /// none matches, the count of all loaded systems shows whether any are loaded at all.
        /// </summary>
        private static string Spawner(Vector3 point)
        {
            var systems = spawnSystems();
            var zone = ZoneSystem.GetZone(point);
            var system = systems.Find(candidate => candidate != null && ZoneSystem.GetZone(candidate.transform.position) == zone);
            return system == null ? "none loaded for this zone (" + systems.Count + " loaded on this peer)" : "owner " + Owner(spawnView(system));
        }

        /// <summary>
        /// Tests protection both at the point and at ground level under it, because the point may
        /// sit above the terrain. Then lists player-base areas that have a collider and lie within
        /// AreaRange, nearest first. The summary groups them by name and radius, with the most
        /// common group first.
        /// </summary>
        private static void Areas(List<string> lines, Vector3 point, float? ground)
        {
            // Without a ground height, this falls back to the point itself and the ground checks
            // are omitted.
            var standOnGround = !ground.HasValue ? point : new Vector3(point.x, ground.Value, point.z);
            lines.Add("base protection at position: " + Protector(point) + (!ground.HasValue ? "" : "; at ground: " + Protector(standOnGround)));
            var found = EffectArea.GetAllAreas().Where(area => area != null && (area.m_type & EffectArea.Type.PlayerBase) != 0)
                .Select(area => (area, collider: area.GetComponent<Collider>()))
                .Where(entry => entry.collider != null)
                .Select(entry => (entry.area, entry.collider, sphere: Sphere(entry.collider)))
                .Select(entry => (entry.area, entry.collider, entry.sphere.position, entry.sphere.radius, distance: Vector3.Distance(entry.sphere.position, point)))
                .Where(entry => entry.distance <= AreaRange)
                .OrderBy(entry => entry.distance)
                .ToArray();
            lines.Add("base areas within " + Number(AreaRange) + " m: " + found.Length + (found.Length == 0 ? "" :
                " (" + string.Join(", ", found.GroupBy(entry => Name(entry.area) + " r=" + Number(entry.radius))
                    .OrderByDescending(group => group.Count()).Select(group => group.Key + " x" + group.Count()).ToArray()) + ")"));
            foreach (var entry in found.Take(AreaLimit))
            {
                var view = entry.area.GetComponentInParent<ZNetView>();
                var station = entry.area.GetComponentInParent<CraftingStation>();
                // covers_position and covers_ground use the sphere estimate from Sphere. The "base
                // protection at" line uses the game's own area query, so the two can be compared
                // against each other.
                lines.Add("  " + Name(entry.area) + " id=" + Id(view) + " owner=" + Owner(view) + " centre=" + Text(entry.position) +
                    " radius=" + Number(entry.radius) +
                    (entry.collider is SphereCollider it ? " collider_radius=" + Number(it.radius) : " collider=" + entry.collider.GetType().Name) +
                    (station == null ? "" : " build_range=" + Number(station.m_rangeBuild)) +
                    (entry.collider.enabled ? "" : " DISABLED") +
                    " distance=" + Number(entry.distance) + " covers_position=" + YesNo(entry.distance <= entry.radius) +
                    (!ground.HasValue ? "" : " covers_ground=" + YesNo(Vector3.Distance(entry.position, standOnGround) <= entry.radius)));
            }
            if (found.Length > AreaLimit) lines.Add("  (" + (found.Length - AreaLimit) + " farther areas not listed)");
        }

        /// <summary>
        /// Uses the game's containment query and reports the area it returns.
        /// </summary>
        private static string Protector(Vector3 point)
        {
            var area = EffectArea.IsPointInsideArea(point, EffectArea.Type.PlayerBase);
            return area == null ? "no" : "yes, " + Name(area) + " id=" + Id(area.GetComponentInParent<ZNetView>());
        }

        /// <summary>
        /// For sphere colliders, the centre is transformed to world space and the radius is scaled
        /// by the largest absolute scale axis: radius 10 with scale (1, 2, 1) gives 20. Other
        /// collider types fall back to the bounds centre and the half-width on x.
        /// </summary>
        private static (Vector3 position, float radius) Sphere(Collider collider)
        {
            if (!(collider is SphereCollider sphere)) return (collider.bounds.center, collider.bounds.extents.x);
            var scale = sphere.transform.lossyScale;
            float uniform = Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
            return (sphere.transform.TransformPoint(sphere.center), sphere.radius * uniform);
        }

        /// <summary>
        /// Prefers the networked parent's object, so child parts report the prefab they belong to.
        /// </summary>
        private static string Name(Component part)
        {
            var view = part.GetComponentInParent<ZNetView>();
            return Utils.GetPrefabName((view != null ? view.gameObject : part.gameObject).name);
        }

        /// <summary>
        /// Lists non-player characters within CreatureRange plus the looked-at one at any distance,
        /// nearest first. The heading count includes only those in range, so a far looked-at
        /// creature is listed but not counted.
        /// </summary>
        private static void Creatures(List<string> lines, Vector3 point, ZDOID looked)
        {
            var found = Character.GetAllCharacters()
                .Where(creature => creature != null && !creature.IsPlayer())
                .Select(creature => (creature, distance: Vector3.Distance(creature.transform.position, point)))
                .Where(entry => entry.distance <= CreatureRange || (!looked.IsNone() && entry.creature.GetZDOID() == looked))
                .OrderBy(entry => entry.distance)
                .ToArray();
            lines.Add("creatures within " + Number(CreatureRange) + " m: " + found.Count(entry => entry.distance <= CreatureRange) +
                (looked.IsNone() ? "" : "; `*` marks the one the player looked at"));
            bool reported = false;
            int listed = 0;
            // Keeps the nearest CreatureLimit entries and the looked-at one wherever it sorts.
            // With 40 found and the looked-at creature at index 30, 26 are listed and 14 are
            // reported as not listed.
            foreach (var entry in found.Where((entry, index) => index < CreatureLimit || entry.creature.GetZDOID() == looked))
            {
                bool mark = !looked.IsNone() && entry.creature.GetZDOID() == looked;
                reported |= mark;
                listed++;
                lines.Add(CreatureLine(entry.creature, entry.distance, mark));
            }
            if (found.Length > listed) lines.Add("  (" + (found.Length - listed) + " farther creatures not listed)");
            if (looked.IsNone() || reported) return;
            // The looked-at creature was not in this peer's list. Say whether this peer knows it at all,
            // instead of silently omitting it.
            var zdo = ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(looked);
            // This line separates a creature this peer has never heard of from one whose network
            // object exists without an instance here.
            lines.Add("* looked-at creature id=" + looked + ": " + (zdo == null ? "unknown to this peer" :
                "known but not instantiated on this peer; owner=" + Owner(zdo.GetOwner()) + " position=" + Text(zdo.GetPosition())));
        }

        /// <summary>
        /// A creature counts as BELOW GROUND only when more than 1 m under the terrain at its own x
        /// and z. At y 30 over ground 32.5, it reads "BELOW GROUND by 2.5 m". Without a terrain
        /// collider there, the ground reads "none" and no mark is added.
        /// </summary>
        private static string CreatureLine(Character creature, float distance, bool marked)
        {
            var position = creature.transform.position;
            float? ground = Ground(position);
            return (marked ? "* " : "  ") + Utils.GetPrefabName(creature.gameObject.name) +
                " id=" + creature.GetZDOID() + " owner=" + Owner(creature.GetOwner()) + " tamed=" + YesNo(creature.IsTamed()) +
                " position=" + Text(position) + " ground=" + (!ground.HasValue ? "none" : Number(ground.Value)) +
                " liquid=" + Number(creature.GetLiquidLevel()) +
                " swimming=" + YesNo(creature.IsSwimming()) + " distance=" + Number(distance) +
                (ground.HasValue && position.y < ground.Value - 1f ? " BELOW GROUND by " + Number(ground.Value - position.y) + " m" : "");
        }

        /// <summary>
        /// Count always equals Self + Server + Other + None, because Add increments exactly one
        /// owner field per object.
        /// </summary>
        private sealed class SyncedCounts
        {
            internal int Count, Self, Server, Other, None, Bodies, Sleeping, Floating, InLiquid, Settled;
        }

        private enum OwnerBucket { Self, Server, Other, None }

        // A transform with no network object, or with a network object still carrying owner 0, counts as none;
        // `self` means this peer's own session holds the ZDO; `server` is the server peer as seen from a client;
        // anything else is another peer.
        private static OwnerBucket Bucket(long owner)
        {
            // Owner 0 means no owner was assigned, or Tally found no ZDO.
            if (owner == 0) return OwnerBucket.None;
            if (ZDOMan.instance != null && owner == ZDOMan.GetSessionID()) return OwnerBucket.Self;
            var net = ZNet.instance;
            // Only a client can report "server". On the server itself, its own objects match the
            // session ID above and read "self".
            if (net != null && !net.IsServer() && net.GetServerPeer()?.m_uid == owner) return OwnerBucket.Server;
            return OwnerBucket.Other;
        }

        /// <summary>
        /// Skips anything that is not a live ZSyncTransform. Unity's object truthiness is false for
        /// destroyed objects. Each object is added with the same flags to the totals and to its
        /// prefab group.
        /// </summary>
        private static void Tally(IMonoUpdater updater, SyncedCounts totals, Dictionary<string, SyncedCounts> prefabs)
        {
            if (!(updater is ZSyncTransform transform) || !transform) return;
            var view = transform.GetComponent<ZNetView>();
            var zdo = view ? view.GetZDO() : null;
            var scene = ZNetScene.instance;
            var source = zdo == null || scene == null ? null : scene.GetPrefab(zdo.GetPrefab());
            // Group under the registered prefab name, falling back to the instance name without its clone suffix.
            string name = source != null ? source.name : Utils.GetPrefabName(transform.gameObject);
            if (!prefabs.TryGetValue(name, out var counts)) { counts = new SyncedCounts(); prefabs.Add(name, counts); }
            var rigidbody = transform.GetComponent<Rigidbody>();
            // Unity's implicit bool conversion is true only when the component exists and is not
            // destroyed.
            bool hasBody = rigidbody;
            bool asleep = rigidbody && rigidbody.IsSleeping();
            var floating = transform.GetComponent<Floating>();
            bool hasFloating = floating;
            bool inLiquid = floating && floating.HaveLiquidLevel();
            // The settled flag comes from CompatBridge.IsIdleSettled; this method only counts the
            // result.
            bool settled = CompatBridge.IsIdleSettled(transform);
            // An object without a ZDO is treated as owner 0 and lands in the None bucket.
            var owner = Bucket(zdo == null ? 0L : zdo.GetOwner());
            Add(totals, owner, hasBody, asleep, hasFloating, inLiquid, settled);
            Add(counts, owner, hasBody, asleep, hasFloating, inLiquid, settled);
        }

        /// <summary>
        /// Returns early with a single line when nothing is loaded. The idle-sync verdict depends
        /// on CompatBridge.IdleSyncStats. Null reads "not installed", Skip false reads "inactive",
        /// and otherwise the skipped share is shown: Sent 300 and Skipped 100 reads "skipped 100 of
        /// 400 checks".
        /// </summary>
        private static void Synced(List<string> lines)
        {
            var totals = new SyncedCounts();
            var prefabs = new Dictionary<string, SyncedCounts>(StringComparer.Ordinal);
            foreach (var updater in ZSyncTransform.Instances) Tally(updater, totals, prefabs);
            if (totals.Count == 0)
            {
                lines.Add("synced objects: none loaded");
                return;
            }
            var idle = CompatBridge.IdleSyncStats();
            string verdict = idle == null ? "not installed"
                : !idle.Value.Skip ? "inactive on this peer"
                : totals.Settled + " settled now, skipped " + idle.Value.Skipped + " of " + (idle.Value.Sent + idle.Value.Skipped) + " checks since start";
            lines.Add("synced objects: " + totals.Count + " loaded; owner self " + totals.Self + ", server " + totals.Server +
                ", other " + totals.Other + ", none " + totals.None + "; bodies " + totals.Bodies + ", sleeping " + totals.Sleeping +
                "; floating " + totals.Floating + ", in liquid " + totals.InLiquid + "; idle sync: " + verdict);
            // Only the 15 largest prefab groups are listed; ties are ordered by name ordinally, so
            // the order is the same on every peer.
            foreach (var entry in prefabs.OrderByDescending(entry => entry.Value.Count).ThenBy(entry => entry.Key, StringComparer.Ordinal).Take(15))
                lines.Add("synced prefab " + entry.Key + ": " + entry.Value.Count + "; owner self/server/other/none " +
                    entry.Value.Self + "/" + entry.Value.Server + "/" + entry.Value.Other + "/" + entry.Value.None +
                    "; sleeping " + entry.Value.Sleeping + " of " + entry.Value.Bodies + " bodies; in liquid " + entry.Value.InLiquid + "; settled " + entry.Value.Settled);
        }

        /// <summary>
        /// Owner buckets are exclusive, while the physics flags are counted independently. Sleeping
        /// implies a body, because Tally only sets asleep when a rigidbody exists.
        /// </summary>
        private static void Add(SyncedCounts counts, OwnerBucket owner, bool hasBody, bool sleeping, bool floating, bool inLiquid, bool settled)
        {
            counts.Count++;
            switch (owner)
            {
                case OwnerBucket.Self: counts.Self++; break;
                case OwnerBucket.Server: counts.Server++; break;
                case OwnerBucket.Other: counts.Other++; break;
                default: counts.None++; break;
            }
            if (hasBody) counts.Bodies++;
            if (sleeping) counts.Sleeping++;
            if (floating) counts.Floating++;
            if (inLiquid) counts.InLiquid++;
            if (settled) counts.Settled++;
        }

        /// <summary>
        /// Reads "none" when there is no network view or it has no ZDO.
        /// </summary>
        private static string Id(ZNetView view) => view == null || view.GetZDO() == null ? "none" : view.GetZDO().m_uid.ToString();
        private static string Owner(ZNetView view) => view == null || view.GetZDO() == null ? "no network object" : Owner(view.GetZDO().GetOwner());

        /// <summary>
        /// Maps the owner bucket to a label; other peers are shown by ID through Peer.
        /// </summary>
        private static string Owner(long owner)
        {
            switch (Bucket(owner))
            {
                case OwnerBucket.None: return "none";
                case OwnerBucket.Self: return "self";
                case OwnerBucket.Server: return "server";
                default: return Peer(owner);
            }
        }

        /// <summary>
        /// Only the server looks up a peer name, adding "(not connected)" when the ID matches no
        /// connected peer. A client always shows the bare ID.
        /// </summary>
        private static string Peer(long owner)
        {
            var invariant = owner.ToString(CultureInfo.InvariantCulture);
            var net = ZNet.instance;
            if (net == null || !net.IsServer()) return invariant;
            var peer = net.GetPeer(owner);
            return invariant + (peer == null ? " (not connected)" : " (" + peer.m_playerName + ")");
        }

        private static string Zone(Vector3 point)
        {
            var zone = ZoneSystem.GetZone(point);
            return "(" + zone.x + ", " + zone.y + ")";
        }

        private static string YesNo(bool value) => value ? "yes" : "no";
        /// <summary>
        /// Up to two decimals with trailing zeros dropped: 12.5 gives "12.5" and 3.456 gives
        /// "3.46". The invariant culture keeps the decimal point a period on every peer.
        /// </summary>
        private static string Number(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);
        /// <summary>
        /// The sign is always written, while zero prints bare: 1.5 gives "+1.5", −0.25 gives
        /// "-0.25" and 0 gives "0".
        /// </summary>
        private static string Signed(float value) => value.ToString("+0.##;-0.##;0", CultureInfo.InvariantCulture);
        /// <summary>
        /// The only formatting helper that is internal rather than private, so code outside this
        /// class can format positions the same way.
        /// </summary>
        internal static string Text(Vector3 value) => "(" + Number(value.x) + ", " + Number(value.y) + ", " + Number(value.z) + ")";
    }
}
