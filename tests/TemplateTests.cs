/*
 * Checks which WavesData the loader ends up with for a map. The official waves maps roof and grind
 * keep their own data. A generic map such as vents gets grind's data and a log line saying so. A
 * map with its own waves keeps them unless ForceTemplate is on. Official waves loaded through the
 * map tracker are captured and logged within about a second.
 */
using Il2CppGB.Core.Loading;
using Il2CppGB.Game.Data;
using Il2CppGB.Gamemodes;
using Xunit;

namespace WAAMP.Tests
{
    public class TemplateTests : GameTest
    {
        /// <summary>
        /// Each round gets a fresh WavesData named after data and set as the scene's data. It is
        /// returned so Assert.Same can tell whose instance the loader kept.
        /// </summary>
        static WavesData Play(string map, string data)
        {
            var own = new WavesData { name = data };
            Game.Start(map, () => { Game.Flat(); Game.Loader._sceneData = new SceneData { WavesData = own }; });
            return own;
        }

        [Fact]
        public void OfficialWavesBecomeTheTemplateOfWaampRounds()
        {
            var roof = Play("roof", "roof waves");
            Assert.Same(roof, Game.Loader.WavesData);
            var grind = Play("grind", "grind waves");
            Assert.Same(grind, Game.Loader.WavesData);
            Play("vents", "generic");
            Assert.Same(grind, Game.Loader.WavesData);    // TemplateMap = grind
            Assert.Contains("'vents' uses the waves of 'grind'", Game.Log);
        }

        [Fact]
        public void OwnWavesMapKeepsItsDataUnlessForced()
        {
            var grind = Play("grind", "grind waves");
            Assert.Same(grind, Game.Loader.WavesData);
            var own = Play("aquarium", "aquarium waves");
            Assert.Same(own, Game.Loader.WavesData);
            // With ForceTemplate on, even aquarium's own data is replaced by grind's.
            WaampMod.ForceTemplate.Value = true;
            Play("aquarium", "aquarium waves");
            Assert.Same(grind, Game.Loader.WavesData);
        }

        [Fact]
        public void LoadedOfficialWavesArePickedUpAheadOfPlay()
        {
            // Foundry is listed as allowed in Waves before the maps are queried. The WavesData
            // named Foundry_Waves is then created and 1.1 s of frames run; the log is expected to
            // name the map in lower case.
            var t = new GameModeMapTracker();
            t.AvailableMaps.Add(new MapInfo { MapName = "Foundry", AllowedModesLocal = GameModeEnum.Waves });
            t.GetMapsFor(GameModeEnum.Waves);
            new WavesData { name = "Foundry_Waves" };
            Game.Frames(1.1f);
            Assert.Contains("Waves template captured from 'foundry' (Foundry_Waves)", Game.Log);
        }
    }
}
