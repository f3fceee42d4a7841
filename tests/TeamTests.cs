/*
 * Checks that a team picked in the lobby carries into a Waves round. Picking team 2 should give
 * the player gang 2 and the green entry's player and costume colours, and gang 2 should take the
 * same colours. Moving back to team 0 should restore the game's player gang id and the player's
 * own red.
 */
using Il2CppGB.Data;
using Il2CppGB.Game;
using Il2CppGB.Gamemodes;
using Il2CppGB.Networking.Objects;
using Il2CppGB.Platform.Lobby;
using UnityEngine;
using Xunit;

namespace WAAMP.Tests
{
    public class TeamTests : GameTest
    {
        /// <summary>
        /// These are the player and costume colours of the green cache entry.
        /// </summary>
        static readonly Color Green = new Color(0, 1, 0), Dark = new Color(0, 0.5f, 0);

        /// <summary>
        /// Starts a vents round with gangs 1 to 3. It returns the player's beast after InitBeast
        /// and hands back gang 2 through the out parameter.
        /// </summary>
        static NetBeast Round(out NetGang gang)
        {
            NetGang g = null;
            var waves = Game.Start("vents", () =>
            {
                Game.Flat();
                for (int i = 1; i <= 3; i++) { var n = new GameObject("Gang").AddComponent<NetGang>(); n.GangId = i; if (i == 2) g = n; }
            });
            var beast = Game.Body("Player", Vector3.zero, false).GetComponent<NetBeast>();
            // Red is set before InitBeast, so the asserts can tell whether the team colours
            // replaced it.
            beast.PrimaryColor = new Color(1, 0, 0);
            waves.InitBeast(beast);
            gang = g;
            return beast;
        }

        [Fact]
        public void PickedTeamSetsThePlayersGangAndColour()
        {
            // Clearing the cache and the player list leaves only the entries added here, in a
            // known order.
            ColorCacheHandler.Colours.Clear();
            ColorCacheHandler.Colours.Add(new ColourEntry { LocCode = "COL_RED", PlayerColour = new Color(1, 0, 0) });
            ColorCacheHandler.Colours.Add(new ColourEntry { LocCode = "COL_Green", PlayerColour = Green, CostumeColour = Dark });
            Game.Lobby._players.Clear();
            Game.Lobby._players.Add(new LocalPlayerInfomationCache { PlayerID = 0 });
            Game.Lobby._players.Add(new LocalPlayerInfomationCache { PlayerID = 1 });
            Game.Menu.SetCurrentGameMode(GameModeEnum.Waves);
            // The game's player gang id is read before any team change, for comparison after
            // reverting to team 0.
            int gameGang = GameMode_Waves.PLAYER_GANGID;

            // Moves a player from team 0 to team 2. The following assertion reads the team index
            // through Lobby[1].
            Game.Lobby.TeamChange(Game.Lobby[0], 0, 2);
            Assert.Equal(2, Game.Lobby[1].TeamIndex);
            var beast = Round(out var gang);
            Assert.Equal((2, Green, Dark), (beast.GangId, beast.PrimaryColor, beast.CostumeColor));
            Assert.Equal((Green, Dark), (gang.GangColor, gang.CostumeColor));

            Game.Lobby.TeamChange(Game.Lobby[0], 2, 0);
            beast = Round(out _);
            Assert.Equal((gameGang, new Color(1, 0, 0)), (beast.GangId, beast.PrimaryColor));
        }
    }
}
