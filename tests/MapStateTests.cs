/*
 * Check MapState, which records the maps that registries list, decides whether the current round
 * is one the mod runs, and normalizes and compares map names. Each registry is a
 * GameModeMapTracker filled by hand. Asking it for Waves maps is what adds Normal maps to Waves
 * and records which maps had Waves to begin with.
 */
using System.Linq;
using Il2CppGB.Gamemodes;
using Xunit;

namespace WAAMP.Tests
{
    public class MapStateTests : GameTest
    {
        static GameModeMapTracker Registry(params (string name, GameModeEnum modes)[] maps)
        {
            // Each call builds a fresh tracker whose maps allow only the given modes.
            var t = new GameModeMapTracker();
            foreach (var (name, modes) in maps) t.AvailableMaps.Add(new MapInfo { MapName = name, AllowedModesLocal = modes });
            return t;
        }

        [Fact]
        public void WavesMapListGetsEveryNormalMapButExcludedOnes()
        {
            var t = Registry(("Roof", GameModeEnum.Normal | GameModeEnum.Waves), ("Vents", GameModeEnum.Normal),
                             ("Alley", GameModeEnum.Normal), ("Pitch", GameModeEnum.Football));
            var waves = t.GetMapsFor(GameModeEnum.Waves).Select(m => m.MapName).ToList();
            // Roof had Waves already and Vents gains it through Normal. Alley stays out as an
            // excluded map, and Pitch has no Normal mode.
            Assert.Equal(new[] { "Roof", "Vents" }, waves);
            Assert.True(MapState.IsNative("roof"));
            Assert.False(MapState.IsNative("vents"));
            // a later registry listing a map we gave Waves does not make it official
            Registry(("Vents", GameModeEnum.Normal | GameModeEnum.Waves)).GetMapsFor(GameModeEnum.Waves);
            Assert.False(MapState.IsNative("vents"));
        }

        [Fact]
        public void DisabledModOnlyRecordsMaps()
        {
            WaampMod.Enabled.Value = false;
            var t = Registry(("Quarry", GameModeEnum.Normal), ("Dome", GameModeEnum.Waves));
            Assert.Equal(new[] { "Dome" }, t.GetMapsFor(GameModeEnum.Waves).Select(m => m.MapName));
            // With the mod off, maps are still recorded, so a level scene name still resolves to
            // its map.
            Assert.Equal("quarry", MapState.Resolve("Level_Quarry"));
            Assert.True(MapState.IsNative("dome"));
        }

        [Fact]
        public void RoundTrackingDecidesWaampRounds()
        {
            Game.Start("Level_Vents_Night");
            // The scene name Level_Vents_Night is reduced to the map vents.
            Assert.Equal("vents", MapState.CurrentMap);
            Assert.True(MapState.IsWaampRound);
            // Loading a menu scene clears the current map and ends the round.
            Game.Loader.LoadScene("MainMenu");
            Assert.Null(MapState.CurrentMap);
            Assert.False(MapState.IsWaampRound);

            Game.Start("grind");
            Assert.False(MapState.IsWaampRound);          // official
            Game.Start("alley");
            Assert.False(MapState.IsWaampRound);          // excluded
            // Set up as DeathMatch and loaded directly, the round is not the mod's until the Waves
            // mode's own Init runs.
            Il2CppGB.Game.GameManagerNew.Instance.SetupGameMode(GameModeEnum.DeathMatch);
            Game.Loader.LoadScene("crane");
            Assert.False(MapState.IsWaampRound);
            new Il2CppGB.Game.GameMode_Waves().Init();
            Assert.Equal(GameModeEnum.WAVES, MapState.Mode); // Init says Waves whatever the menu did
            Assert.True(MapState.IsWaampRound);
        }

        [Fact]
        public void InitFindsTheMapInTheLoadedScenesWhenUnknown()
        {
            Game.Loader.LoadScene("Frontend");
            UnityEngine.SceneManagement.SceneManager.LoadScene("Girders_Level");
            // Frontend yields no map, so Init is expected to take the map from the Girders_Level
            // scene loaded after it.
            new Il2CppGB.Game.GameMode_Waves().Init();
            Assert.Equal("girders", MapState.CurrentMap);
            Assert.True(MapState.IsWaampRound);
        }

        [Fact]
        public void NameRules()
        {
            // Norm lowercases and drops underscores and spaces, and null gives an empty string.
            // Same holds for rooftopnight against roof but not for ab against abc.
            Assert.Equal("rooftop2", MapState.Norm("Roof_Top 2"));
            Assert.Equal("", MapState.Norm(null));
            Assert.True(MapState.Same("rooftopnight", "roof"));
            Assert.False(MapState.Same("ab", "abc"));
            Assert.Equal("rooftop", MapState.Resolve("Rooftop"));
            // A name of only underscores normalizes to nothing and resolves to null.
            Assert.Null(MapState.Resolve("__"));
            // InList splits on commas, trims spaces, matches regardless of case and skips blank
            // items; a null name never matches.
            Assert.True(MapState.InList("train, ,Ring", "ring"));
            Assert.False(MapState.InList(",", "ring"));
            Assert.False(MapState.InList("train", null));
        }
    }
}
