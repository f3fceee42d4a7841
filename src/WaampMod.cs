/*
 * MelonLoader entry point. On start-up it creates the WAAM preferences category and its entries,
 * then calls Patches.Install and WavesTemplate.Init, in that order, because Install reads
 * DirectionHook and TeamColourPicker. Every frame it polls the waves-template preload. Only during
 * a WAAMP round does it run SpawnDirector's tick and steering, with steering re-applied in Update,
 * LateUpdate and FixedUpdate and doors pushed on the physics step. Other classes read settings
 * through the static entries and log through Log or V.
 */
using Il2CppGB.Gamemodes;
using MelonLoader;

namespace WAAMP
{
    public class WaampMod : MelonMod
    {
        /// <summary>
        /// Assigned the mod's LoggerInstance at start-up and null before that.
        /// </summary>
        internal static MelonLogger.Instance Log;

        /// <summary>
        /// Static so that patches and helpers can read settings without a mod instance. All of them
        /// are null until OnInitializeMelon creates them.
        /// </summary>
        internal static MelonPreferences_Entry<bool> Enabled;
        internal static MelonPreferences_Entry<string> ExcludedMaps;
        internal static MelonPreferences_Entry<string> TemplateMap;
        internal static MelonPreferences_Entry<bool> ForceTemplate;
        internal static MelonPreferences_Entry<string> UseMapWaves;
        internal static MelonPreferences_Entry<bool> AddSpawnFlags;
        internal static MelonPreferences_Entry<bool> DisableEscalations;
        internal static MelonPreferences_Entry<bool> Verbose;
        internal static MelonPreferences_Entry<bool> ChaseClosest;
        internal static MelonPreferences_Entry<string> AlwaysSteerMaps;
        internal static MelonPreferences_Entry<bool> DirectionHook;
        internal static MelonPreferences_Entry<bool> TeamColourPicker;
        internal static MelonPreferences_Entry<string> RespawnNearPlayerMaps;
        internal static MelonPreferences_Entry<string> LowDropMaps;

        /// <summary>
        /// Ranges for where an enemy drops in around a player on doorless maps: horizontal distance
        /// and height above, in metres.
        /// </summary>
        internal static MelonPreferences_Entry<float> ScatterMinRadius, ScatterMaxRadius, ScatterMinHeight, ScatterMaxHeight;

