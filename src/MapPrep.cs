using System;
using System.Collections.Generic;
using System.Linq;
using Il2Cpp;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppGB.Game.Tool;
using Il2CppGB.Gamemodes;
using Il2CppGB.Networking.Components.Server;
using Il2CppGB.Networking.Utils.Spawn;
using UnityEngine;
using UnityEngine.AI;

namespace WAAMP
{
    /// <summary>
    /// Makes a map that was not made for Waves usable for it, for this session only:
    /// widens mode-gated objects from Normal to Normal+Waves, adds Waves spawn patterns
    /// copied from the map's Normal / Death Match patterns, adds AI and Respawn flags to
    /// player spawn points, and reports whether navmesh lies near the spawns.
    /// </summary>
    static class MapPrep
    {
        // GamemodeEnabled components that we already widened early, in Awake (see
        // Patches.GamemodeEnabledPrefix). Prepare skips these instead of widening them twice.
        static readonly HashSet<IntPtr> _widenedEarly = new HashSet<IntPtr>();

        /// <summary>
        /// Only the Awake record is cleared here. Pattern carriers stay in _patternsDone for the
        /// whole session.
        /// </summary>
        internal static void NewRound()
        {
            _widenedEarly.Clear();
        }

        // Widen one gameplay-classification component from Normal-only to Normal+Waves.
        // Pure component state, never touches the game's global state.
        internal static bool Widen(GamemodeEnabled ge, bool early)
        {
            // The mode is a flag set, so Normal-only becomes Normal|Waves. An object without
            // Normal, or one that already has Waves, is left alone and returns false.
            GameModeEnum g = ge._neededMode;
            if ((g & GameModeEnum.Normal) == 0) return false;   // deliberately-not-Normal object
            if ((g & GameModeEnum.Waves) != 0) return false;    // already runs on Waves
            ge._neededMode = g | GameModeEnum.Waves;
            // Only early widening is recorded, so FixModeObjects can tell these apart from ones it
            // widens itself.
            if (early) _widenedEarly.Add(ge.Pointer);
            return true;
        }

        /// <summary>
        /// Same rule as the GamemodeEnabled overload, but nothing is recorded, so a second call
        /// returns false.
        /// </summary>
        internal static bool Widen(Il2CppGB.Gamemodes.DisableByGamemode d)
        {
            GameModeEnum m = d.ActiveModes;
            if ((m & GameModeEnum.Normal) == 0) return false;
            if ((m & GameModeEnum.Waves) != 0) return false;
            d.ActiveModes = m | GameModeEnum.Waves;
            return true;
        }

        /// <summary>
        /// Each step has its own try so that one failure does not stop the rest. The order matters:
        /// CheckNavMesh needs centre and SpawnDirector.Setup needs own, both from FixSpawnPoints.
        /// If that step throws, they keep whatever it had set, or these defaults.
        /// </summary>
        internal static void Prepare()
        {
            try { FixModeObjects(); }
            catch (Exception e) { WaampMod.Log.Warning("Mode objects: " + e.Message); }

            bool own = false;
            Vector3 centre = Vector3.zero;
            try { FixSpawnPatterns(); }
            catch (Exception e) { WaampMod.Log.Warning("Spawn patterns: " + e.Message); }
            try { FixSpawnPoints(out own, out centre); }
            catch (Exception e) { WaampMod.Log.Warning("Spawn points: " + e.Message); }
            try { CheckNavMesh(centre); }
            catch (Exception e) { WaampMod.Log.Warning("Navmesh check: " + e.Message); }
            try { SpawnDirector.Setup(own); }
            catch (Exception e) { WaampMod.Log.Warning("Spawn setup: " + e.Message); }
        }

        // Registered gamemode based objects in the loaded scenes. Every one we widen now
        // also gets its gated objects switched on, so the map's own setup runs again.
        static void FixModeObjects()
        {
            int widenedNow = 0, widenedEarly = 0, inScene = 0;
            // FindObjectsOfTypeAll also returns prefabs and inactive objects, so scene membership
            // is checked below.
            foreach (var ge in Resources.FindObjectsOfTypeAll<GamemodeEnabled>())
            {
                if (ge == null) continue;
                if (!ge.gameObject.scene.IsValid()) continue;  // prefab, not in any scene
                inScene++;
                // Objects widened at Awake are counted but do not get their gated objects switched
                // on here.
                if (_widenedEarly.Contains(ge.Pointer)) { widenedEarly++; continue; }
                if (!Widen(ge, false)) continue;
                widenedNow++;
                // Only objects widened on this pass have their gated objects forced active.
                SetActive(ge._bothSides);
                SetActive(ge._serverSide);
                SetActive(ge._clientSide);
                SetActive(ge._clientLocalSide);
            }
            WaampMod.V($"Mode-gated objects: {inScene} in scene, {widenedEarly} widened at Awake, {widenedNow} widened now.");
        }

