// The host's part, which the loader and the game do for real: the loader loads WAAMP, and the
// game (its stand-in) plays a few seconds of one local Waves round on the map asked for.
// Usage: dotnet run --project example -- [map]   (options: UserData/MelonPreferences.cfg)
using System;
using System.Linq;
using System.Reflection;
using Il2Cpp;
using Il2CppFemur;
using Il2CppGB.Core;
using Il2CppGB.Core.Loading;
using Il2CppGB.Data;
using Il2CppGB.Game;
using Il2CppGB.Game.Data;
using Il2CppGB.Game.Escalation;
using Il2CppGB.Game.Tool;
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

// Loads the WAAMP assembly, creates the mod that its MelonInfo attribute names, builds a menu, a
// lobby, a level and a Waves round around that mod, and prints where the enemies and players ended
// up. Each simulated step goes through Frames, which advances Time and calls the mod's hooks
// around the game callback and Physics.Simulate. State passes through statics that must be filled
// before they are read: the spawn-point list, the colour table, and the game manager and Global
// instances. The menu object survives loader.LoadScene(map) through DontDestroyOnLoad, and
// everything built after that call belongs to the map's scene.
string map = args.Length > 0 ? args[0] : "containers";

// The loader: the mod named by the assembly's MelonInfo, created and started.
var info = Assembly.Load("WAAMP").GetCustomAttribute<MelonInfoAttribute>();
// SystemType is the type passed to MelonInfo in AssemblyInfo, and CreateInstance needs that type
// to have a public parameterless constructor.
var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
mod.LoggerInstance = new MelonLogger.Instance(info.Name);
mod.HarmonyInstance = new HarmonyLib.Harmony(info.Name);
// Logger and Harmony are assigned before OnInitializeMelon, so they already exist if
// initialisation uses them.
mod.OnInitializeMelon();
void Frames(float seconds, Action game = null)
{
    // Runs seconds / fixedDeltaTime steps, and a partial step counts as a whole one: 1 s at 0.02 s
    // gives 50 steps, and 0.05 s gives 3.
    for (int i = 0; i < seconds / Time.fixedDeltaTime; i++)
    {
        Time.time += Time.fixedDeltaTime; Time.frameCount++;
        // The game callback runs between the mod's OnUpdate and OnFixedUpdate, and
        // Physics.Simulate runs after both, so a velocity set in either update moves the body in
        // the same step and OnLateUpdate sees the new position.
        mod.OnUpdate(); game?.Invoke(); mod.OnFixedUpdate(); Physics.Simulate(Time.fixedDeltaTime); mod.OnLateUpdate();
    }
}

// The game's menu: the map registry, the colour table, a Waves lobby with two players.
SceneManager.LoadScene("Menu");
string[] official = { "roof", "grind", "incinerator", "subway" };
var registry = new GameModeMapTracker();
// Each WavesData made here is never stored by this code, but the interop registry keeps it, so
// Resources.FindObjectsOfTypeAll finds it during level setup. Loading a scene destroys only
// GameObjects and their components, so these objects survive it.
foreach (var m in official) { new WavesData { name = m }; registry.AvailableMaps.Add(new MapInfo { MapName = m, AllowedModesLocal = GameModeEnum.Normal | GameModeEnum.Waves }); }
foreach (var m in new[] { "aquarium", "chute", "containers", "ring", "train", map }.Except(official).Distinct())
    registry.AvailableMaps.Add(new MapInfo { MapName = m, AllowedModesLocal = GameModeEnum.Normal | GameModeEnum.DeathMatch });
registry.AvailableMaps.Add(new MapInfo { MapName = "alley", AllowedModesLocal = GameModeEnum.Football });
Console.WriteLine("Waves maps: " + string.Join(", ", registry.GetMapsFor(GameModeEnum.Waves).Select(m => m.MapName)));
Frames(1f);
foreach (var (code, c) in new[] { ("COL_RED", new Color(1, 0, 0)), ("COL_BLUE", new Color(0, 0, 1)), ("COL_GREEN", new Color(0, 1, 0)), ("COL_YELLOW", new Color(1, 1, 0)) })
    ColorCacheHandler.Colours.Add(new ColourEntry { LocCode = code, PlayerColour = c, CostumeColour = c });
var menuObject = new GameObject("Menu");
// Without this call, loader.LoadScene(map) would destroy the menu object together with the lobby,
// the singletons and the SceneLoader itself.
UnityEngine.Object.DontDestroyOnLoad(menuObject);
var menu = menuObject.AddComponent<MenuHandlerGamemodes>();
var lobby = menuObject.AddComponent<LocalBeastSetupTracker>();
// AddComponent calls no Awake here, so the singleton instances are assigned by hand.
GameManagerNew.Instance = menuObject.AddComponent<GameManagerNew>();
MonoSingleton<Global>.Instance = menuObject.AddComponent<Global>();
var loader = MonoSingleton<Global>.Instance.SceneLoader = menuObject.AddComponent<SceneLoader>();
lobby._players.Add(new LocalPlayerInfomationCache { PlayerID = 0 });
lobby._players.Add(new LocalPlayerInfomationCache { PlayerID = 1 });
menu.SetCurrentGameMode(GameModeEnum.Waves);
menu.SetTeamSize(2);
lobby.TeamChange(lobby[0], 0, 2);
menu.OnStartGame();
GameManagerNew.Instance.SetupGameMode(GameModeEnum.Waves);

