/*
 * Check the map preparation done when a Waves round starts: mode-gated objects and melee spawn
 * patterns are widened to include Waves, and open player points gain AI and Respawn flags. They
 * also check that escalations are held back and that only verbose logging prints the spawn dump.
 * Each test builds its level inside the Start callback, so preparation sees the finished level
 * before the Waves object initializes. Rounds the mod does not run, and maps with their own setup,
 * are expected to be left as built.
 */
using System.Linq;
using Il2CppGB.Core.Loading;
using Il2CppGB.Game.Escalation;
using Il2CppGB.Game.Tool;
using Il2CppGB.Gamemodes;
using Il2CppGB.Networking.Components.Server;
using Il2CppGB.Networking.Utils.Spawn;
using UnityEngine;
using UnityEngine.AI;
using Xunit;
using SP = Il2CppGB.Networking.Utils.Spawn.GBSpawnPoint.SpawnPointTypes;

namespace WAAMP.Tests
{
    public class MapPrepTests : GameTest
    {
        /// <summary>
        /// Builds a gate that needs the given mode and switches the given object, so the object's
        /// active state shows whether the gate opened.
        /// </summary>
        static GamemodeEnabled Gated(GameModeEnum mode, GameObject gated)
        {
            var ge = new GameObject("Gate").AddComponent<GamemodeEnabled>();
            ge._neededMode = mode;
            ge._bothSides = new[] { gated };
            return ge;
        }

        [Fact]
        public void ModeGatedObjectsAreWidenedToWaves()
        {
            GamemodeEnabled awake = null, later = null, deathMatch = null;
            DisableByGamemode disable = null;
            var crates = new GameObject[3];
            Game.Start("vents", () =>
            {
                Game.Flat();
                // The crates start inactive, so a true activeSelf afterwards can only come from
                // preparation.
                for (int i = 0; i < 3; i++) { crates[i] = new GameObject("Crates"); crates[i].SetActive(false); }
                awake = Gated(GameModeEnum.Normal, crates[0]);
                later = Gated(GameModeEnum.Normal, crates[1]);
                deathMatch = Gated(GameModeEnum.DeathMatch, crates[2]);
                disable = new GameObject("Disable").AddComponent<DisableByGamemode>();
                // ActiveModes is a flags value, so widening Normal gives Normal | Waves; the
                // DeathMatch-only gate has no Normal and keeps its mode.
                disable.ActiveModes = GameModeEnum.Normal;
                // This gate is widened by its own Awake during the build. The gate named later
                // never gets Awake and is widened at round start, which is the only one whose
                // crate is switched on.
                awake.Awake();
                disable.Start();
            });
            Assert.Equal(GameModeEnum.Normal | GameModeEnum.Waves, awake._neededMode);
            Assert.Equal(GameModeEnum.Normal | GameModeEnum.Waves, disable.ActiveModes);
            Assert.Equal(GameModeEnum.Normal | GameModeEnum.Waves, later._neededMode);
            Assert.Equal(GameModeEnum.DeathMatch, deathMatch._neededMode);
            // only the objects widened at round start are switched on here
            Assert.Equal(new[] { false, true, false }, crates.Select(c => c.activeSelf));
        }

        [Fact]
        public void OfficialOrDisabledRoundLeavesTheMapAlone()
        {
            // One case per condition: subway with the mod on, and vents with the mod off. Both
            // must leave the gate at Normal and the point at Player.
            foreach (var (map, enabled) in new[] { ("subway", true), ("vents", false) })
            {
                WaampMod.Enabled.Value = enabled;
                GamemodeEnabled ge = null;
                GBSpawnPoint p = null;
                Game.Start(map, () => { Game.Flat(); p = Game.Point(Vector3.zero, SP.Player); ge = Gated(GameModeEnum.Normal, new GameObject()); ge.Awake(); });
                Assert.Equal(GameModeEnum.Normal, ge._neededMode);
                Assert.Equal(SP.Player, p._spawnPointType);
            }
        }