        static void SetActive(Il2CppReferenceArray<GameObject> arr)
        {
            if (arr == null) return;
            for (int i = 0; i < arr.Length; i++)
                if (arr[i] != null) arr[i].SetActive(true);
        }

        static List<GBSpawnPoint> AllPoints()
        {
            var pts = new List<GBSpawnPoint>();
            var reg = GBServerSpawnManager._spawnPoints;
            if (reg != null)
                for (int i = 0; i < reg.Count; i++)
                    if (reg[i] != null) pts.Add(reg[i]);
            // The scene scan runs only when the registry holds no non-null points.
            if (pts.Count == 0) // fall back to what is in the loaded scene
                foreach (var b in Resources.FindObjectsOfTypeAll<GBSpawnPoint>())
                    if (b != null && b.gameObject.scene.IsValid()) pts.Add(b);
            return pts;
        }

        static string Summary(List<GBSpawnPoint> pts)
        {
            // A point with several flags counts under each one, so the four numbers can add up to
            // more than the total.
            int Num(GBSpawnPoint.SpawnPointTypes t) => pts.Count(p => (p._spawnPointType & t) != 0);
            return $"{pts.Count} total: Player={Num(GBSpawnPoint.SpawnPointTypes.Player)} AI={Num(GBSpawnPoint.SpawnPointTypes.AI)} Start={Num(GBSpawnPoint.SpawnPointTypes.Start)} Respawn={Num(GBSpawnPoint.SpawnPointTypes.Respawn)}";
        }

        // Spawn pattern carriers already handled this session.
        static readonly HashSet<IntPtr> _patternsDone = new HashSet<IntPtr>();

        // Looks at the server's spawn pattern carrier and the level's own one. If no
        // pattern supports Waves, every Normal or Death Match pattern is copied into a
        // new Waves pattern with the same spawn options and 0-99 gangs.
        static void FixSpawnPatterns()
        {
            var carriers = new List<SpawnPatternCarrier>();
            try
            {
                var srv = UnityEngine.Object.FindObjectOfType<GBServerSpawnManager>();
                if (srv != null && srv._spawnInfo != null) carriers.Add(srv._spawnInfo);
            }
            catch { }
            try
            {
                var sd = MonoSingleton<Il2CppGB.Core.Global>.Instance.SceneLoader._sceneData;
                if (sd != null && sd.SpawnPattern != null) carriers.Add(sd.SpawnPattern);
            }
            catch { }

            if (carriers.Count == 0)
            {
                WaampMod.V("No spawn pattern carrier on this map.");
                return;
            }

            foreach (var carrier in carriers)
            {
                // The carrier is marked done before its options are checked, so it is never
                // revisited this session. This also covers the server and scene data pointing to
                // the same carrier.
                if (!_patternsDone.Add(carrier.Pointer)) continue;
                var patterns = carrier._options;
                if (patterns == null) continue;

                var meleeWaves = new List<SpawnPatternCarrier.Pattern>();
                bool ownSupported = false;
                for (int p = 0; p < patterns.Count; p++)
                {
                    var pt = patterns[p];
                    if (pt == null) continue;
                    var opts = new List<int>();
                    if (pt.SpawnOptions != null)
                        for (int i = 0; i < pt.SpawnOptions.Count; i++) opts.Add(pt.SpawnOptions[i]);
                    WaampMod.V($"  pattern '{carrier.name}' #{p}: mode={pt.Mode} gangs={pt.MinGangs}-{pt.MaxGangs} options=[{string.Join(",", opts)}]");
                    // One pattern that already includes Waves is enough to leave the whole carrier
                    // unchanged.
                    if ((pt.Mode & GameModeEnum.Waves) != 0) ownSupported = true;
                    // A pattern flagged both Normal and DeathMatch is listed once and yields one
                    // copy.
                    if ((pt.Mode & (GameModeEnum.Normal | GameModeEnum.DeathMatch)) != 0)
                        meleeWaves.Add(pt);
                }
                // Copies are appended after the scan, so the loop never sees them.
                if (!ownSupported && meleeWaves.Count > 0)
                {
                    foreach (var src in meleeWaves)
                    {
                        var fresh = new SpawnPatternCarrier.Pattern
                        {
                            Mode = GameModeEnum.Waves,
                            MinGangs = 0,
                            MaxGangs = 99,
                            SpawnOptions = src.SpawnOptions
                        };
                        patterns.Add(fresh);
                    }
                    WaampMod.Log.Msg($"Spawn patterns '{carrier.name}': added {meleeWaves.Count} Waves pattern(s) copied from Melee.");
                }
            }
        }

