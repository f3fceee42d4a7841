using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppGB.Game.Data;
using UnityEngine;

namespace WAAMP
{
    // The waves data of the official Waves maps, kept as templates for the maps we gave Waves.
    // Captured when an official map's data is read, or picked up ahead of play from what the
    // game has loaded.
    static class WavesTemplate
    {
        /// <summary>
        /// Keyed by normalized map name (see MapState.Norm), in capture order.
        /// </summary>
        static readonly List<KeyValuePair<string, WavesData>> _kept = new List<KeyValuePair<string, WavesData>>();
        static readonly HashSet<string> _pending = new HashSet<string>();
        static string _templateMap;
        static float _nextPoll;
        static bool _roundLogged, _noneWarned;

        public static bool Available => _kept.Count > 0;

        public static void Init()
        {
            _templateMap = MapState.Norm(WaampMod.TemplateMap.Value);
        }

        public static void NewRound() { _roundLogged = false; }

        public static void Capture(WavesData data, string map)
        {
            if (data == null) return;
            string n = MapState.Norm(map);
            // "roof" and "rooftop" are one map, so a kept template and a pending map are found
            // with Same.
            _pending.RemoveWhere(p => MapState.Same(p, n));
            int i = _kept.FindIndex(k => MapState.Same(k.Key, n));
            if (i >= 0) { _kept[i] = new KeyValuePair<string, WavesData>(_kept[i].Key, data); return; }
            _kept.Add(new KeyValuePair<string, WavesData>(n, data));
            WaampMod.Log.Msg($"Waves template captured from '{map}' ({data.name}).");
        }

        public static WavesData ForRound(WavesData original)
        {
            string map = MapState.CurrentMap;
            // A map with waves data of its own keeps it, unless the template is forced.
            if (original != null && MapState.InList(WaampMod.UseMapWaves.Value, map) && !WaampMod.ForceTemplate.Value)
            {
                Once($"'{map}' uses its own waves data ({original.name}).");
                return original;
            }
            if (!Available)
            {
                if (!_noneWarned) { _noneWarned = true; WaampMod.Log.Warning($"No waves template for '{map}'; the game's own waves data is used."); }
                return original;
            }
            var pick = _kept.FirstOrDefault(k => MapState.Same(k.Key, _templateMap));
            if (pick.Value == null) pick = _kept[0];
            Once($"'{map}' uses the waves of '{pick.Key}' ({pick.Value.name}).");
            return pick.Value;
        }

        static void Once(string msg)
        {
            if (_roundLogged) return;
            _roundLogged = true;
            WaampMod.Log.Msg(msg);
        }

        public static void Preload(List<string> nativeNames)
        {
            foreach (var name in nativeNames)
            {
                string n = MapState.Norm(name);
                if (n.Length > 0 && !_kept.Any(k => MapState.Same(k.Key, n))) _pending.Add(n);
            }
        }

        public static void PollPreload()
        {
            if (_pending.Count == 0 || Time.time < _nextPoll) return;
            _nextPoll = Time.time + 1f;
            try
            {
                foreach (var data in Resources.FindObjectsOfTypeAll<WavesData>())
                {
                    // "roof" resolves to "rooftop", so the pending map is matched with Same.
                    string map = data != null ? MapState.Resolve(data.name) : null;
                    string wanted = map == null ? null : _pending.FirstOrDefault(p => MapState.Same(p, map));
                    if (wanted != null) Capture(data, wanted);
                }
            }
            catch (Exception e) { WaampMod.Log.Warning("Template preload: " + e.Message); }
        }
    }
}