        [Fact]
        public void SpawnPatternsGetAWavesCopyOfMelee()
        {
            SpawnPatternCarrier melee = null, own = null;
            Game.Start("vents", () =>
            {
                Game.Flat();
                melee = new GameObject("Melee").AddComponent<SpawnPatternCarrier>();
                // Only the first pattern includes Normal, so only it is copied. The copy is
                // appended third, with mode Waves, gangs 0 to 99, and the very same SpawnOptions
                // list.
                melee._options.Add(new SpawnPatternCarrier.Pattern { Mode = GameModeEnum.Normal | GameModeEnum.DeathMatch, MinGangs = 2, MaxGangs = 4, SpawnOptions = new() { 3 } });
                melee._options.Add(new SpawnPatternCarrier.Pattern { Mode = GameModeEnum.Football });
                new GameObject("Server").AddComponent<GBServerSpawnManager>()._spawnInfo = melee;
                own = new GameObject("Own").AddComponent<SpawnPatternCarrier>();
                own._options.Add(new SpawnPatternCarrier.Pattern { Mode = GameModeEnum.Waves });
                own._options.Add(new SpawnPatternCarrier.Pattern { Mode = GameModeEnum.Normal });
                // The scene's own pattern already lists Waves, so it must stay at two entries.
                Game.Loader._sceneData = new SceneData { SpawnPattern = own };
            });
            Assert.Equal(3, melee._options.Count);
            var copy = melee._options[2];
            Assert.Equal((GameModeEnum.Waves, 0, 99), (copy.Mode, copy.MinGangs, copy.MaxGangs));
            Assert.Same(melee._options[0].SpawnOptions, copy.SpawnOptions);
            Assert.Equal(2, own._options.Count);
        }

        [Fact]
        public void PlayerPointsGetAiAndRespawnUnlessBuried()
        {
            GBSpawnPoint open = null, buried = null;
            Game.Start("vents", () =>
            {
                // The ceiling box is centred at y 1.5 with height 1, so its underside is 1 m above
                // the start point at x 5. The navmesh area lies 10 m off in z.
                Game.Box("Floor", new Vector3(0, -0.5f, 0), new Vector3(40, 1, 40));
                open = Game.Point(new Vector3(-2, 0, 0), SP.Player);
                buried = Game.Point(new Vector3(5, 0, 0), SP.Start);
                Game.Box("Ceiling", new Vector3(5, 1.5f, 0), new Vector3(2, 1, 2));
                NavMesh.Areas.Add(new Bounds(new Vector3(0, 0, 10), new Vector3(4, 0.2f, 4)));
            });
            // The open point gains AI and Respawn; the covered one gains only Respawn.
            Assert.Equal(SP.Player | SP.AI | SP.Respawn, open._spawnPointType);
            Assert.Equal(SP.Start | SP.Respawn, buried._spawnPointType);
            Assert.Contains("Navmesh found", Game.Log);
        }

        [Fact]
        public void EveryPointBuriedMeansNoFilter()
        {
            GBSpawnPoint p = null;
            // The only point sits under a unit box centred 1 m up, so every point is covered. With
            // no point left open, it still gets AI, and the log reports no navmesh near the
            // spawns.
            Game.Start("vents", () => { p = Game.Point(Vector3.zero, SP.Player | SP.Respawn); Game.Box("Ceiling", Vector3.up, Vector3.one); });
            Assert.Equal(SP.Player | SP.Respawn | SP.AI, p._spawnPointType);
            Assert.Contains("No navmesh near the spawns", Game.Log);
        }

        [Fact]
        public void OwnSetupMapOrFlagsOffKeepsItsPoints()
        {
            // aquarium brings its own AI point, and vents runs with AddSpawnFlags off; in both
            // cases the player point must keep exactly Player.
            foreach (var (map, flags) in new[] { ("aquarium", true), ("vents", false) })
            {
                WaampMod.AddSpawnFlags.Value = flags;
                GBSpawnPoint p = null;
                Game.Start(map, () => { p = Game.Point(Vector3.zero, SP.Player); if (flags) Game.Point(Vector3.one, SP.AI); });
                Assert.Equal(SP.Player, p._spawnPointType);
            }
            Assert.Contains("'aquarium' has its own enemy spawn points", Game.Log);
        }

        [Fact]
        public void EscalationsStopOnlyInWaampRounds()
        {
            var em = new GameObject("Escalations").AddComponent<EscalationManager>();
            // Kept across scene loads so the same manager is checked over two rounds.
            UnityEngine.Object.DontDestroyOnLoad(em);
            Game.Start("trawler");
            Assert.False(em.IsAllowedEscalation());
            Assert.False(em.CanEscalate);
            // Turning DisableEscalations off allows escalation at once, with no new round.
            WaampMod.DisableEscalations.Value = false;
            Assert.True(em.IsAllowedEscalation());
            WaampMod.DisableEscalations.Value = true;
            // With the option back on, a round on incinerator is expected to leave CanEscalate
            // true.
            Game.Start("incinerator");
            Assert.True(em.CanEscalate);
        }

        [Fact]
        public void VerboseLogOnlyWhenAsked()
        {
            Game.Start("vents");
            Assert.Contains("Spawn points before:", Game.Log);
            Game.Reset();
            // Reset set Verbose back to true, so it is switched off after the reset.
            WaampMod.Verbose.Value = false;
            Game.Start("vents");
            Assert.DoesNotContain("Spawn points before:", Game.Log);
            // The round banner is logged even with verbose logging off.
            Assert.Contains("WAAM Waves round on 'vents'", Game.Log);
        }
    }
}
