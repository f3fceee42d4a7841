/*
 * Installs Harmony hooks into the game through the one Harmony instance given to Install, and
 * counts each hook as installed or failed. The hooks pass game events into MapState (mode, scene
 * and current map), MapPrep (round preparation and widening of components gated by game mode),
 * WavesTemplate (capturing or replacing waves data), SpawnDirector (steering) and TeamPick.
 * Install must run first, because both Patch overloads use the stored _harmony. TeamPick adds its
 * own hooks through Hook while Install is running, so those hooks also appear in the logged
 * totals.
 */
using System;
using System.Reflection;
using Il2CppGB.Game;
using Il2CppGB.Game.Data;
using Il2CppGB.Game.Escalation;
using Il2CppGB.Game.Tool;
using Il2CppGB.Gamemodes;
using Il2CppGB.Core.Loading;
using Il2CppGB.Platform.Lobby;
using Il2CppGB.UI;
using Il2CppFemur;
using UnityEngine;

namespace WAAMP
{
    internal static partial class Patches
    {
        // re-applies the steering right after the game's AI writes its own direction
        static void DirectionCheckPostfix(Il2CppFemur.ControlHandeler_Computer __instance)
        {
            // Returns before touching the native object when this isn't a WAAMP round or the
            // wrapper is null. The cast to object makes the null test a plain reference comparison
            // that bypasses any overloaded == on the type.
            if (!MapState.IsWaampRound || (object)__instance == null) return;
            try
            {
                // The postfix can also run for instances whose native class is not exactly
                // ControlHandeler_Computer, so only exact matches are steered.
                if (!IsComputer(__instance.Pointer)) return;
                var actor = __instance.actor;
                if (actor != null) SpawnDirector.Steer(actor);
            }
            catch (Exception e)
            {
                // Only the first exception is logged, and _hookError is never reset, so a hook
                // that keeps throwing writes a single warning for the session.
                if (!_hookError) { _hookError = true; WaampMod.Log.Warning("Direction hook: " + e.Message); }
            }
        }

        /// <summary>
        /// Native class pointer for ControlHandeler_Computer. It is IntPtr.Zero until IsComputer
        /// first runs.
        /// </summary>
        static IntPtr _computerClass;

        /// <summary>
        /// Compares the native object's own class with ControlHandeler_Computer's, whose class
        /// pointer is looked up once. A subclass or any other handler does not match.
        /// </summary>
        static bool IsComputer(IntPtr ptr)
        {
            // The lookup runs only on the first call, and later calls reuse the stored pointer.
            if (_computerClass == IntPtr.Zero)
                _computerClass = Il2CppInterop.Runtime.Il2CppClassPointerStore<ControlHandeler_Computer>.NativeClassPtr;
            return ptr != IntPtr.Zero && Il2CppInterop.Runtime.IL2CPP.il2cpp_object_get_class(ptr) == _computerClass;
        }

        /// <summary>
        /// Set by the first exception in DirectionCheckPostfix, which silences that hook's later
        /// warnings.
        /// </summary>
        static bool _hookError;

        /// <summary>
        /// Both Patch overloads rely on this being assigned by Install before they are called.
        /// </summary>
        static HarmonyLib.Harmony _harmony;
        /// <summary>
        /// Every Patch call adds to one of these, and Install reports both totals at the end.
        /// </summary>
        static int _ok, _fail;