        public override void OnInitializeMelon()
        {
            // Assigned first so that warnings from Patches.Install below have a logger.
            Log = LoggerInstance;
            var cfg = MelonPreferences.CreateCategory("WAAM", "Waves Across All Maps (WAAM)");
            Enabled = cfg.CreateEntry("Enabled", true, "Enabled",
                "Add every Melee map to the Waves map list in local lobbies.");
            ExcludedMaps = cfg.CreateEntry("ExcludedMaps", "alley", "Excluded maps",
                "Comma-separated map ids never added to Waves (Alley is Football-only and is skipped anyway).");
            TemplateMap = cfg.CreateEntry("TemplateMap", "grind", "Template map",
                "Which official Waves map's waves (enemy types, costumes, wave text) the new maps copy: " +
                "roof, grind, incinerator or subway.");
            UseMapWaves = cfg.CreateEntry("UseMapWaves", "aquarium", "Maps with their own waves",
                "Melee maps that ship real waves data of their own (enemy types + costumes). Every other map " +
                "gets the official template's waves, because they only have the game's generic fallback " +
                "(no Tiny enemies, enemies copy player skins).");
            ForceTemplate = cfg.CreateEntry("ForceTemplate", false, "Force template",
                "Use the template even if a map turns out to ship its own (hidden) waves data.");
            AddSpawnFlags = cfg.CreateEntry("AddSpawnFlags", true, "Add AI spawn points",
                "On maps with no AI/respawn spawn points, let enemies and respawning players use the map's player spawn points.");
            DisableEscalations = cfg.CreateEntry("DisableEscalations", true, "Disable escalations on new Waves maps",
                "Stops map escalations (Trawler sinking, Aquarium octopus surges, birds, etc.) during WAAMP " +
                "Waves rounds. Official Waves maps are untouched.");
            ScatterMinRadius = cfg.CreateEntry("ScatterMinRadius", 0.75f, "Drop-in min distance",
                "Doorless maps: closest an enemy appears to the player it drops in on (horizontal, metres).");
            ScatterMaxRadius = cfg.CreateEntry("ScatterMaxRadius", 2.0f, "Drop-in max distance", "Furthest, horizontal metres.");
            ScatterMinHeight = cfg.CreateEntry("ScatterMinHeight", 2.0f, "Drop-in min height", "Metres above the player.");
            ScatterMaxHeight = cfg.CreateEntry("ScatterMaxHeight", 3.0f, "Drop-in max height", "Metres above the player.");
            ChaseClosest = cfg.CreateEntry("ChaseClosest", true, "Chase closest player",
                "On WAAMP maps, enemies off navmesh are steered toward the closest living player and never step off edges. " +
                "On navmesh the built-in pathfinding is used.");
            AlwaysSteerMaps = cfg.CreateEntry("AlwaysSteerMaps", "containers", "Always steer on",
                "Maps where WAAMP steers enemies even on navmesh (and keeps them on the container they're standing on).");
            TeamColourPicker = cfg.CreateEntry("TeamColourPicker", true, "Waves team colour",
                "In the Waves lobby, LB/RB picks the team colour (red, blue, green, yellow). Everyone is on that one team. " +
                "False = always red.");
            DirectionHook = cfg.CreateEntry("DirectionHook", true, "Direction hook",
                "Re-apply WAAMP's steering right after the game's AI writes its own direction, so they don't cancel out. " +
                "Set false if the game crashes on load.");
            RespawnNearPlayerMaps = cfg.CreateEntry("RespawnNearPlayerMaps", "train", "Respawn next to a teammate on",
                "Maps where a player who respawns mid-round is moved next to a living teammate (Train: the back " +
                "carriage breaks off). Ring is always included.");
            LowDropMaps = cfg.CreateEntry("LowDropMaps", "containers", "Short drop on",
                "Maps where enemies drop in only 1-1.5 m above the player (moving floors). Big enemies always use the short drop.");
            Verbose = cfg.CreateEntry("VerboseLog", false, "Verbose log",
                "Detailed log: spawn points, drop-in spots, steering and [stuck] reports. Turn on when reporting a problem.");
            // Must come after the entries are created, because Install reads their values.
            Patches.Install(HarmonyInstance);
            WavesTemplate.Init();
            Log.Msg("Loaded. Melee maps will appear in the Waves map list for local games.");
        }

        public override void OnUpdate()
        {
            // Runs every frame, before the round check, so the template preload advances even
            // outside WAAMP rounds.
            WavesTemplate.PollPreload();
            if (!MapState.IsWaampRound) return;
            // Only Tick is wrapped, so a Tick failure is logged and SteerAll still runs this
            // frame.
            try { SpawnDirector.Tick(); }
            catch (System.Exception e) { Log.Warning("Spawn tick: " + e.Message); }
            SpawnDirector.SteerAll();
        }
        /// <summary>
        /// LateUpdate runs after every Update, so steering is applied again over any direction
        /// written during Update.
        /// </summary>
        public override void OnLateUpdate()
        {
            if (MapState.IsWaampRound) SpawnDirector.SteerAll();
        }

        /// <summary>
        /// FixedUpdate can run zero or several times per frame, so doors and steering are handled
        /// on every physics step.
        /// </summary>
        public override void OnFixedUpdate()
        {
            if (!MapState.IsWaampRound) return;
            SpawnDirector.PushDoors();
            SpawnDirector.SteerAll();
        }

        /// <summary>
        /// Before Verbose exists, every message is logged; after that, only when VerboseLog is on.
        /// </summary>
        internal static void V(string msg) { if (Verbose == null || Verbose.Value) Log.Msg(msg); }
    }
}
