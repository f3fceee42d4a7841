/*
 * Turns the Waves lobby's team selector into a single team colour shared by every local player. In
 * a Waves lobby it raises the tracker's team limit to four, and any pick moves every player onto
 * that team. Team (0–3) sets GameMode_Waves.PLAYER_GANGID and, at each player beast's InitBeast,
 * that beast's colours, taken from the game's colour cache by finding red, blue, green or yellow
 * in a colour's name. Hooks exist only when TeamColourPicker is on at start-up. The round colour
 * is looked up once per round and cleared by NewRound, and _syncing stops SyncAll's own TeamChange
 * calls from re-triggering a sync.
 */
using System;
using Il2CppGB.Game;
using Il2CppGB.Gamemodes;
using Il2CppGB.Platform.Lobby;
using Il2CppGB.UI;
using UnityEngine;

namespace WAAMP
{
    internal static class TeamPick
    {
        /// <summary>
        /// Chosen team, kept in 0..3 and also used as an index into TeamWords. Team 0 keeps the
        /// game's default gang and colours.
        /// </summary>
        internal static int Team;

        /// <summary>
        /// True while SyncAll invokes TeamChange, so the postfix those calls trigger returns at
        /// once instead of syncing again.
        /// </summary>
        static bool _syncing;
        /// <summary>
        /// Counts calls to Log; only the first 40 messages are written for the session.
        /// </summary>
        static int _logs;

        internal static void Install()
        {
            // With the option off at start-up, none of these hooks are installed.
            if (!WaampMod.TeamColourPicker.Value) return;
            Patches.Hook(typeof(MenuHandlerGamemodes), "SetTeamSize", null, nameof(Patches.TeamSizePostfix));
            Patches.Hook(typeof(MenuHandlerGamemodes), "SetCurrentGameMode", null, nameof(Patches.TeamSizePostfix));
            Patches.Hook(typeof(LocalBeastSetupTracker), "TeamChange", null, nameof(Patches.TeamChangePostfix));
            Patches.Hook(typeof(GameMode_Waves), "InitBeast", nameof(Patches.WavesBeastPrefix), nameof(Patches.WavesBeastPostfix));
        }

        static void Log(string msg) { if (_logs++ < 40) WaampMod.V("[team] " + msg); }

        /// <summary>
        /// WAVES is tested as a flag bit, so any mode with that bit set counts. A null handler or
        /// an exception counts as not Waves.
        /// </summary>
        static bool LobbyIsWaves(MenuHandlerGamemodes m)
        {
            try { return m != null && (m.CurrentGamemode & GameModeEnum.WAVES) != 0; }
            catch { return false; }
        }

        /// <summary>
        /// After a team-size or mode change in a Waves lobby, this re-applies Team's gang ID and
        /// raises MaxTeam to at least 4. It then moves every player onto Team. For example, MaxTeam
        /// 1 becomes 4, while 4 or more is left as it is.
        /// </summary>
        internal static void AfterTeamSize(MenuHandlerGamemodes m)
        {
            if (!LobbyIsWaves(m)) return;
            var tracker = UnityEngine.Object.FindObjectOfType<LocalBeastSetupTracker>();
            if (tracker == null) { Log("lobby is Waves but no beast tracker found"); return; }
            SetGang(Team);
            int was = tracker.MaxTeam;
            if (was < 4)
            {
                tracker.MaxTeam = 4;
                Log($"Waves lobby: team selector on (max teams {was} -> 4), team {Team}.");
            }
            SyncAll(tracker, Team);
        }