// The level: a 20 m floor, two player spawn points, the spawn pattern, a Normal-only object.
loader.LoadScene(map);
// A 20 by 20 m box, one metre thick and centred half a metre down, so its top face is at y = 0,
// where the feet are placed.
Box("Floor", new Vector3(0, -0.5f, 0), new Vector3(20, 1, 20));
// The spawn-point list is static and keeps its entries across scene loads, so it is emptied before
// this level's points are added.
GBServerSpawnManager._spawnPoints.Clear();
Point(new Vector3(-2, 0, 0), SP.Player | SP.Start); Point(new Vector3(2, 0, 0), SP.Player | SP.Start);
// These points carry Enemy (16), not AI (2), so the AI query below does not pick them up.
if (map == "chute") { Point(new Vector3(0, 0, 9), SP.Enemy); Point(new Vector3(0, 0, -9), SP.Enemy); }
var server = new GameObject("Server").AddComponent<GBServerSpawnManager>();
server._spawnInfo = new GameObject("Pattern").AddComponent<SpawnPatternCarrier>();
server._spawnInfo._options.Add(new SpawnPatternCarrier.Pattern { Mode = GameModeEnum.Normal, MinGangs = 2, MaxGangs = 4, SpawnOptions = new() { 0, 1 } });
// Official maps find the WavesData made with the registry, and any other map gets a fresh one
// named after it, so WavesData is never null here.
loader._sceneData = new SceneData { SpawnPattern = server._spawnInfo, WavesData = Resources.FindObjectsOfTypeAll<WavesData>().FirstOrDefault(w => w.name == map) ?? new WavesData { name = map } };
var modeObject = new GameObject("Crates mode").AddComponent<GamemodeEnabled>();
modeObject._neededMode = GameModeEnum.Normal; modeObject._bothSides = new[] { new GameObject("Crates") };
for (int g = 1; g <= 4; g++) new GameObject("Gang " + g).AddComponent<NetGang>().GangId = g;
modeObject.Awake();

// The round: Waves starts, its waves data is read, the players' beasts and a few enemies come in.
var waves = new GameObject("Waves").AddComponent<GameMode_Waves>();
GameManagerNew.Instance.ActiveGameMode = waves;
waves.Init();
Console.WriteLine($"Round waves data: {loader.WavesData?.name}; crates needed mode: {modeObject._neededMode}.");
var players = new[] { Body("Player 0", new Vector3(-2, 0, 0), false), Body("Player 1", new Vector3(2, 0, 0), false) };
// A new NetBeast has playerType PLAYER, the enum's first value, so the InitBeast shown in the game
// classes sets its GangId to PLAYER_GANGID, which is 1 by default.
foreach (var p in players) { var beast = p.gameObject.AddComponent<NetBeast>(); waves.InitBeast(beast); }
// No point made here has the AI flag, so DefaultIfEmpty gives one point at (0, 0, 5) and all three
// enemies start there.
var aiPoints = GBServerSpawnManager._spawnPoints.Where(p => (p._spawnPointType & SP.AI) != 0).Select(p => p.transform.position).DefaultIfEmpty(new Vector3(0, 0, 5)).ToList();
for (int i = 0; i < 3; i++) waves._aiActors.Add(Body("Enemy " + i, aiPoints[i % aiPoints.Count], true));
Frames(4f, () => { foreach (var e in waves._aiActors) ((ControlHandeler_Computer)e.controlHandeler).DirectionCheck(); });

foreach (var e in waves._aiActors)
{
    var at = e.bodyHandeler.Hips.PartRigidbody.position;
    // Distances are measured hips to hips, one metre above the feet: an enemy still at (0, 1, 5)
    // is sqrt(2² + 5²) ≈ 5.4 m from either player.
    float near = players.Min(p => Vector3.Distance(p.bodyHandeler.Hips.PartRigidbody.position, at));
    Console.WriteLine($"{e.name}: at {at}, {near:0.0} m from the nearest player, direction {e.controlHandeler.direction}.");
}
foreach (var p in players) { var b = p.GetComponent<NetBeast>(); Console.WriteLine($"{p.name}: gang {b.GangId}, colour ({b.PrimaryColor.r}, {b.PrimaryColor.g}, {b.PrimaryColor.b})."); }
Console.WriteLine($"Escalation allowed: {new GameObject("Escalations").AddComponent<EscalationManager>().IsAllowedEscalation()}.");

static void Box(string name, Vector3 at, Vector3 size)
{
    var box = new GameObject(name).AddComponent<Collider>();
    box.transform.position = at; box.size = size;
}
static void Point(Vector3 at, SP type)
{
    var p = new GameObject("Spawn " + type).AddComponent<GBSpawnPoint>();
    p.transform.position = at; p._spawnPointType = type;
    GBServerSpawnManager._spawnPoints.Add(p);
}
static Actor Body(string name, Vector3 feet, bool ai)
{
    var root = new GameObject(name);
    root.transform.position = feet;
    // The parent is set before localPosition because the parent setter keeps the world position;
    // in the other order the hips would land at (0, 1, 0) instead of one metre above the feet.
    var hips = new GameObject("Hips"); hips.transform.parent = root.transform; hips.transform.localPosition = Vector3.up;
    var actor = root.AddComponent<Actor>();
    actor.IsAI = ai;
    actor.bodyHandeler = root.AddComponent<BodyHandeler>();
    actor.bodyHandeler.Hips = hips.AddComponent<BodyPart>();
    actor.bodyHandeler.Hips.PartRigidbody = hips.AddComponent<Rigidbody>();
    if (ai) { var c = root.AddComponent<ControlHandeler_Computer>(); c.actor = actor; c.aiDirection = Vector3.forward; actor.controlHandeler = c; }
    return actor;
}
