/*
 * Drive whole rounds frame by frame to check where bodies are placed. Enemies should drop in near
 * a player at a height set by the map and the player, avoiding kill volumes and riding moving
 * platforms. Chute enemies should enter at a door point and be pushed out, and respawned players
 * should join a teammate or leave a door spot only onto safe floor. They also check that ring
 * enemy points move onto the ring, that spawn circles open and grow, and that a watchdog warns
 * when no enemy appears. Positions are read at the hips, and ground distance ignores height.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Il2CppFemur;
using Il2CppGB.Game;
using Il2CppGB.Networking.Utils.Spawn;
using UnityEngine;
using Xunit;
using SP = Il2CppGB.Networking.Utils.Spawn.GBSpawnPoint.SpawnPointTypes;

namespace WAAMP.Tests
{
    public class SpawnTests : GameTest
    {
        /// <summary>
        /// Distance in x and z only, so drop height does not count.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b) => Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));

        [Fact]
        public void EnemyDropsInNearAPlayer()
        {
            var waves = Game.Start("vents");
            var player = Game.Body("Player", Vector3.zero, false);
            var e = Game.Enemy(waves, new Vector3(15, 0, 15));
            Game.Frames(0.1f);
            var at = Game.Hips(e);
            // Expected to land between 0.75 m and about 2 m across from the player, and 2 to 3 m
            // above the player's hips.
            Assert.InRange(Flat(at, Game.Hips(player)), 0.75f, 2.001f);
            Assert.InRange(at.y - Game.Hips(player).y, 2f, 3f);
        }

        [Fact]
        public void DropInAvoidsKillVolumesAndStaysOnTheMovingPlatform()
        {
            var waves = Game.Start("vents", () =>
            {
                Game.Flat();
                // The lava spans x 0.5 to 20.5 over the whole floor. With the player at the
                // origin, every enemy must land on the other side, below x -0.65.
                var kill = Game.Box("Lava", new Vector3(10.5f, 0.5f, 0), new Vector3(20, 1, 40));
                kill.isTrigger = true; kill.gameObject.AddComponent<KillVolume>();
            });
            Game.Body("Player", Vector3.zero, false);
            var enemies = Enumerable.Range(0, 4).Select(i => Game.Enemy(waves, new Vector3(-15, 0, i))).ToList();
            Game.Frames(0.1f);
            Assert.All(enemies, e => Assert.True(Game.Hips(e).x < -0.65f, Game.Hips(e).ToString()));

            Rigidbody platform = null;
            waves = Game.Start("vents", () =>
            {
                Game.Flat();
                // The platform is 4 by 4, centred at x 10, and moves at 1 m/s in x. The player
                // stands on it, so the enemy must land within 2 m of its centre in x and z and
                // take on its velocity.
                var box = Game.Box("Platform", new Vector3(10, 0, 0), new Vector3(4, 1, 4));
                platform = box.gameObject.AddComponent<Rigidbody>();
                platform.velocity = new Vector3(1, 0, 0);
            });
            Game.Body("Player", new Vector3(10, 0.5f, 0), false);
            var onPlatform = Game.Enemy(waves, new Vector3(-15, 0, 0));
            Game.Frames(0.1f);
            var rel = Game.Hips(onPlatform) - platform.position;
            Assert.True(Mathf.Abs(rel.x) <= 2f && Mathf.Abs(rel.z) <= 2f, rel.ToString());
            Assert.Equal(platform.velocity, onPlatform.bodyHandeler.Hips.PartRigidbody.velocity);
        }

        [Fact]
        public void DropHeightFollowsTheMapAndThePlayer()
        {
            var waves = Game.Start("containers");
            var player = Game.Body("Player", Vector3.zero, false);
            // A moving player: the enemy is expected to take the same velocity.
            player.bodyHandeler.Hips.PartRigidbody.velocity = new Vector3(2, 0, 0);
            var low = Game.Enemy(waves, new Vector3(15, 0, 15));
            Game.Frames(0.04f);
            Assert.InRange(Game.Hips(low).y - Game.Hips(player).y, 1f, 1.5f);
            Assert.Equal(new Vector3(2, 0, 0), low.bodyHandeler.Hips.PartRigidbody.velocity);

            waves = Game.Start("vents");
            player = Game.Body("Player", Vector3.zero, false);
            var big = Game.Enemy(waves, new Vector3(15, 0, 15));
            // Renaming the body to Big Enemy is expected to bring the vents drop down to 1 to 1.5
            // m, the same as on containers.
            big.gameObject.name = "Big Enemy";
            Game.Frames(0.04f);
            Assert.InRange(Game.Hips(big).y - Game.Hips(player).y, 1f, 1.5f);

            waves = Game.Start("vents");
            // For a player 30 m up, the drop lands exactly 2.5 m above the hips.
            var flying = Game.Body("Player", new Vector3(0, 30, 0), false);
            var above = Game.Enemy(waves, new Vector3(15, 0, 15));
            Game.Frames(0.04f);
            Assert.Equal(Game.Hips(flying) + new Vector3(0, 2.5f, 0), Game.Hips(above));
        }

        static Actor ChuteEnemy(out GameMode_Waves waves, bool kinematic)
        {
            // The only enemy point is at z 9. With kinematic hips, physics cannot move the enemy,
            // so only a direct placement can.
            waves = Game.Start("chute", () => { Game.Flat(); Game.Point(new Vector3(0, 0, 9), SP.Enemy); });
            Game.Body("Player", Vector3.zero, false);
            var e = Game.Enemy(waves, new Vector3(15, 0, 15));
            e.bodyHandeler.Hips.PartRigidbody.isKinematic = kinematic;
            Game.Frames(0.04f);
            return e;
        }

        [Fact]
        public void ChuteEnemiesComeInThroughTheRedDoorAndArePushedOut()
        {
            var e = ChuteEnemy(out _, false);
            // Arrives within 0.3 m of the door point, then within 2 s is pushed past z 7.3.
            Assert.InRange(Game.Hips(e).z, 8.7f, 9.3f);
            Game.Frames(2f);
            Assert.True(Game.Hips(e).z < 7.3f, Game.Hips(e).ToString());

            // The kinematic enemy stays near the door for 3 s, then one second later is set at 0,
            // 1.2, 6.5.
            var stuck = ChuteEnemy(out _, true);
            Game.Frames(3f);
            Assert.True(Game.Hips(stuck).z > 8.5f);
            Game.Frames(1f);
            Assert.Equal(new Vector3(0, 1.2f, 6.5f), Game.Hips(stuck));
        }

        // Aquarium keeps its own points; a player who comes back alive at its door spot.
        static Actor DoorSpotRespawn(bool kinematic, bool floorAtExit)
        {
            Game.Start("aquarium", () =>
            {
                // The door floor covers z 7.5 to 10.5. The arena covers z -4 to 4, or z -8 to 8
                // when floorAtExit is set, and only the deeper arena reaches the exit spot.
                Game.Box("Door floor", new Vector3(0, -0.5f, 9), new Vector3(4, 1, 3));
                Game.Box("Arena", new Vector3(0, -0.5f, 0), new Vector3(8, 1, floorAtExit ? 16 : 8));
                Game.Point(new Vector3(-2, 0, 0), SP.Player | SP.AI);
                Game.Point(new Vector3(0, 0, 9), SP.Enemy);
            });
            Game.Body("Teammate", new Vector3(-2, 0, 0), false);
            var p = Game.Body("Player", new Vector3(0, 0, 9), false);
            // Dead for 5.5 s and then alive again counts as a respawn; the next 4 s leave time to
            // push or move the body.
            p.actorState = Actor.ActorState.Dead;
            p.bodyHandeler.Hips.PartRigidbody.isKinematic = kinematic;
            Game.Frames(5.5f);
            p.actorState = Actor.ActorState.Alive;
            Game.Frames(4f);
            return p;
        }

        [Fact]
        public void PlayerBehindADoorSpotIsPushedOutOnlyOntoSafeFloor()
        {
            // Without kinematic hips, the body is pushed off the door floor, past z 7.5.
            Assert.True(Game.Hips(DoorSpotRespawn(false, true)).z < 7.5f);
            // the way out lies 2.5 m from the door spot toward the player spawns
            var moved = Game.Hips(DoorSpotRespawn(true, true));
            // The spot 2.5 m from (0, 9) toward the player point at (-2, 0) is about x -0.54, z
            // 6.56. That lies only on the deep arena, at hips height 1.2.
            Assert.Equal(2.5f, Flat(moved, new Vector3(0, 0, 9)), 3);
            Assert.Equal(1.2f, moved.y, 3);
            // With the short arena that spot has no floor, so the body stays at the door with its
            // hips 1 m up.
            Assert.Equal(new Vector3(0, 1, 9), Game.Hips(DoorSpotRespawn(true, false)));
            Assert.Contains("Not moving player out: no safe floor", Game.Log);
        }

        [Fact]
        public void RespawnedPlayerIsMovedNextToATeammate()
        {
            Game.Start("train");
            var mate = Game.Body("Teammate", new Vector3(-2, 0, 0), false);
            var back = Game.Body("Player", new Vector3(15, 0, 15), false);
            back.actorState = Actor.ActorState.Dead;
            Game.Frames(5.5f);
            back.actorState = Actor.ActorState.Alive;
            Game.Frames(0.1f);
            // Expected to end 0.75 to about 2 m across from the teammate's hips, after starting 15
            // m off on both axes.
            Assert.InRange(Flat(Game.Hips(back), Game.Hips(mate)), 0.75f, 2.001f);
        }

        [Fact]
        public void RingEnemyPointsMoveOntoTheRing()
        {
            GBSpawnPoint a = null, b = null, both = null;
            Game.Start("ring", () =>
            {
                // The canvas top is at y 1 over 8 by 8 around the origin, and the enemy points lie
                // 20 m away and 5 m down.
                Game.Box("Canvas", new Vector3(0, 0.5f, 0), new Vector3(8, 1, 8));
                Game.Point(new Vector3(-2, 1, 0), SP.Player);
                a = Game.Point(new Vector3(0, -5, 20), SP.Enemy);
                b = Game.Point(new Vector3(1, -5, 20), SP.Enemy | SP.Respawn);
                both = Game.Point(new Vector3(2, -5, 20), SP.Enemy | SP.Player);
            });
            // The two points with Enemy and no Player move onto the canvas at x 1.5 and -1.5, y 1;
            // the point also flagged Player stays where it was.
            Assert.Equal(new Vector3(1.5f, 1, 0), a.transform.position);
            Assert.Equal(new Vector3(-1.5f, 1, 0), b.transform.position);
            Assert.Equal(new Vector3(2, -5, 20), both.transform.position);
        }

        [Fact]
        public void SpawnCirclesOpenToAllAndGrowOnlyWhenFull()
        {
            GBSpawnCircle full = null, half = null, max = null;
            Game.Start("vents", () =>
            {
                Game.Flat();
                full = Game.Point<GBSpawnCircle>(new Vector3(0, 0, 5), SP.Single);
                // This circle belongs to a team, is at its maximum size and has every place used.
                full.TeamIndex = 1; full.Size = full.Used = full._maxSize = 4;
                half = Game.Point<GBSpawnCircle>(new Vector3(0, 0, -5), SP.Single);
                half.Size = 4; half.Used = 2;
                max = Game.Point<GBSpawnCircle>(new Vector3(5, 0, 5), SP.Single);
                max._maxSize = max.Size = max.Used = 32;
            });
            Game.Frames(0.04f);
            // The full circle opens to all teams, shown as -1, and doubles from 4 to 8. The
            // half-used circle and the one already at 32 keep their size.
            Assert.Equal((-1, 8), (full.TeamIndex, full.Size));
            Assert.Equal(4, half.Size);
            Assert.Equal(32, max.Size);
        }

        [Fact]
        public void WatchdogWarnsOnceWhenNoEnemyComes()
        {
            Game.Start("vents");
            // 31 s passes the 15 s mark twice, yet the warning must appear only once, and the log
            // must mention the active spawn pattern.
            Game.Frames(31f);
            Assert.Single(Regex.Matches(Game.Log, "No enemies spawned on 'vents' after 15 s"));
            Assert.Contains("active spawn pattern", Game.Log);

            Game.Reset();
            // With an enemy present from the start, passing the 15 s mark gives no warning.
            Game.Enemy(Game.Start("vents"), Vector3.zero);
            Game.Frames(16f);
            Assert.DoesNotContain("No enemies spawned", Game.Log);
        }
    }
}