        /// <summary>
        /// Each Patch call catches and counts its own failure, so one missing or broken target
        /// doesn't stop the hooks after it.
        /// </summary>
        internal static void Install(HarmonyLib.Harmony harmony)
        {
            _harmony = harmony;

            // The prefix runs before GetMapsFor builds its result, so MapState can extend the
            // tracker's registry first.
            Patch(typeof(GameModeMapTracker), "GetMapsFor", prefix: nameof(TrackerPrefix));

            Patch(typeof(GameManagerNew), "SetupGameMode", prefix: nameof(SetupGameModePrefix));
            Patch(typeof(MenuHandlerGamemodes), "OnStartGame", prefix: nameof(StartGamePrefix));
            Patch(typeof(Il2CppGB.Core.Loading.SceneLoader), "LoadScene", prefix: nameof(LoadScenePrefix));

            // Finds the WavesData getter by scanning every instance method, public or not, whose
            // name ends in get_WavesData, returns WavesData and takes no parameters. Every match
            // gets the same postfix, so an explicitly implemented getter with a qualified name is
            // hooked as well.
            foreach (var m in typeof(SceneLoader).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                if (m.Name.EndsWith("get_WavesData") && m.ReturnType == typeof(WavesData) && m.GetParameters().Length == 0)
                    Patch(m, postfix: nameof(WavesDataPostfix));

            Patch(typeof(GameMode_Waves), "Init", prefix: nameof(WavesInitPrefix), postfix: nameof(WavesInitPostfix));

            // Both lifecycle entry points of each component share one prefix, so widening runs on
            // whichever of them the game calls.
            Patch(typeof(GamemodeEnabled), "Awake", prefix: nameof(GamemodeEnabledPrefix));
            Patch(typeof(GamemodeEnabled), "OnModeChange", prefix: nameof(GamemodeEnabledPrefix));
            Patch(typeof(DisableByGamemode), "Start", prefix: nameof(DisableByGamemodePrefix));
            Patch(typeof(DisableByGamemode), "OnEnable", prefix: nameof(DisableByGamemodePrefix));

            Patch(typeof(EscalationManager), "IsAllowedEscalation", prefix: nameof(EscalationPrefix));
            // CanEscalate is a property, so AccessTools resolves its getter and it goes to the
            // MethodBase overload. It shares EscalationPrefix with IsAllowedEscalation because
            // both return bool.
            Patch(HarmonyLib.AccessTools.PropertyGetter(typeof(EscalationManager), "CanEscalate"), prefix: nameof(EscalationPrefix));

            // Read only at start-up, so changing DirectionHook afterwards neither adds nor removes
            // the hook.
            if (WaampMod.DirectionHook.Value)
                Patch(typeof(ControlHandeler_Computer), "DirectionCheck", postfix: nameof(DirectionCheckPostfix));

            TeamPick.Install();

            WaampMod.Log.Msg($"Patches: {_ok} installed, {_fail} failed.");
        }

        /// <summary>
        /// Resolves the method by name. A lookup exception is swallowed and treated like a missing
        /// target: counted in _fail and logged as a warning.
        /// </summary>
        static void Patch(Type t, string method, string prefix = null, string postfix = null)
        {
            MethodBase target = null;
            try { target = HarmonyLib.AccessTools.Method(t, method); } catch { }
            if (target == null) { _fail++; WaampMod.Log.Warning($"Patch target not found: {t.Name}.{method}"); return; }
            Patch(target, prefix, postfix);
        }

        /// <summary>
        /// prefix and postfix are names of static methods on Patches, and a null name leaves that
        /// side unpatched. Any exception from Harmony counts as a failure instead of escaping
        /// Install.
        /// </summary>
        static void Patch(MethodBase target, string prefix = null, string postfix = null)
        {
            try
            {
                _harmony.Patch(target,
                    prefix != null ? new HarmonyLib.HarmonyMethod(typeof(Patches), prefix) : null,
                    postfix != null ? new HarmonyLib.HarmonyMethod(typeof(Patches), postfix) : null);
                _ok++;
            }
            catch (Exception e) { _fail++; WaampMod.Log.Warning($"Patch failed: {target?.DeclaringType?.Name}.{target?.Name}: {e.Message}"); }
        }

        /// <summary>
        /// A failure to extend the map registry is logged, and the game's own GetMapsFor still
        /// runs.
        /// </summary>
        static void TrackerPrefix(GameModeMapTracker __instance)
        {
            try { MapState.ExtendTracker(__instance); }
            catch (Exception e) { WaampMod.Log.Warning("Map registry patch failed: " + e.Message); }
        }

        /// <summary>
        /// Harmony binds gameModeType to the original's argument by name, so the mode is recorded
        /// before the game sets it up.
        /// </summary>
        static void SetupGameModePrefix(GameModeEnum gameModeType)
        {
            MapState.Mode = gameModeType;
            WaampMod.V($"Game mode: {gameModeType}");
        }

        /// <summary>
        /// Records the lobby's selected mode when the game starts. It warns if Waves is starting
        /// with no captured template yet. Any exception is swallowed so OnStartGame still runs.
        /// </summary>
        static void StartGamePrefix(MenuHandlerGamemodes __instance)
        {
            try
            {
                MapState.Mode = __instance.CurrentGamemode;
                if (MapState.IsWavesMode && !WavesTemplate.Available)
                    WaampMod.Log.Warning("No waves template yet: the first Waves map this session should be Roof, Grind, Incinerator or Subway.");
            }
            catch { }
        }

        /// <summary>
        /// MapState gets the scene key, tagged with its source, before the load happens.
        /// </summary>
        static void LoadScenePrefix(string key)
        {
            MapState.OnSceneKey(key, "LoadScene");

            // a full scene load (map transition, save game) is a fresh round
            if (MapState.IsWaampRound) MapPrep.NewRound();
        }

        /// <summary>
        /// On a native map the getter's result is captured as that map's template and returned
        /// unchanged. On a WAAMP round the result is swapped through ref __result for
        /// WavesTemplate.ForRound. Anything else, or any non-Waves mode, is left untouched.
        /// </summary>
        static void WavesDataPostfix(ref WavesData __result)
        {
            try
            {
                if (!MapState.IsWavesMode || MapState.CurrentMap == null) return;
                if (MapState.IsNative(MapState.CurrentMap))
                    WavesTemplate.Capture(__result, MapState.CurrentMap);
                else if (MapState.IsWaampRound)
                    __result = WavesTemplate.ForRound(__result);
            }
            catch (Exception e) { WaampMod.Log.Warning("WavesData patch: " + e.Message); }
        }

        /// <summary>
        /// Runs before the game's Waves Init. It forces the mode to WAVES, clears TeamPick's
        /// per-round colour cache and applies the team's gang ID so Init sees them. Map preparation
        /// happens only on WAAMP rounds.
        /// </summary>
        static void WavesInitPrefix()
        {
            MapState.Mode = GameModeEnum.WAVES;
            TeamPick.NewRound();
            TeamPick.ApplyToRound();
            if (MapState.CurrentMap == null)
                MapState.RefreshFromScenes(); // we may have started the Waves game from the vanilla map list
            if (MapState.IsWaampRound)
            {
                WaampMod.Log.Msg($"WAAM Waves round on '{MapState.CurrentMap}'.");
                MapPrep.Prepare();
            }
        }

        // The game's Init has run; whether this is a WAAMP round is logged for diagnostics.
        static void WavesInitPostfix()
        {
            WaampMod.V($"Waves round started on '{MapState.CurrentMap}'. WAAMP round={MapState.IsWaampRound}.");
        }

        /// <summary>
        /// Unlike DisableByGamemodePrefix, this passes true as Widen's second argument. Exceptions
        /// are swallowed so the component's own method still runs.
        /// </summary>
        static void GamemodeEnabledPrefix(GamemodeEnabled __instance)
        {
            if (!MapState.IsWaampRound || __instance == null) return;
            try { MapPrep.Widen(__instance, true); } catch { }
        }

        static void DisableByGamemodePrefix(DisableByGamemode __instance)
        {
            if (!MapState.IsWaampRound || __instance == null) return;
            try { MapPrep.Widen(__instance); } catch { }
        }

        /// <summary>
        /// Returning false skips the original and returns the false stored in __result. Escalation
        /// is therefore denied only on WAAMP rounds with DisableEscalations on, and otherwise the
        /// game decides.
        /// </summary>
        static bool EscalationPrefix(ref bool __result)
        {
            if (MapState.IsWaampRound && WaampMod.DisableEscalations.Value)
            {
                __result = false;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Lets other classes add hooks with the same lookup, counting and error handling. The
        /// prefix and postfix names must be Patches members.
        /// </summary>
        internal static void Hook(Type t, string method, string prefix = null, string postfix = null)
        {
            Patch(t, method, prefix, postfix);
        }

        /// <summary>
        /// Shared postfix for SetTeamSize and SetCurrentGameMode. Errors go only to the verbose
        /// log.
        /// </summary>
        internal static void TeamSizePostfix(MenuHandlerGamemodes __instance)
        {
            try { TeamPick.AfterTeamSize(__instance); }
            catch (Exception e) { WaampMod.V("[team] " + e.Message); }
        }

        /// <summary>
        /// Harmony binds player, old and newValue by parameter name, and only player and newValue
        /// are passed on.
        /// </summary>
        internal static void TeamChangePostfix(LocalBeastSetupTracker __instance, LocalPlayerInfomationCache player, int old, int newValue)
        {
            try { TeamPick.AfterTeamChange(__instance, player, newValue); }
            catch (Exception e) { WaampMod.V("[team] " + e.Message); }
        }

        /// <summary>
        /// Prefix and postfix around GameMode_Waves.InitBeast, so TeamPick records a beast's
        /// colours before the game initialises it and recolours it afterwards.
        /// </summary>
        internal static void WavesBeastPrefix(Il2CppGB.Networking.Objects.NetBeast pBeast)
        {
            TeamPick.BeforeInitBeast(pBeast);
        }

        internal static void WavesBeastPostfix(Il2CppGB.Networking.Objects.NetBeast pBeast)
        {
            TeamPick.AfterInitBeast(pBeast);
        }
    }
}
