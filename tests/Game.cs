// The loader's and the game's part for the tests: one mod loaded as the loader loads it, the
// game's menu objects, and a small level per round.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Il2Cpp;
using Il2CppFemur;
using Il2CppGB.Core;
using Il2CppGB.Core.Loading;
using Il2CppGB.Game;
using Il2CppGB.Gamemodes;
using Il2CppGB.Networking.Components.Server;
using Il2CppGB.Networking.Objects;
using Il2CppGB.Networking.Utils.Spawn;
using Il2CppGB.Platform.Lobby;
using Il2CppGB.UI;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using SP = Il2CppGB.Networking.Utils.Spawn.GBSpawnPoint.SpawnPointTypes;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace WAAMP.Tests
{
    /// <summary>
    /// Every test class derives from this, so each test starts with the options back at their
    /// loaded values and an empty captured log. Parallel runs are turned off at assembly level, so
    /// tests take turns over the shared static state in Game.
    /// </summary>
    public abstract class GameTest
    {
        protected GameTest() => Game.Reset();
    }

    /// <summary>
    /// Holds one loaded mod and one set of menu objects for the whole run. The static constructor
    /// runs once, so per-test state is cleared only by Reset and by Start.
    /// </summary>
    static class Game
    {
        public static MelonMod Mod;
        public static string LoadLog;
        public static MenuHandlerGamemodes Menu;
        public static LocalBeastSetupTracker Lobby;
        public static SceneLoader Loader;
        /// <summary>
        /// Captures all console output, which is where Log and LoadLog read their text. It is never
        /// replaced; Reset only empties it.
        /// </summary>
        static readonly StringWriter _out = new StringWriter();
        /// <summary>
        /// Each option entry paired with its value just after load, so Reset can put back whatever
        /// a test changed.
        /// </summary>
        static (object entry, object value)[] _defaults;

        static Game()
        {
            Directory.CreateDirectory("UserData");
            // The config is written before the mod initializes, so the mod loads VerboseLog and
            // TemplateMap from this file. These are the two values LoadTests expects from the file
            // rather than from defaults.
            File.WriteAllText(MelonPreferences.FilePath, "[WAAM]\nVerboseLog = true\nTemplateMap = \"grind\"\n");
            // Output is redirected before initialization so the load messages are captured.
            Console.SetOut(_out);
            var info = Assembly.Load("WAAMP").GetCustomAttribute<MelonInfoAttribute>();
            // The mod is created from its MelonInfo type and given a logger and a Harmony instance
            // before OnInitializeMelon runs, as the loader does.
            Mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            Mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            Mod.HarmonyInstance = new HarmonyLib.Harmony(info.Name);
            Mod.OnInitializeMelon();
            // Snapshot taken right after initialization; tests read later output through Log,
            // which Reset empties.
            LoadLog = _out.ToString();
            _defaults = MelonPreferences.GetCategory("WAAM").Entries.Select(e => ((object)e, ValueOf(e).GetValue(e))).ToArray();

            SceneManager.LoadScene("Menu");
            var menu = new GameObject("Menu");
            // The menu object survives scene loads, so the menu, lobby, game manager and scene
            // loader stay the same instances for every Start.
            UnityEngine.Object.DontDestroyOnLoad(menu);
            Menu = menu.AddComponent<MenuHandlerGamemodes>();
            Lobby = menu.AddComponent<LocalBeastSetupTracker>();
            GameManagerNew.Instance = menu.AddComponent<GameManagerNew>();
            MonoSingleton<Global>.Instance = menu.AddComponent<Global>();
            Loader = MonoSingleton<Global>.Instance.SceneLoader = menu.AddComponent<SceneLoader>();
        }

        /// <summary>
        /// Looks up Value on the entry's runtime type, so entries of any value type are read and
        /// written the same way.
        /// </summary>
        static PropertyInfo ValueOf(object entry) => entry.GetType().GetProperty("Value");

        // Options back to the loaded values, and an empty log.
        public static void Reset()
        {
            foreach (var (e, v) in _defaults) ValueOf(e).SetValue(e, v);
            // Clears the builder in place, so the console keeps writing to the same writer.
            _out.GetStringBuilder().Clear();
        }

        public static string Log => _out.ToString();

        public static void Frames(float seconds, Action each = null)
        {
            // The frame count is seconds divided by the fixed step, rounded. For example, if the
            // step were 0.02 s, Frames(0.1f) would run 5 frames.
            for (int i = 0; i < Math.Round(seconds / Time.fixedDeltaTime); i++)
            {
                Time.time += Time.fixedDeltaTime; Time.frameCount++;
                // The order in each frame is Update, the caller's action, FixedUpdate, one physics
                // step, then LateUpdate. So the action sees state after Update and before physics
                // moves anything.
                Mod.OnUpdate(); each?.Invoke(); Mod.OnFixedUpdate(); Physics.Simulate(Time.fixedDeltaTime); Mod.OnLateUpdate();
            }
        }

        // A Waves round (or mode) on the map: the lobby starts it, the level loads and is built
        // (by default a floor and two player spawn points), the mode objects wake and Waves starts.
        public static GameMode_Waves Start(string map, Action level = null, GameModeEnum mode = GameModeEnum.Waves)
        {
            // A fixed seed makes the round's random choices repeat from run to run.
            UnityEngine.Random.InitState(7);
            // Follows the order a lobby start takes: the menu picks the mode and starts the game,
            // the manager sets the mode, then the loader loads the map.
            Menu.SetCurrentGameMode(mode);
            Menu.OnStartGame();
            GameManagerNew.Instance.SetupGameMode(mode);
            Loader.LoadScene(map);
            Time.frameCount++;
            // Spawn points and scene data left from an earlier Start are dropped before the new
            // level is built, so each round sees only its own.
            GBServerSpawnManager._spawnPoints.Clear();
            Loader._sceneData = null;
            (level ?? Flat)();
            // The Waves object is created after the level is built and is made the active mode
            // before Init runs.
            var waves = new GameObject("Waves").AddComponent<GameMode_Waves>();
            GameManagerNew.Instance.ActiveGameMode = waves;
            waves.Init();
            return waves;
        }

        public static void Flat()
        {
            // The box centre is at y -0.5 and its height is 1, so the floor top is at y 0. The two
            // player start points stand 4 m apart on either side of the origin.
            Box("Floor", new Vector3(0, -0.5f, 0), new Vector3(40, 1, 40));
            Point(new Vector3(-2, 0, 0), SP.Player | SP.Start);
            Point(new Vector3(2, 0, 0), SP.Player | SP.Start);
        }

        public static Collider Box(string name, Vector3 at, Vector3 size)
        {
            var box = new GameObject(name).AddComponent<Collider>();
            box.transform.position = at; box.size = size;
            return box;
        }

        public static T Point<T>(Vector3 at, SP type) where T : GBSpawnPoint, new()
        {
            var p = new GameObject("Spawn " + type).AddComponent<T>();
            p.transform.position = at; p._spawnPointType = type;
            // Points are placed in the scene and also added to the spawn manager's list, which
            // Start clears for each round.
            GBServerSpawnManager._spawnPoints.Add(p);
            return p;
        }
        public static GBSpawnPoint Point(Vector3 at, SP type) => Point<GBSpawnPoint>(at, type);

        // A body standing at feet, hips 1 m up.
        public static Actor Body(string name, Vector3 feet, bool ai)
        {
            var root = new GameObject(name);
            root.transform.position = feet;
            // Hips sit 1 m above the root, so Hips returns feet plus one up until something moves
            // the body.
            var hips = new GameObject("Hips"); hips.transform.parent = root.transform; hips.transform.localPosition = Vector3.up;
            var actor = root.AddComponent<Actor>();
            actor.IsAI = ai;
            actor.bodyHandeler = root.AddComponent<BodyHandeler>();
            actor.bodyHandeler.Hips = hips.AddComponent<BodyPart>();
            actor.bodyHandeler.Hips.PartRigidbody = hips.AddComponent<Rigidbody>();
            // AI bodies get a computer control handler linked both ways; player bodies get a
            // NetBeast instead.
            if (ai) { var c = root.AddComponent<ControlHandeler_Computer>(); c.actor = actor; actor.controlHandeler = c; }
            else root.AddComponent<NetBeast>();
            return actor;
        }

        public static Actor Enemy(GameMode_Waves waves, Vector3 feet)
        {
            var e = Body("Enemy", feet, true);
            // Adds the body to the round's AI actor list.
            waves._aiActors.Add(e);
            return e;
        }

        /// <summary>
        /// The hips rigidbody position, which is the point every spawn assertion measures.
        /// </summary>
        public static Vector3 Hips(Actor a) => a.bodyHandeler.Hips.PartRigidbody.position;
    }
}