        // A spawn point with solid, non-actor geometry facing down within 1.5 m above it
        // is buried and must not be promoted to AI.
        static bool Buried(GBSpawnPoint p)
        {
            try
            {
                // Starting 0.1 m up keeps the floor the point stands on out of the cast.
                var pos = p.transform.position + Vector3.up * 0.1f;
                // The cast covers all layers and ignores triggers. A hit counts only if it is not
                // part of an Actor and its normal points mostly down (y < -0.5), which means a
                // ceiling.
                var hits = Physics.RaycastAll(pos, Vector3.up, 1.5f, ~0, QueryTriggerInteraction.Ignore);
                foreach (var h in hits)
                    if (h.collider != null && h.collider.GetComponentInParent<Il2CppFemur.Actor>() == null && h.normal.y < -0.5f)
                        return true;
            }
            catch { }
            // Points whose raycast throws are treated as not buried.
            return false;
        }

        // When the map has no AI spawn points, player and start points that are not
        // buried get the AI type; when it has no Respawn points, they all get Respawn.
        // A map with AI points listed in the map-waves setting keeps its own setup.
        static void FixSpawnPoints(out bool own, out Vector3 centre)
        {
            var points = AllPoints();
            WaampMod.V("Spawn points before: " + Summary(points));

            var players = points.Where(p => (p._spawnPointType & (GBSpawnPoint.SpawnPointTypes.Player | GBSpawnPoint.SpawnPointTypes.Start)) != 0).ToList();
            // The centre is the mean position of Player/Start points, or the origin when there are
            // none. Example: points at x=0 and x=10 give x=5.
            centre = players.Count > 0
                ? players.Aggregate(Vector3.zero, (s, p) => s + p.transform.position) / players.Count
                : Vector3.zero;

            bool hasAI = points.Any(p => (p._spawnPointType & GBSpawnPoint.SpawnPointTypes.AI) != 0);
            // The map keeps its own setup only if it already has AI points and is named in the
            // map-waves setting. In that case no flags are changed.
            own = hasAI && MapState.InList(WaampMod.UseMapWaves.Value, MapState.CurrentMap);
            if (own || !WaampMod.AddSpawnFlags.Value)
                return;

            bool hasRespawn = points.Any(p => (p._spawnPointType & GBSpawnPoint.SpawnPointTypes.Respawn) != 0);

            var buried = players.Where(Buried).ToList();
            // Example: with 4 points and 1 buried, 3 get AI. With all 4 buried, the list is
            // emptied and all 4 get AI.
            if (buried.Count == players.Count) buried.Clear(); // every floor buried: give up on filtering
            foreach (var p in buried)
                WaampMod.V($"Spawn point '{p.gameObject.name}' at {p.transform.position} is under the floor; not used for enemies.");

            foreach (var p in players)
            {
                var t = p._spawnPointType;
                if (!hasAI && !buried.Contains(p)) t |= GBSpawnPoint.SpawnPointTypes.AI;
                // Respawn is added to buried points as well.
                if (!hasRespawn) t |= GBSpawnPoint.SpawnPointTypes.Respawn;
                p._spawnPointType = t;
            }
            WaampMod.V("Spawn points after:  " + Summary(points));
        }

        // Reports whether there is navmesh within 25 m of the spawn centre. Gaps are a
        // map editing job, so we report instead of trying to repair.
        static bool CheckNavMesh(Vector3 centre)
        {
            // A 25 m search radius. When there were no player points, this samples around the
            // origin.
            if (NavMesh.SamplePosition(centre, out var hit, 25f, NavMesh.AllAreas))
            {
                WaampMod.V($"Navmesh found {Vector3.Distance(centre, hit.position):0.0} m from the spawn centre.");
                return true;
            }
            WaampMod.V("No navmesh near the spawns (fine; drop-in only needs solid floor).");
            return false;
        }
    }
}
