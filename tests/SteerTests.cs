/*
 * Tests for the enemy steering. Each test starts a round on a named map, puts the player at (5, 0,
 * 0) and an enemy at chosen feet, and points the game's aiDirection at -x, away from the player.
 * The asserted direction then shows whether steering took over. A result of +x means it chased the
 * player. Keeping -x means the game's own choice stood. A sideways or zero result means steering
 * avoided a drop, wall or container edge.
 */
using Il2CppFemur;
using Il2CppGB.Game;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace WAAMP.Tests
{
    // A computer handler of another class, which the direction hook leaves alone.
    public class OtherHandler : ControlHandeler_Computer { }

    public class SteerTests : GameTest
    {
        // An enemy put at feet after its drop-in, with the player at (5, 0, 0).
        static ControlHandeler_Computer Chase(string map, Vector3 feet, System.Action level = null, ControlHandeler_Computer handler = null)
        {
            var waves = Game.Start(map, level);
            Game.Body("Player", new Vector3(5, 0, 0), false);
            var e = Game.Enemy(waves, feet);
            if (handler != null) { handler.actor = e; e.controlHandeler = handler; }
            Game.Frames(0.1f);
            e.transform.position = feet;
            var ch = (ControlHandeler_Computer)e.controlHandeler;
            // Seeding -x makes a +x result attributable only to steering, never to the game's own
            // choice.
            ch.aiDirection = new Vector3(-1, 0, 0);
            Game.Frames(0.02f, ch.DirectionCheck);
            return ch;
        }

        /// <summary>
        /// The tolerance is 0.1 in distance. For example, want (1,0,0) and got (0.95,0,0) differ by
        /// 0.05, whose square, 0.0025, passes.
        /// </summary>
        static void Near(Vector3 want, Vector3 got) => Assert.True((want - got).sqrMagnitude < 0.01f, $"{want} != {got}");

        [Fact]
        public void EnemyOffNavmeshWalksTowardTheClosestPlayer()
        {
            Near(new Vector3(1, 0, 0), Chase("vents", Vector3.zero).direction);
        }

        [Fact]
        public void SteeringRefusesADropOverOnePointTwoMetres()
        {
            // The box spans y 0 to 2 and x -0.8 to 0.8, so the enemy stands on its top. Heading
            // toward the player would drop 2 m, so x must stay negative.
            var ch = Chase("vents", new Vector3(0, 2, 0), () => { Game.Flat(); Game.Box("Ledge", new Vector3(0, 1, 0), new Vector3(1.6f, 2, 1.6f)); });
            Assert.True(ch.direction.x < 0, ch.direction.ToString());
        }

        [Fact]
        public void EnemyStuckAgainstAWallDetoursSideways()
        {
            // The wall covers x 1.3 to 1.7 and z -3 to 3, squarely between the enemy and the
            // player. After 2 s against it, the expected heading is -z.
            var ch = Chase("vents", Vector3.zero, () => { Game.Flat(); Game.Box("Wall", new Vector3(1.5f, 1, 0), new Vector3(0.4f, 2, 6)); });
            Game.Frames(2f);
            Near(new Vector3(0, 0, -1), ch.direction);
        }

        [Fact]
        public void GameKeepsItsDirectionOnNavmeshOrWithChaseOff()
        {
            // The navmesh box covers the enemy, so the game's -x is kept. The second Chase has no
            // navmesh and relies on ChaseClosest being off.
            Near(new Vector3(-1, 0, 0), Chase("vents", Vector3.zero, () => { Game.Flat(); NavMesh.Areas.Add(new Bounds(Vector3.zero, new Vector3(20, 0.2f, 20))); }).direction);
            WaampMod.ChaseClosest.Value = false;
            Near(new Vector3(-1, 0, 0), Chase("vents", Vector3.zero).direction);
        }

        [Fact]
        public void AlwaysSteerMapKeepsEnemiesOnTheirContainer()
        {
            var ch = Chase("containers", new Vector3(0, 1, 0), () =>
            {
                Game.Flat();
                // Container A's top is at y 1, where the enemy stands. Container B spans x 0.8 to
                // 7.2, under the player's x of 5.
                Game.Box("Container A", new Vector3(0, 0.5f, 0), new Vector3(1.6f, 1, 1.6f)).gameObject.AddComponent<Rigidbody>().isKinematic = true;
                Game.Box("Container B", new Vector3(4, 0.5f, 0), new Vector3(6.4f, 1, 8)).gameObject.AddComponent<Rigidbody>().isKinematic = true;
                NavMesh.Areas.Add(new Bounds(Vector3.zero, new Vector3(20, 3, 20)));
            });
            // A zero direction is expected even though a navmesh box covers the area.
            Near(Vector3.zero, ch.direction);
        }

        [Fact]
        public void DirectionHookWritesTheSteeringBackForComputerHandlersOnly()
        {
            var ch = Chase("vents", Vector3.zero);
            // Calling the hook again on the base handler type still yields +x.
            ch.DirectionCheck();
            Near(new Vector3(1, 0, 0), ch.direction);
            // The subclass handler keeps the seeded -x after the same calls.
            var other = Chase("vents", Vector3.zero, null, new GameObject("Other").AddComponent<OtherHandler>());
            other.DirectionCheck();
            Near(new Vector3(-1, 0, 0), other.direction);
        }
    }
}