        internal static void AfterTeamChange(LocalBeastSetupTracker tracker, LocalPlayerInfomationCache player,
            int newValue)
        {
            if (_syncing) return;
            if (!LobbyIsWaves(UnityEngine.Object.FindObjectOfType<MenuHandlerGamemodes>())) return;
            // MaxTeam below 4 means the selector hasn't been widened yet, so the change is treated
            // as the game resetting the player and ignored.
            if (tracker.MaxTeam < 4)
            {
                Log($"ignored game reset of player {player?.PlayerID} to team {newValue}; keeping team {Team}.");
                return;
            }
            // Clamping keeps TeamWords[Team] in range; for example, newValue 5 becomes 3 and -1
            // becomes 0.
            Team = Mathf.Clamp(newValue, 0, 3);
            SetGang(Team);
            Log($"player {player?.PlayerID} picked team {Team}; moving everyone onto it.");
            SyncAll(tracker, Team);
        }

        /// <summary>
        /// Reaches each player through the indexer's get_Item and calls TeamChange by reflection,
        /// after writing _teamIndex and passing the old index. This lets the game's own team-change
        /// handling run for every move. Players already on the team are skipped.
        /// </summary>
        static void SyncAll(LocalBeastSetupTracker tracker, int team)
        {
            // Cleared in finally, so an exception can't leave later team changes being ignored.
            _syncing = true;
            try
            {
                var getter = HarmonyLib.AccessTools.Method(typeof(LocalBeastSetupTracker), "get_Item");
                var set = HarmonyLib.AccessTools.Method(typeof(LocalBeastSetupTracker), "TeamChange");
                for (int i = 0; i < tracker.TotalPlayers; i++)
                {
                    LocalPlayerInfomationCache info = null;
                    // A failed or null lookup skips only that player.
                    try { info = getter?.Invoke(tracker, new object[] { i }) as LocalPlayerInfomationCache; } catch { }
                    if (info == null || info.TeamIndex == team) continue;
                    int old = info.TeamIndex;
                    info._teamIndex = team;
                    set?.Invoke(tracker, new object[] { info, old, team });
                }
            }
            catch (Exception e) { Log("sync failed: " + e.Message); }
            finally { _syncing = false; }
        }

        /// <summary>
        /// The game's original PLAYER_GANGID, read on the first SetGang call; -1 means not read
        /// yet.
        /// </summary>
        static int _defaultGang = -1;

        /// <summary>
        /// The game's own player gang is kept on the first call, and team 0 puts it back.
        /// </summary>
        static void SetGang(int team)
        {
            try
            {
                if (_defaultGang < 0) _defaultGang = GameMode_Waves.PLAYER_GANGID;
                // For example, team 2 sets the gang ID to 2, and team 0 restores the saved
                // original.
                GameMode_Waves.PLAYER_GANGID = team == 0 ? _defaultGang : team;
            }
            catch (Exception e) { Log("gang change failed: " + e.Message); }
        }

        internal static void ApplyToRound() { SetGang(Team); }

        /// <summary>
        /// Indexed by Team. Each word is searched for in the lowercased localisation code of a
        /// colour.
        /// </summary>
        static readonly string[] TeamWords = { "red", "blue", "green", "yellow" };
        /// <summary>
        /// Colours for this round: null until the first player beast is recoloured, then reused for
        /// every later one.
        /// </summary>
        static Color? _roundPrimary, _roundCostume;
        /// <summary>
        /// Each player beast's primary and costume colours before InitBeast, keyed by native
        /// pointer and cleared by NewRound.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<IntPtr, (Color, Color)> _before = new System.Collections.Generic.Dictionary<IntPtr, (Color, Color)>();
        /// <summary>
        /// Once set, the colour table is never dumped again this session.
        /// </summary>
        static bool _tableLogged;

        /// <summary>
        /// Called from the Waves Init prefix, so every round looks up the team colour afresh.
        /// </summary>
        internal static void NewRound() { _roundPrimary = null; _roundCostume = null; _before.Clear(); }

        static bool IsPlayer(Il2CppGB.Networking.Objects.NetBeast b)
        {
            try { return b != null && b.playerType == Il2CppCoreNet.Objects.NetPlayer.PlayerType.PLAYER; }
            catch { return false; }
        }

