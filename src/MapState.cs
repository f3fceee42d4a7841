/*
 * Tracks which map and game mode the current round uses and decides whether it counts as a WAAMP
 * round: Waves mode, on a map that is neither native to Waves nor excluded. Scene names are
 * normalised and matched loosely against Known, and OnSceneKey sets CurrentMap or, on a lobby,
 * menu or frontend scene, clears the round. ExtendTracker reads the live map registry into Known
 * and NativeWaves and widens Normal maps to allow Waves, recording them in Added. Resolve can only
 * match names already in Known, so later matches depend on the tracker having been read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppGB.Gamemodes;

namespace WAAMP
{
    // Per-round state: the current map and mode, and which maps play Waves natively
    // or had it added. The known names seed the scene-name resolver.
    static class MapState
    {
        /// <summary>
        /// Candidate names for Resolve, stored normalised; ExtendTracker adds every registry map
        /// name to it.
        /// </summary>
        public static readonly HashSet<string> Known = new HashSet<string>
        {
            "roof", "rooftop", "grind", "incinerator", "subway",
            "billboard", "aquarium", "blimp", "buoy", "chute", "chutes", "containers",
            "crane", "elevators", "girders", "gondola", "lighthouse", "ring", "towers",
            "train", "trawler", "trucks", "vents", "wheel", "alley"
        };

        // Maps that ship with Waves; extended from the live map registry.
        public static readonly HashSet<string> NativeWaves = new HashSet<string>
        {
            "roof", "rooftop", "grind", "incinerator", "subway"
        };
        /// <summary>
        /// Normalised names of maps that got Waves from ExtendTracker; IsNative and ExtendTracker
        /// check it so these maps are not counted as native.
        /// </summary>
        public static readonly HashSet<string> Added = new HashSet<string>();

        /// <summary>
        /// Null means the mode is not known yet; OnSceneKey resets it to null on a lobby, menu or
        /// frontend scene.
        /// </summary>
        public static GameModeEnum? Mode;
        public static string CurrentMap;

        public static bool IsWavesMode => Mode.HasValue && (Mode.Value & GameModeEnum.Waves) != 0;
        /// <summary>
        /// True only when the mod is enabled, the mode includes Waves, a map is known, and that map
        /// is neither native nor excluded.
        /// </summary>
        public static bool IsWaampRound => WaampMod.Enabled != null && WaampMod.Enabled.Value
                                           && IsWavesMode && CurrentMap != null
                                           && !IsNative(CurrentMap) && !IsExcluded(CurrentMap);

        // ---------- name helpers ----------

        public static string Norm(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new System.Text.StringBuilder(s.Length);
            // Keeps only letters and digits after lowercasing, so "Roof-Top 2" becomes "rooftop2".
            foreach (char c in s.ToLowerInvariant()) if (char.IsLetterOrDigit(c)) sb.Append(c);
            return sb.ToString();
        }

        public static bool Same(string a, string b)
        {
            if (a == b) return true;
            // Containment counts as a match only when both names have at least 3 characters, so
            // "roof" matches "rooftop" but a 2-character fragment matches nothing.
            if (a.Length < 3 || b.Length < 3) return false;
            return a.Contains(b) || b.Contains(a);
        }

        public static bool IsNative(string map)
        {
            string n = Norm(map);
            // A map counts as native only when it matches a NativeWaves name and its normalised
            // name is not in Added.
            return NativeWaves.Any(x => Same(n, x)) && !Added.Contains(n);
        }

        public static bool IsExcluded(string map)
        {
            string n = Norm(map);
            var list = (WaampMod.ExcludedMaps?.Value ?? "").Split(',').Select(Norm).Where(x => x.Length > 0);
            return list.Any(x => Same(n, x));
        }

        public static bool InList(string csv, string map)
        {
            if (string.IsNullOrEmpty(map)) return false;
            // Only the list entries are normalised here, so map should already be normalised, as a
            // CurrentMap from Resolve is.
            return (csv ?? "").Split(',').Select(Norm).Where(x => x.Length > 0)
                              .Any(x => Same(x, map));
        }

        public static string Resolve(string sceneKey)
        {
            string k = Norm(sceneKey);
            if (k.Length == 0) return null;
            string best = null;
            // The longest matching name wins: the key "chutes" matches both "chute" and "chutes"
            // and resolves to "chutes".
            foreach (string h in Known)
                if (Same(k, h) && (best == null || h.Length > best.Length)) best = h;
            return best;
        }

        public static void OnSceneKey(string key, string source)
        {
            string k = Norm(key);
            // These scenes are checked before Resolve, so a lobby, menu or frontend key always
            // ends the round even if it loosely matches a map name.
            if (k.Contains("lobby") || k.Contains("menu") || k.Contains("frontend"))
            {
                if (CurrentMap != null) WaampMod.V($"Left '{CurrentMap}' ({source} '{key}').");
                CurrentMap = null; Mode = null;
                WavesTemplate.NewRound(); SpawnDirector.NewRound(); return;
            }
            string map = Resolve(key);
            if (map == null) return;
            if (map != CurrentMap)
            {
                // A real map change — scenes come and go, so only clear on a different
                // map, never when the same one reloads.
                WavesTemplate.NewRound(); SpawnDirector.NewRound();
            }
            CurrentMap = map;
            WaampMod.V($"Map '{map}' (from {source} '{key}'). Mode={Mode?.ToString() ?? "?"}, WAAMP round={IsWaampRound}");
        }

        // Correct a level announced before our components existed.
        public static void RefreshFromScenes()
        {
            try
            {
                // The first loaded scene whose name resolves sets CurrentMap; Mode is left as it
                // is.
                for (int s = 0; s < UnityEngine.SceneManagement.SceneManager.sceneCount; s++)
                {
                    string m = Resolve(UnityEngine.SceneManagement.SceneManager.GetSceneAt(s).name);
                    if (m != null) { CurrentMap = m; return; }
                }
            }
            catch (Exception e) { WaampMod.Log.Warning("Scene scan failed: " + e.Message); }
        }

        static readonly HashSet<IntPtr> _extendedTrackers = new HashSet<IntPtr>();

        // Adds Waves to the locally allowed modes of every map that allows Normal and is
        // not excluded, once per tracker, and records the maps that already have Waves.
        public static void ExtendTracker(Il2CppGB.Gamemodes.GameModeMapTracker tracker)
        {
            // HashSet.Add returns false for a tracker pointer seen before, so each tracker is
            // extended only once.
            if (tracker == null || !_extendedTrackers.Add(tracker.Pointer)) return;
            var maps = tracker.AvailableMaps;
            if (maps == null) return;
            var addedNames = new List<string>();
            var nativeNames = new List<string>();
            var skippedNames = new List<string>();
            for (int i = 0; i < maps.Count; i++)
            {
                var m = maps[i];
                if (m == null) continue;
                string name = m.MapName ?? "";
                string n = Norm(name);
                if (n.Length == 0) continue;
                Known.Add(n);
                GameModeEnum allowed = m.AllowedModesLocal;
                if ((allowed & GameModeEnum.Waves) != 0)
                {
                    // A map that already allows Waves is recorded as native, unless its Waves came
                    // from an earlier pass of ExtendTracker.
                    if (!Added.Contains(n)) { NativeWaves.Add(n); nativeNames.Add(name); }
                    continue;
                }
                if (!WaampMod.Enabled.Value) continue;
                if ((allowed & GameModeEnum.Normal) == 0 || IsExcluded(name))
                { skippedNames.Add($"{name}({allowed})"); continue; }
                // Changes only the local allowed modes, after the map passed the Normal and
                // exclusion checks.
                m.AllowedModesLocal = allowed | GameModeEnum.Waves;
                Added.Add(n);
                addedNames.Add(name);
            }
            // Receives the registry names as written, not their normalised forms.
            try { WavesTemplate.Preload(nativeNames); }
            catch (Exception e) { WaampMod.Log.Warning("Preload: " + e.Message); }
            WaampMod.Log.Msg($"Map registry: {maps.Count} maps. Official Waves: [{string.Join(", ", nativeNames)}]. " +
                             $"Added to Waves: [{string.Join(", ", addedNames)}].");
            if (skippedNames.Count > 0)
                WaampMod.V("Not added: [" + string.Join(", ", skippedNames) + "]");
        }
    }
}