        internal static void BeforeInitBeast(Il2CppGB.Networking.Objects.NetBeast b)
        {
            if (!WaampMod.TeamColourPicker.Value || !IsPlayer(b)) return;
            try { _before[b.Pointer] = (b.PrimaryColor, b.CostumeColor); } catch { }
        }

        internal static void AfterInitBeast(Il2CppGB.Networking.Objects.NetBeast b)
        {
            try
            {
                // Non-player beasts are only checked. An enemy sharing PLAYER_GANGID, which
                // SetGang may have changed to the team number, is warned about and left as it is.
                if (!IsPlayer(b))
                {
                    if (b != null && b.GangId == GameMode_Waves.PLAYER_GANGID)
                        WaampMod.Log.Warning($"[team] an enemy is on the players' gang ({b.GangId}).");
                    return;
                }
                // With the option off or Team 0, players keep the colours the game gave them.
                if (!WaampMod.TeamColourPicker.Value || Team == 0) return;
                _before.TryGetValue(b.Pointer, out _);
                if (!_roundPrimary.HasValue)
                {
                    // Find the team's colour in the game's own colour cache.
                    if (!TeamColour(Team, out var p, out var c)) { Log($"no colour found for team {Team}; staying red."); return; }
                    _roundPrimary = p;
                    _roundCostume = c;
                }
                var currentPrimary = b.PrimaryColor;
                b.PrimaryColor = _roundPrimary.Value;
                b.CostumeColor = _roundCostume.Value;
                Log($"player {b.ControllerId} gang {b.GangId}: team {Team}, Waves set {Rgb(currentPrimary)}, now {Rgb(_roundPrimary.Value)}.");
                // The gang record is recoloured as well, so its colours match the players' new
                // ones.
                var gang = Il2CppGB.Networking.Utils.GBNetUtils.GetGangByID(b.GangId, false);
                if (gang != null) { gang.GangColor = _roundPrimary.Value; gang.CostumeColor = _roundCostume.Value; }
                else Log($"gang {b.GangId} not found to recolour.");
            }
            catch (Exception e) { Log("recolour failed: " + e.Message); }
        }

        /// <summary>
        /// Walks every colour-cache index and takes the first entry whose lowercased localisation
        /// code contains TeamWords[team]. Null entries are skipped, and a missing code becomes
        /// empty, so it never matches. Returns false with default colours when nothing matches.
        /// </summary>
        static bool TeamColour(int team, out Color primary, out Color costume)
        {
            costume = primary = default;
            try
            {
                int n = Il2CppGB.Data.ColorCacheHandler.TotalColoursAvailable;
                var dump = new System.Text.StringBuilder();
                int found = -1;
                for (int i = 0; i < n; i++)
                {
                    var name = "";
                    try { name = Il2CppGB.Data.ColorCacheHandler.GetColourLocCode(i) ?? ""; } catch { }
                    var e = Il2CppGB.Data.ColorCacheHandler.GetColourAtIndex(i);
                    if (e == null) continue;
                    if (!_tableLogged) dump.Append($" [{i}] {name} {Rgb(e.PlayerColour)}");
                    if (found < 0 && name.ToLowerInvariant().Contains(TeamWords[team])) { found = i; primary = e.PlayerColour; costume = e.CostumeColour; }
                }
                // Log the full colour table once.
                if (!_tableLogged) { _tableLogged = true; Log("colour table:" + dump); }
                if (found >= 0) Log($"team {team} ({TeamWords[team]}) = colour {found} {Rgb(primary)}.");
                return found >= 0;
            }
            catch (Exception e) { Log("colour table failed: " + e.Message); return false; }
        }

        /// <summary>
        /// Formats each channel to two decimals and leaves alpha out.
        /// </summary>
        static string Rgb(Color c) => $"({c.r:0.00},{c.g:0.00},{c.b:0.00})";
    }
}
