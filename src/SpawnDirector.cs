/*
 * Places freshly spawned wave enemies and respawned players onto safe floor near living players or
 * at door spots, pushes actors out through those doors, and steers off-navmesh enemies toward the
 * nearest player. Setup must run at round start: it calls NewRound to wipe every per-actor
 * dictionary, sets Current, and builds the door list for the map. After that, repeated Tick calls
 * handle placement, respawn watching, circle growth and diagnostics, while PushDoors and SteerAll
 * are separate internal entry points that read the same shared state. All per-actor state is keyed
 * by the actor's native Pointer, and the floor and kill-volume probes (Ground, KillZoneAtFloor)
 * are shared by placement, steering and the logs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using UnityEngine.AI;
using Il2CppGB.Game;
using Il2CppGB.Networking.Components.Server;
using Il2CppGB.Networking.Utils.Spawn;
using Il2CppFemur;
using Il2CppInterop.Runtime;
namespace WAAMP
{
    internal static class SpawnDirector
    {
        /// <summary>
        /// A door spot. When checkExit is set, a push that runs out of time only teleports the
        /// actor if the exit has floor and no kill volume; enemy doors leave it false and always
        /// teleport.
        /// </summary>
        internal struct Door { public Vector3 spawn; public Vector3 exit; public bool checkExit; }   // a door spot: body position; its way out
        /// <summary>
        /// Shared by both door setups. Each clears it first, so only the doors from the last setup
        /// call remain.
        /// </summary>
        static readonly List<Door> _doors = new List<Door>();          // red spawn points, with their way out
        /// <summary>
        /// Starts at a random value from 0 to 99, so the first door picked differs between rounds.
        /// TryDoor advances it on every attempt, successful or not.
        /// </summary>
        static int _doorNext;                                          // round-robin cursor
        /// <summary>
        /// Once this many seconds have passed since the push started without reaching the exit,
        /// PushDoors stops pushing and moves the actor instead.
        /// </summary>
        const float PushTime = 3.5f;        // active `until` window after spawning
        /// <summary>
        /// Applied with ForceMode.Acceleration, so every body gets the same 30 m/s² no matter its
        /// mass.
        /// </summary>
        const float PushAccel = 30f;        // m/s per second of force on the body
        /// <summary>
        /// Compared only with the horizontal velocity along the push direction; a body already
        /// moving faster than this is left alone.
        /// </summary>
        const float PushMaxSpeed = 3.5f;    // stop pushing past this
        /// <summary>
        /// Slack before the exit that counts as arrival. The same 0.8 m is reused as the landing
        /// margin for respawned players and as the wall-ray length in Blocked.
        /// </summary>
        const float ExitReached = 0.8f;     // along-exit distance that counts as "out the red door"
        /// <summary>
        /// Caps the door-push log lines at six, counting both timeouts and give-ups.
        /// </summary>
        static int _pushLogged;
        /// <summary>
        /// Keyed by actor Pointer. StartDoorPush overwrites any earlier push for the same actor,
        /// and entries marked done are removed on the next PushDoors pass.
        /// </summary>
        static readonly Dictionary<nint, Push> _pushes = new Dictionary<nint, Push>();
        /// <summary>
        /// The rigidbodies are captured once when the push starts. dir is the normalized horizontal
        /// push direction, and until is the start time plus PushTime.
        /// </summary>
        class Push { public Il2CppFemur.Actor actor; public Rigidbody[] rbs; public Door door; public Vector3 dir; public float until; public bool done; }
        internal enum Mode { Off = 0, Own = 1, Player = 2 }   // Own = use the map's own enemy spawn points; Player = drop in near players
        internal static Mode Current = Mode.Off;
        /// <summary>
        /// Enemies already processed this round. An enemy is never placed twice, even when Place
        /// threw.
        /// </summary>
        static readonly HashSet<nint> _handled = new HashSet<nint>();
        /// <summary>
        /// Frame on which each not-yet-placed enemy was first seen in the wave list.
        /// </summary>
        static readonly Dictionary<nint, int> _pending = new Dictionary<nint, int>();

        /// <summary>
        /// Counts placements so only the first six produce a log line (big enemies are always
        /// logged).
        /// </summary>
        static int _placed;
        /// <summary>
        /// Spawn circles flagged Single, collected only in Player mode and grown by GrowCircles.
        /// </summary>
        static readonly List<GBSpawnCircle> _circles = new List<GBSpawnCircle>();

        /// <summary>
        /// Last seen dead flag per human actor, used to notice a dead-to-alive change.
        /// </summary>
        static readonly Dictionary<nint, bool> _doorHumans = new Dictionary<nint, bool>();       // for red-door respawns
        /// <summary>
        /// Time after which a queued human respawn is checked against the doors.
        /// </summary>
        static readonly Dictionary<nint, float> _doorPending = new Dictionary<nint, float>();
        /// <summary>
        /// Written by TryAbovePlayer as a side result and read by its callers straight after the
        /// call. It is reset to zero on every call.
        /// </summary>
        static Vector3 _carry;              // conveyor motion a low drop-in inherits
        /// <summary>
        /// Raises each straight-above fallback drop by 0.9 m in a cycle of four. With a mid height
        /// of 3 m, successive fallbacks land at 3, 3.9, 4.8, 5.7, then 3 again, so stacked drops
        /// don't overlap.
        /// </summary>
        static int _stack;

        /// <summary>
        /// Eight horizontal unit directions; the diagonals use 0.707 as an approximation of 1/√2.
        /// </summary>
        static readonly Vector3[] Dirs8 =
        {
            new Vector3(1,0,0), new Vector3(-1,0,0), new Vector3(0,0,1), new Vector3(0,0,-1),
            new Vector3(0.707f,0,0.707f), new Vector3(-0.707f,0,0.707f),
            new Vector3(0.707f,0,-0.707f), new Vector3(-0.707f,0,-0.707f)
        };
        /// <summary>
        /// Object paths already logged by IsBig. NewRound does not clear it, so each path is logged
        /// once for as long as the class lives.
        /// </summary>
        static readonly HashSet<string> _typesSeen = new HashSet<string>();

        /// <summary>
        /// Frame number for which _players is valid; -1 forces a fill on the first call.
        /// </summary>
        static int _playersFrame = -1;
        /// <summary>
        /// Buffer reused by every LivingPlayers() call in one frame. Callers must read it before
        /// the next frame refills it.
        /// </summary>
        static readonly List<Vector3> _players = new List<Vector3>();
        /// <summary>
        /// Separate buffer for the excluding LivingPlayers overload, so it never overwrites the
        /// per-frame cache.
        /// </summary>
        static readonly List<Vector3> _playersEx = new List<Vector3>();


        /// <summary>
        /// Chute only: every enemy-flagged spawn point becomes a door whose exit lies 2.5 m
        /// horizontally toward the centroid of the player spawn points. For example, a red point at
        /// (10,0,0) with a centroid at (0,5,0) gives d=(-1,0,0) and an exit at (7.5,0,0).
        /// </summary>
        static void SetupDoors(string map)
        {
            _doors.Clear();
            _doorNext = UnityEngine.Random.Range(0, 100);
            // Any other map returns with an empty door list, so Place never takes the door path
            // there.
            if (!MapState.Same(MapState.Norm(map ?? ""), "chute")) return;
            var all = GBServerSpawnManager._spawnPoints;
            var reds = new List<Vector3>();
            var players = new List<Vector3>();
            // The Player flag is tested first, so a point flagged as both player and enemy counts
            // as a player point.
            if (all != null) for (int i = 0; i < all.Count; i++) { var p = all[i]; if (p == null) continue; var t = p._spawnPointType; if ((t & GBSpawnPoint.SpawnPointTypes.Player) != 0) players.Add(p.transform.position); else if ((t & GBSpawnPoint.SpawnPointTypes.Enemy) != 0) reds.Add(p.transform.position); }
            // With no player points the centroid defaults to the world origin.
            Vector3 centre = players.Count > 0 ? players.Aggregate(Vector3.zero, (s, v) => s + v) / players.Count : Vector3.zero;
            foreach (var r in reds)
            {
                Vector3 d = centre - r; d.y = 0f;
                // If the point is within 0.1 m horizontally of the centroid there is no usable
                // direction, so the exit falls back to +Z.
                d = d.sqrMagnitude > 0.01f ? d.normalized : Vector3.forward;
                _doors.Add(new Door { spawn = r, exit = r + d * 2.5f });
            }
            if (_doors.Count > 0) WaampMod.Log.Msg($"'{map}': enemies come in through the {_doors.Count} red door(s).");
        }

        // Aquarium: players who respawn behind one of its door spots get pushed out toward the player spawns.
        internal static void SetupPlayerDoors(string map)
        {
            // Same construction as SetupDoors, but for aquarium. Points flagged Single as well as
            // Enemy become doors, and checkExit is set so a timed-out push won't drop a player
            // onto unsafe floor.
            _doors.Clear();
            _doorNext = UnityEngine.Random.Range(0, 100);
            if (!MapState.Same(MapState.Norm(map ?? ""), "aquarium")) return;
            var all = GBServerSpawnManager._spawnPoints;
            var reds = new List<Vector3>();
            var players = new List<Vector3>();
            if (all != null) for (int i = 0; i < all.Count; i++) { var p = all[i]; if (p == null) continue; var t = p._spawnPointType; if ((t & GBSpawnPoint.SpawnPointTypes.Player) != 0) players.Add(p.transform.position); else if ((t & (GBSpawnPoint.SpawnPointTypes.Single | GBSpawnPoint.SpawnPointTypes.Enemy)) != 0) reds.Add(p.transform.position); }
            Vector3 centre = players.Count > 0 ? players.Aggregate(Vector3.zero, (s, v) => s + v) / players.Count : Vector3.zero;
            foreach (var r in reds) { Vector3 d = centre - r; d.y = 0f; d = d.sqrMagnitude > 0.01f ? d.normalized : Vector3.forward; var dr = new Door { spawn = r, exit = r + d * 2.5f, checkExit = true }; _doors.Add(dr); WaampMod.V($"'{map}': door spot {Vec(dr.spawn)} -> way out {Vec(dr.exit)}."); }
            WaampMod.Log.Msg(_doors.Count > 0 ? $"'{map}': players who respawn behind its {_doors.Count} door spot(s) get pushed out." : $"'{map}': no door spots found; players respawn as normal.");
        }

        /// <summary>
        /// Tries each door at most once, starting at the cursor. For each one it casts 5 m down
        /// from 1.5 m above the spot and accepts floor with no kill volume. With 3 doors and the
        /// cursor at 5, the order is doors 2, 0, 1.
        /// </summary>
        static bool TryDoor(out Door door, out string why)
        {
            door = default; why = "";
            for (int i = 0; i < _doors.Count; i++)
            {
                int idx = _doorNext++ % _doors.Count;
                var d = _doors[idx];
                // The ray starts above the stored point, so a spawn point slightly inside the
                // floor still finds it.
                if (Ground(d.spawn + Vector3.up * 1.5f, 5f, out var hit) && !KillZoneAtFloor(hit.point))   // area where spawn point is
                {
                    // A jitter of up to 0.25 m stops consecutive enemies at one door from stacking
                    // exactly; the body is placed 1.2 m above the floor.
                    Vector2 j = UnityEngine.Random.insideUnitCircle * 0.25f;
                    // Only the spawn position is jittered; the exit keeps the unjittered door's
                    // value.
                    door = new Door { spawn = hit.point + new Vector3(j.x, 1.2f, j.y), exit = d.exit };
                    why = $"door #{idx}";
                    return true;
                }
            }
            why = "no usable door";
            return false;
        }

        /// <summary>
        /// Pushes horizontally from spawn toward exit. If the two are within 0.1 m horizontally, no
        /// push is registered at all.
        /// </summary>
        static void StartDoorPush(Il2CppFemur.Actor a, Door door)
        {
            Vector3 dir = door.exit - door.spawn; dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f) return;
            // Inactive child rigidbodies are included, matching what Teleport moves.
            var rbs = a.gameObject.GetComponentsInChildren<Rigidbody>(true).Where(r => r != null).ToArray();
            _pushes[a.Pointer] = new Push { actor = a, rbs = rbs, door = door, dir = dir.normalized, until = Time.time + PushTime };
        }

        // Direction of an active door push, so the game's own input can't cancel it.
        static bool DoorPushDir(Il2CppFemur.Actor a, out Vector3 dir)
        {
            dir = default;
            if (_pushes.TryGetValue(a.Pointer, out var p) && !p.done) { dir = p.dir; return true; }
            return false;
        }

        // Drives active door pushes: reaching the exit ends it; timing out moves the actor out if the exit has safe floor.
        internal static void PushDoors()
        {
            if (_pushes.Count == 0) return;
            foreach (var kv in _pushes.ToList())
            {
                var p = kv.Value;
                // A push marked done on an earlier pass is dropped here, so DoorPushDir stops
                // reporting it before removal happens.
                if (p.done) { _pushes.Remove(kv.Key); continue; }
                try
                {
                    // Actors that are gone, collected or dead lose their push without any move.
                    if (p.actor == null || p.actor.WasCollected || p.actor.actorState == Il2CppFemur.Actor.ActorState.Dead) { _pushes.Remove(kv.Key); continue; }
                    Vector3 hips = Hips(p.actor);
                    // Projection onto the push direction, so sideways drift doesn't count as
                    // progress.
                    float along = Vector3.Dot(hips - p.door.spawn, p.dir);      // distance travelled along push direction
                    float want = Vector3.Dot(p.door.exit - p.door.spawn, p.dir);
                    if (along >= want - ExitReached) { p.done = true; continue; }   // got out
                    if (Time.time > p.until)
                    {
                        // For doors with checkExit, the push gives up without moving the actor
                        // when there is no floor within 4 m below the exit or the floor there has
                        // a kill volume.
                        if (p.door.checkExit && !(Ground(p.door.exit + Vector3.up * 1.5f, 4f, out var exitFloor) && !KillZoneAtFloor(exitFloor.point))) { p.done = true; if (_pushLogged++ < 6) WaampMod.V($"Not moving {(p.actor.IsAI ? "enemy" : "player")} out: no safe floor at {Vec(p.door.exit)}."); continue; }
                        // Placed 1.2 m above the exit point, with no carried velocity.
                        Teleport(p.actor, p.door.exit + Vector3.up * 1.2f, null, Vector3.zero);     // push didn't work in time
                        p.done = true;
                        if (_pushLogged++ < 6) WaampMod.V($"{(p.actor.IsAI ? "Enemy" : "Player")} stuck behind a door at {Vec(hips)}; moved out to {Vec(p.door.exit)}.");
                        continue;
                    }
                    foreach (var rb in p.rbs)            // keep adding force until near enough
                    {
                        // Kinematic bodies ignore forces, so they are skipped.
                        if (rb == null || rb.isKinematic) continue;
                        Vector3 vel = rb.velocity; vel.y = 0f;
                        // Each body is pushed only while its horizontal speed along dir is below
                        // PushMaxSpeed, which caps how fast the push can drive it.
                        if (Vector3.Dot(vel, p.dir) < PushMaxSpeed) rb.AddForce(p.dir * PushAccel, ForceMode.Acceleration);   // no mass change
                    }
                }
                catch { _pushes.Remove(kv.Key); }
            }
        }

        /// <summary>
        /// Forgets every human's tracked state and every queued respawn check.
        /// </summary>
        internal static void ClearDoorPlayers() { _doorHumans.Clear(); _doorPending.Clear(); }
        // Notices player respawns behind a door and pushes them out; queued once a player is seen alive again.
        internal static void WatchDoorRespawns()
        {
            if (_doors.Count == 0) return;
            float now = Time.time;
            // For the first 5 s of a round, states are recorded but nothing is queued. Everyone's
            // initial spawn is therefore not treated as a respawn.
            bool armed = (now - _roundStart) > 5f;
            foreach (var op in UnityEngine.Object.FindObjectsOfType<Il2CppFemur.Actor>())   // scan actors
            {
                try
                {
                    if (op == null || op.IsAI) continue;
                    bool dead = op.actorState == Il2CppFemur.Actor.ActorState.Dead;
                    nint key = op.Pointer;
                    bool had = _doorHumans.TryGetValue(key, out var was);
                    // Recorded even during the grace period, so players already seen then have
                    // had=true and only a later death and revival queues them.
                    _doorHumans[key] = dead;
                    if (dead || !armed) continue;
                    // A key already queued is not re-timed, so the first revival time stands.
                    if ((!had || was) && !_doorPending.ContainsKey(key)) _doorPending[key] = now + 0.01f;
                }
                catch { }
            }
            if (_doorPending.Count == 0) return;
            foreach (var key in _doorPending.Keys.ToList())
            {
                // Items queued this call fail this test, because now is earlier than now + 0.01.
                if (now < _doorPending[key]) continue;
                _doorPending.Remove(key);
                try
                {
                    Il2CppFemur.Actor op = null;
                    // The actor is looked up again by pointer, because the queued key may no
                    // longer match a live object.
                    foreach (var candidate in UnityEngine.Object.FindObjectsOfType<Il2CppFemur.Actor>()) if (candidate != null && candidate.Pointer == key) { op = candidate; break; }
                    if (op == null || op.actorState == Il2CppFemur.Actor.ActorState.Dead) continue;
                    Vector3 p = Hips(op);
                    // bd starts at 4 m, so doors further than that horizontally are never chosen.
                    int bestDoor = -1; float bd = 4f;
                    for (int j = 0; j < _doors.Count; j++)
                    {
                        Vector3 c = _doors[j].spawn - p;
                        // Doors more than 3 m above or below the hips are skipped, such as doors
                        // on another level.
                        if (Mathf.Abs(c.y) > 3f) continue;
                        c.y = 0; float d = c.magnitude;
                        if (d < bd) { bd = d; bestDoor = j; }
                    }
                    if (bestDoor < 0) { WaampMod.V($"Player respawned at {Vec(p)}, not behind a door; left alone."); continue; }
                    StartDoorPush(op, _doors[bestDoor]);
                    WaampMod.V($"Player respawned behind door #{bestDoor}; pushing them out toward {Vec(_doors[bestDoor].exit)}.");
                }
                catch (Exception e) { WaampMod.Log.Warning("Door respawn push failed: " + e.Message); }
            }
        }

        /// <summary>
        /// Resets all per-round state and switches the director off. _doors, _typesSeen, _stack,
        /// _alwaysSteer, _steerError and the per-frame player cache are untouched here; Setup
        /// rebuilds _doors through whichever door setup it calls.
        /// </summary>
        internal static void NewRound()
        {
            Current = Mode.Off;
            _handled.Clear();
            _pending.Clear();
            _circles.Clear();
            _teamFreed.Clear();
            _meshCache.Clear();
            _steerCache.Clear();
            _steerLogged = 0;
            _stuck.Clear(); _detour.Clear(); _pushes.Clear(); _gameDir.Clear(); _gameOverwrites.Clear(); _detourLogged = 0; _stuckReports = 0;
            _placed = 0;
            _watchdogFired = false;
            _sawEnemy = false;
            _humans.Clear();
            _respawnPending.Clear();
            ClearDoorPlayers();
            _placedAt.Clear();
            _maxSpeed.Clear();
            _earlyDeaths = 0;
        }

        /// <summary>
        /// NewRound must come first, because it sets Current to Off; _roundStart is set after it.
        /// Own mode keeps the map's enemy spawns and only sets up aquarium door pushes. Player mode
        /// sets up steering, chute doors, ring spawn points and the spawn circles to grow.
        /// </summary>
        internal static void Setup(bool ownSpawns)
        {
            NewRound();
            // Start time for the 5 s respawn grace period and the 15 s watchdog.
            _roundStart = Time.time;
            string map = MapState.CurrentMap;

            if (ownSpawns)
            {
                Current = Mode.Own;
                WaampMod.Log.Msg($"'{map}' has its own enemy spawn points; using them.");
                SetupPlayerDoors(map);
                return;
            }

            Current = Mode.Player;
            // Read once per round; SafeStep, WhyNot and Steer all depend on it.
            _alwaysSteer = MapState.InList(WaampMod.AlwaysSteerMaps.Value, map);
            SetupDoors(map);
            // Runs after SetupDoors, which only reads the spawn points and never moves them.
            MoveRingRespawnPoints();

            var all = GBServerSpawnManager._spawnPoints;
            if (all != null)
                for (int i = 0; i < all.Count; i++)
                {
                    // TryCast yields null for spawn points that aren't circles, so only circles
                    // flagged Single are kept.
                    var c = all[i]?.TryCast<GBSpawnCircle>();
                    if (c != null && (c._spawnPointType & GBSpawnPoint.SpawnPointTypes.Single) != 0) _circles.Add(c);
                }

            WaampMod.Log.Msg($"'{map}': enemies drop in {Fmt(WaampMod.ScatterMinHeight.Value)}-{Fmt(WaampMod.ScatterMaxHeight.Value)} m above players" +
                           (_circles.Count > 0 ? $" ({_circles.Count} spawn circle(s) will grow as needed)." : "."));
        }

        /// <summary>
        /// Per-round driver. In Player mode the circles grow even before the wave list exists. Own
        /// mode only runs the watchdog and door respawns. Player mode then reports stuck enemies,
        /// moves respawned players, watches early deaths and places each new enemy.
        /// </summary>
        internal static void Tick()
        {
            if (Current == Mode.Off) return;

            var waves = GameManagerNew.Instance?.ActiveGameMode?.TryCast<GameMode_Waves>();
            var ai = waves?._aiActors;
            if (Current == Mode.Player) GrowCircles();
            if (ai == null) return;

            if (ai.Count > 0) _sawEnemy = true;
            // The count passed is 1 once any enemy has ever appeared this round, so the watchdog
            // stays quiet after the first wave, even when the list later empties.
            Watchdog(waves, _sawEnemy ? 1 : 0);
            WatchDoorRespawns();
            if (Current == Mode.Own) return;

            if (WaampMod.Verbose.Value) StuckReport(ai);
            WatchRespawns();
            WatchEarlyDeaths(ai);
            for (int i = 0; i < ai.Count; i++)
            {
                var a = ai[i];
                if (a == null) continue;
                nint key = a.Pointer;
                if (_handled.Contains(key)) continue;

                // Let the game put the actor wherever its spawn point is first.
                if (!_pending.TryGetValue(key, out int f)) _pending[key] = Time.frameCount;
                else if (Time.frameCount - f >= 1)
                {
                    _pending.Remove(key);
                    // Marked handled before Place runs, so an enemy whose placement throws is not
                    // retried every frame.
                    _handled.Add(key);
                    // Diagnostic: is this enemy already dead where the game put it?
                    try { if (a.actorState == Il2CppFemur.Actor.ActorState.Dead) WaampMod.V($"[early] '{MapState.CurrentMap}' {(IsBig(a) ? "big " : "")}enemy was already dead where the game spawned it, at {Vec(Hips(a))}."); } catch { }
                    try { Place(a); }
                    catch (Exception e) { WaampMod.Log.Warning("Enemy placement failed: " + e.Message); }
                }
            }
        }

        // Maps on the respawn-near-players list, and the ring: move respawned human players next to a living teammate.
        static readonly Dictionary<nint, bool> _humans = new Dictionary<nint, bool>();
        /// <summary>
        /// Time after which a queued human respawn is moved next to a teammate.
        /// </summary>
        static readonly Dictionary<nint, float> _respawnPending = new Dictionary<nint, float>();
        /// <summary>
        /// Time of the last respawn scan.
        /// </summary>
        static float _respawnScan;
        /// <summary>
        /// Player mode on maps from the respawn-near-player list, plus ring. It uses the same
        /// dead-to-alive detection as WatchDoorRespawns with its own dictionaries, then moves the
        /// revived player next to another living, grounded player.
        /// </summary>
        static void WatchRespawns()
        {
            // ",ring" is appended so the ring map is always included on top of the configured
            // list.
            if (Current != Mode.Player || !MapState.InList(WaampMod.RespawnNearPlayerMaps.Value + ",ring", MapState.CurrentMap)) return;
            float now = Time.time;
            if (now >= _respawnScan)
            {
                _respawnScan = now;
                // Respawns are ignored for the first 5 s of the round.
                bool armed = (now - _roundStart) > 5f;   // skip everyone's initial spawn into the round
                foreach (var a in UnityEngine.Object.FindObjectsOfType<Il2CppFemur.Actor>())
                {
                    try
                    {
                        if (a == null || a.IsAI) continue;
                        bool dead = a.actorState == Il2CppFemur.Actor.ActorState.Dead;
                        nint key = a.Pointer;
                        bool had = _humans.TryGetValue(key, out var was);
                        _humans[key] = dead;
                        if (dead || !armed) continue;
                        if ((!had || was) && !_respawnPending.ContainsKey(key)) _respawnPending[key] = now + 0.01f;
                    }
                    catch { }
                }
            }
            if (_respawnPending.Count == 0) return;
            foreach (var key in _respawnPending.Keys.ToList())
            {
                if (now < _respawnPending[key]) continue;
                _respawnPending.Remove(key);
                try
                {
                    Il2CppFemur.Actor a = null;
                    foreach (var o in UnityEngine.Object.FindObjectsOfType<Il2CppFemur.Actor>()) if (o != null && o.Pointer == key) { a = o; break; }
                    if (a == null || a.actorState == Il2CppFemur.Actor.ActorState.Dead) continue;   // only moves them if they are back alive
                    // The player's own pointer is excluded, so the target is next to someone else.
                    // If nobody else is alive and grounded, the player stays where the game put
                    // them.
                    if (!TryAbovePlayer(key, ExitReached, false, out var target, out var carryRb, out var why)) { WaampMod.V($"Player respawn left where the game put it ({why})."); continue; }
                    Teleport(a, target, carryRb, _carry);
                    WaampMod.V($"Player respawned next to a teammate at {Vec(target)} ({why}).");
                }
                catch (Exception e) { WaampMod.Log.Warning("Respawn move failed: " + e.Message); }
            }
        }

        /// <summary>
        /// Circles whose team reservation has already been removed and logged; each circle is
        /// logged once per round.
        /// </summary>
        static readonly HashSet<nint> _teamFreed = new HashSet<nint>();

        /// <summary>
        /// Opens every collected circle to all teams and grows any full one. Growth happens when
        /// Used has reached Size and Size is below 32; the new size is the larger of 8 and Size+4.
        /// For example, a full size-4 circle becomes 8, and a full size-30 circle becomes 34.
        /// </summary>
        static void GrowCircles()
        {
            foreach (var c in _circles)
            {
                try
                {
                    // TeamIndex is set to -1 on every call; the HashSet only limits the log line
                    // to once.
                    if (c != null && c.TeamIndex != -1) { int was = c.TeamIndex; c.TeamIndex = -1; if (_teamFreed.Add(c.Pointer)) WaampMod.Log.Msg($"Spawn circle '{c.gameObject.name}' was reserved for team {was}; opened it to enemies too."); }   // two-team reservation
                    if (c == null || c.Used < c.Size || c.Size >= 32) continue;
                    int size = Math.Max(8, c.Size + 4);
                    // _maxSize is raised to at least the new size before Setup is called with it.
                    if (c._maxSize < size) c._maxSize = size;
                    c.Setup(size);
                    WaampMod.V($"Spawn circle '{c.gameObject.name}' was full; grown to {c.Size} (used {c.Used}).");
                }
                catch (Exception e) { WaampMod.Log.Warning("Grow spawn circle: " + e.Message); }
            }
        }

        /// <summary>
        /// Ensures the watchdog dump happens at most once per round.
        /// </summary>
        static bool _watchdogFired;
        /// <summary>
        /// Set once any enemy appears in the wave list; NewRound clears it.
        /// </summary>
        static bool _sawEnemy;
        static float _roundStart;
        /// <summary>
        /// Runs after 15 s only when no enemy has ever appeared. It logs the active spawn pattern
        /// and every spawn point's type, team, usage and lock state to help diagnose a map that
        /// never spawns.
        /// </summary>
        static void Watchdog(GameMode_Waves waves, int aiCount)
        {
            if (_watchdogFired || aiCount > 0 || Time.time - _roundStart < 15f) return;
            _watchdogFired = true;
            WaampMod.Log.Warning($"No enemies spawned on '{MapState.CurrentMap}' after 15 s (round {SafeRound(waves)}). Spawn points:");
            try
            {
                var pattern = UnityEngine.Object.FindObjectOfType<GBServerSpawnManager>()?._activePattern;
                WaampMod.Log.Warning(pattern != null ? $"  active spawn pattern: mode={pattern.Mode} gangs={pattern.MinGangs}-{pattern.MaxGangs} options={pattern.SpawnOptions?.Count ?? 0}" : "  active spawn pattern: none");
            }
            catch (Exception e) { WaampMod.Log.Warning("  active spawn pattern: " + e.Message); }
            var all = GBServerSpawnManager._spawnPoints;
            if (all == null) return;
            for (int i = 0; i < all.Count; i++)
            {
                var p = all[i];
                if (p == null) continue;
                try { WaampMod.Log.Warning($"  {p.gameObject.name} [{p.GetIl2CppType().Name}] id={p.ID} group={p.GroupIndex} team={p.TeamIndex} type={p._spawnPointType} free={p.Free} used={p.Used}/{p.Size}{LockInfo(p)} at {Vec(p.transform.position)}"); }
                catch (Exception e) { WaampMod.Log.Warning($"  {p.gameObject.name}: {e.Message}"); }
            }
        }

        /// <summary>
        /// Adds lock details for multi-spawn points. Locked reads false when the point is not a
        /// circle, and the text is empty for other kinds.
        /// </summary>
        static string LockInfo(GBSpawnPoint p)
        {
            try { var m = p.TryCast<GBMultiSpawnPoint>(); return m != null ? $" locked={m.TryCast<GBSpawnCircle>()?.Locked ?? false} lockCount={m._lockCount}" : ""; } catch { return ""; }
        }
        /// <summary>
        /// Reads the round counter, falling back to "?" when that fails.
        /// </summary>
        static string SafeRound(GameMode_Waves w) { try { return w._roundCounter.ToString(); } catch { return "?"; } }

        /// <summary>
        /// If doors exist (chute in Player mode), the enemy is teleported to a usable door and
        /// pushed out. Otherwise it drops near a random living player. Big enemies and low-drop
        /// maps drop only 1-1.5 m, and big ones need a wider clear floor. The drop is recorded for
        /// the early-death diagnostics.
        /// </summary>
        static void Place(Il2CppFemur.Actor a)
        {
            if (_doors.Count > 0 && TryDoor(out var door, out var how))
            {
                Teleport(a, door.spawn, null, Vector3.zero);
                StartDoorPush(a, door);
                if (++_placed <= 6) WaampMod.V($"Enemy {_placed} came in at {Vec(door.spawn)} ({how}).");
                return;
            }

            // A big enemy right on top of a player gets flung off sideways, so a big spawn is dropped low; so is any map on the low-drop list.
            bool big = IsBig(a);
            // Ring is always treated as a low-drop map, in addition to the configured list.
            bool low = big || MapState.InList(WaampMod.LowDropMaps.Value + ",ring", MapState.CurrentMap);
            // For example, a big enemy needs floor 1.5 m out in all eight directions, while a
            // normal one needs 0.8 m.
            float margin = big ? 1.5f : ExitReached;                        // big ones also need a clear floor around them

            if (!TryAbovePlayer(IntPtr.Zero, margin, low, out Vector3 target, out Rigidbody platform, out string why))
            { WaampMod.V($"Enemy left where the game put it ({why})."); return; }
            Teleport(a, target, platform, _carry);
            _placedAt[a.Pointer] = (Time.time, big, target);
            if (++_placed <= 6 || big) WaampMod.V($"{(big ? "Big enemy" : "Enemy " + _placed)} dropped in at {Vec(target)} ({why}){(_carry.sqrMagnitude > 0.01f ? $", moving with the player at {_carry.magnitude:0.0} m/s" : "")}.");
        }

        // Diagnostic: a freshly placed enemy that the game then kills within a few seconds - what was under it?
        static readonly Dictionary<nint, (float t, bool big, Vector3 pos)> _placedAt = new Dictionary<nint, (float t, bool big, Vector3 pos)>();
        /// <summary>
        /// Highest hip speed seen for each placed enemy during its first 6 s.
        /// </summary>
        static readonly Dictionary<nint, float> _maxSpeed = new Dictionary<nint, float>();
        /// <summary>
        /// Limits early-death reports to ten per round, counting both deaths and removals.
        /// </summary>
        static int _earlyDeaths;
        /// <summary>
        /// Follows each placed enemy for 6 s. It records its top hip speed; if it dies or starts
        /// being destroyed, it logs the floor, nearby kill volumes and speed. Deaths within 0.5 s
        /// also list the colliders around the drop spot. Enemies that leave the wave list within 6
        /// s are reported as removed.
        /// </summary>
        static void WatchEarlyDeaths(Il2CppSystem.Collections.Generic.List<Il2CppFemur.Actor> ai)
        {
            if (_placedAt.Count == 0) return;
            float now = Time.time;
            var seen = new HashSet<nint>();
            for (int i = 0; i < ai.Count; i++)
            {
                var a = ai[i];
                if (a == null || a.WasCollected) continue;
                nint key = a.Pointer;
                seen.Add(key);
                if (!_placedAt.TryGetValue(key, out var rec)) continue;
                // After 6 s the record is dropped silently; the enemy survived the window.
                if (now - rec.t > 6f) { _placedAt.Remove(key); _maxSpeed.Remove(key); continue; }
                try
                {
                    var rb = a.bodyHandeler?.Hips?.PartRigidbody;
                    if (rb != null) _maxSpeed[key] = Mathf.Max(_maxSpeed.TryGetValue(key, out var ms) ? ms : 0f, rb.velocity.magnitude);
                    var st = a.actorState;
                    if (st != Il2CppFemur.Actor.ActorState.Dead && st != Il2CppFemur.Actor.ActorState.BeingDestroyed) continue;
                    _placedAt.Remove(key);
                    // Post-increment, so the first ten reports (counter values 0 to 9) get
                    // through.
                    if (_earlyDeaths++ >= 10) continue;
                    Vector3 hips = Hips(a);
                    string floor = Ground(hips, 4f, out var fh) ? $"'{Name(fh.collider)}' {hips.y - fh.point.y:0.0} m below" : "no floor within 4 m";
                    WaampMod.V($"[early] '{MapState.CurrentMap}' {(rec.big ? "big " : "")}enemy went {st} {now - rec.t:0.0} s after dropping in at {Vec(rec.pos)}. " +
                             $"Now at {Vec(hips)}, floor {floor}, kill zone near: {KillZoneNear(hips, 1.5f)}, top hip speed {(_maxSpeed.TryGetValue(key, out var mx) ? mx : 0f):0.0} m/s.");
                    if (st == Il2CppFemur.Actor.ActorState.Dead && now - rec.t < 0.5f) WaampMod.V("[early]   died instantly; touching within 2 m of the drop spot: " + Touching(rec.pos, 2.0f) + ".");
                }
                catch { }
            }
            // Records for enemies missing from this frame's list mean the game removed them. They
            // are dropped either way, and reported only within the 6 s window.
            foreach (var key in _placedAt.Keys.Where(k => !seen.Contains(k)).ToList())
            { var rec = _placedAt[key]; _placedAt.Remove(key); if (now - rec.t < 6f && _earlyDeaths++ < 10) WaampMod.V($"[early] '{MapState.CurrentMap}' {(rec.big ? "big " : "")}enemy removed by the game {now - rec.t:0.0} s after dropping in at {Vec(rec.pos)}."); }
        }

        // Horizontal velocity of the player whose hips are at this spot.
        static Vector3 PlayerVelocity(Vector3 pos)
        {
            try
            {
                foreach (var o in UnityEngine.Object.FindObjectsOfType<Il2CppFemur.Actor>())
                {
                    if (o == null || o.IsAI || (Hips(o) - pos).sqrMagnitude > 0.01f) continue;
                    var rb = o.bodyHandeler?.Hips?.PartRigidbody;
                    if (rb == null) return Vector3.zero;
                    var v = rb.velocity; v.y = 0f;
                    return v.magnitude > 0.5f ? v : Vector3.zero;
                }
            }
            catch { }
            return Vector3.zero;
        }

        // Floor a couple of metres above a living player, somewhere around them and big enough to stand on
        static bool TryAbovePlayer(nint exclude, float margin, bool low, out Vector3 target, out Rigidbody platform, out string why)
        {
            target = default; platform = null; why = ""; _carry = Vector3.zero;

            // Flushes moved transforms into the physics scene, so the raycasts below see where
            // bodies actually are this frame.
            try { Physics.SyncTransforms(); } catch { }
            var players = LivingPlayers(exclude);
            if (players.Count == 0) { why = "no living players"; return false; }

            Vector3 p = players[UnityEngine.Random.Range(0, players.Count)];
            // The maxima are clamped to at least the minima, so a misconfigured range still gives
            // valid Random.Range bounds.
            float rMin = WaampMod.ScatterMinRadius.Value, rMax = Math.Max(rMin, WaampMod.ScatterMaxRadius.Value);
            float hMin = WaampMod.ScatterMinHeight.Value, hMax = Math.Max(hMin, WaampMod.ScatterMaxHeight.Value);
            if (low) { hMin = 1f; hMax = 1.5f; }   // low drop

            // A player with no floor within 6 m is treated as airborne, and the drop goes straight
            // above them at mid height.
            if (!Ground(p, 6f, out RaycastHit playerFloor))
            {
                target = p + Vector3.up * ((hMin + hMax) * 0.5f);
                why = "player in the air; straight above";
                return true;
            }
            // A moving floor body here makes SameFloor require the landing spot to be on that same
            // body.
            platform = playerFloor.collider.attachedRigidbody;   // the body the player stands on, if any
            if (platform == null || platform.isKinematic)
            {
                // The player's walking speed is carried over only on the raw low-drop list (ring
                // is not added here), and only when the floor is static or kinematic. Teleport
                // handles moving bodies through the platform argument.
                if (MapState.InList(WaampMod.LowDropMaps.Value, MapState.CurrentMap)) _carry = PlayerVelocity(p);
            }
            // Try spots around the player a number of times before falling back to straight above
            for (int attempt = 0; attempt < 20; attempt++)
            {
                // With a 2-4 m radius and a 0.8 m margin, tries 11-20 use 1-2 m and a 0.48 m
                // margin.
                float t = attempt < 10 ? 1f : 0.5f;                                  // second half of the tries: a bit closer
                float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                float r = UnityEngine.Random.Range(rMin, rMax) * t;
                Vector3 sp = p + new Vector3(Mathf.Cos(a) * r, UnityEngine.Random.Range(hMin, hMax), Mathf.Sin(a) * r);
                if (SafeLanding(sp, p, playerFloor, platform, attempt < 10 ? margin : margin * 0.6f))
                { target = sp; why = platform != null ? "near player, same platform" : "near player"; return true; }
            }
            Vector2 j = UnityEngine.Random.insideUnitCircle * 0.6f;
            target = p + new Vector3(j.x, (hMin + hMax) * 0.5f + (_stack++ % 4) * 0.9f, j.y);
            why = "above player (fallback)";
            return true;
        }

        // A spot acceptable to spawn on with player: clear of walls and kill zones, floor reasonably level and the same platform as body
        static bool SafeLanding(Vector3 p, Vector3 player, RaycastHit playerFloor, Rigidbody platform, float margin)
        {
            // Any non-trigger collider within 0.4 m of the spot rejects it, including walls, props
            // and actors' own colliders.
            if (Physics.CheckSphere(p, 0.4f, -1, QueryTriggerInteraction.Ignore)) return false;   // inside a wall
            if (!Ground(p, 8f, out RaycastHit floor)) return false;
            if (!SameFloor(floor, playerFloor, platform)) return false;

            // Look around in a fan around spot; no holes or ledges
            Vector3 probeTop = floor.point + Vector3.up * 0.5f;
            foreach (var d in Dirs8)
            {
                // Probes start 0.5 m above the floor and look down 2 m, so a hole or ledge at the
                // margin distance fails the spot.
                if (!Ground(probeTop + d * margin, 2f, out RaycastHit floor2) || !SameFloor(floor2, playerFloor, platform))
                    return false;   
            }

            // Same for footpath between body and drop
            Vector3 a = playerFloor.point, b = floor.point;     // floors below each
            float dist = Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));          // distance as seen from above
            // For example, a 1.0 m horizontal gap gives 4 steps, probed at 0.25, 0.5 and 0.75 of
            // the way; the end points already have their own floors.
            int steps = Mathf.Max(1, Mathf.CeilToInt(dist / 0.3f));                 // one probe every 0.3 m
            for (int s = 1; s < steps; s++)
            {
                Vector3 mid = Vector3.Lerp(a, b, s / (float)steps) + Vector3.up * 0.5f; 
                if (!Ground(mid, 2f, out RaycastHit midFloor) || !SameFloor(midFloor, playerFloor, platform))   // floor at this step must match the player's
                    return false;
            }
            // Kill volumes are checked both around the floor point and within 1 m of the drop
            // point itself.
            if (KillZoneNear(floor.point, margin) || InKillZone(p)) return false;   // no kill volumes near the floor or at the spot
            return true;
        }

        // Is there a kill volume right at or near the drop spot? (kill volume is an invisible lethal box somewhere.)
        static bool KillZoneNear(Vector3 floor, float radius)
        {
            if (KillZoneAtFloor(floor)) return true;
            foreach (var d in Dirs8) if (KillZoneAtFloor(floor + d * radius)) return true;
            return false;
        }

        // ===== "Ring" map =====
        static bool OnRing() { return MapState.Same(MapState.Norm(MapState.CurrentMap ?? ""), "ring"); }

        // Move any spawn point flagged as an enemy point out of the kill zone and onto the ring surface
        static void MoveRingRespawnPoints()
        {
            if (!OnRing()) return;
            var all = GBServerSpawnManager._spawnPoints;
            if (all == null) return;
            var offsets = new[] { new Vector3(1.5f, 0f, 0f), new Vector3(-1.5f, 0f, 0f) };  // two spots on the ring near its centre
            int n = 0;
            for (int i = 0; i < all.Count; i++)
            {
                var p = all[i];
                if (p == null) continue;
                var t = p._spawnPointType;
                // Points that also carry the Player flag are left where they are.
                if ((t & GBSpawnPoint.SpawnPointTypes.Enemy) == 0 || (t & GBSpawnPoint.SpawnPointTypes.Player) != 0) continue;
                if (n >= offsets.Length) break;
                try
                {
                    Vector3 was = p.transform.position, o = offsets[n];
                    if (!Ground(new Vector3(o.x, 6f, o.z), 8f, out RaycastHit hit)) { WaampMod.V($"[ring] no canvas found at {Vec(o)}; respawn point at {Vec(was)} left alone."); continue; }
                    p.transform.position = hit.point;
                    n++;
                    WaampMod.V($"[ring] respawn point '{p.gameObject.name}' moved from {Vec(was)} (in the kill zone) to {Vec(hit.point)} on '{Name(hit.collider)}'.");
                }
                catch (Exception e) { WaampMod.V("[ring] moving a respawn point failed: " + e.Message); }
            }
            if (n > 0) WaampMod.Log.Msg($"'ring': moved {n} respawn point(s) from the entrance onto the ring.");
        }

        // Big enemies have "Big" in their object path
        static bool IsBig(Il2CppFemur.Actor a)
        {
            try
            {
                string path = ""; for (var t = a.transform; t != null; t = t.parent) path = path.Length == 0 ? t.name : t.name + " < " + path;
                bool big = path.IndexOf("Big", StringComparison.OrdinalIgnoreCase) >= 0;
                if (_typesSeen.Add(path)) WaampMod.V($"[type] enemy object '{path}', scale {a.transform.lossyScale.x:0.00}, big={big}.");
                return big;
            }
            catch { return false; }
        }

        // Non-actor colliders in a sphere around a point, for early-death diagnostics
        static string Touching(Vector3 at, float r)
        {
            try
            {
                var hits = Physics.OverlapSphere(at, r, -1, QueryTriggerInteraction.Collide);
                var seen = new List<string>();
                foreach (var c in hits)
                {
                    if (c == null || c.GetComponentInParent<Il2CppFemur.Actor>() != null) continue;
                    seen.Add((c.isTrigger ? "trigger " : "") + "'" + Name(c) + "'" + (c.isTrigger ? $" (height {c.bounds.min.y:0.0} to {c.bounds.max.y:0.0}, {c.bounds.size.x:0}x{c.bounds.size.z:0} m)" : ""));
                    if (seen.Count >= 12) break;
                }
                return seen.Count == 0 ? "nothing" : string.Join(", ", seen);
            }
            catch (Exception e) { return "? " + e.Message; }
        }

        /// <summary>
        /// Floors within 1.5 m of height count as the same level. For example, y 2.0 against a
        /// player floor at 0.4 differs by 1.6 and fails. When the player stands on a rigidbody, the
        /// floor must belong to that same body.
        /// </summary>
        static bool SameFloor(RaycastHit floor, RaycastHit playerFloor, Rigidbody platform)
        {
            if (Mathf.Abs(floor.point.y - playerFloor.point.y) > 1.5f) return false;
            if (platform != null && floor.collider.attachedRigidbody != platform) return false;
            return true;
        }

        // Nearest thing below that isn't part of an actor (actors have colliders too)
        static bool Ground(Vector3 from, float maxDist, out RaycastHit hit)
        {
            hit = default;
            var hits = Physics.RaycastAll(from, Vector3.down, maxDist, -1, QueryTriggerInteraction.Ignore);
            if (hits == null) return false;
            bool found = false;
            foreach (var h in hits)
            {
                if (h.collider == null || h.collider.GetComponentInParent<Il2CppFemur.Actor>() != null) continue;
                if (!found || h.distance < hit.distance) { hit = h; found = true; }       // nearest actual floor
            }
            return found;
        }

        // Catches "Kill Actor" and lava-style trigger volumes.
        static bool InKillZone(Vector3 p)
        {
            var hits = Physics.OverlapSphere(p, 1f, -1, QueryTriggerInteraction.Collide);
            if (hits == null) return false;
            foreach (var c in hits)
                if (c != null && c.GetComponentInParent<KillVolume>() != null) return true;
            return false;
        }

        // Hips of living, grounded players, leaving one out
        static List<Vector3> LivingPlayers(nint exclude)
        {
            if (exclude == IntPtr.Zero) return LivingPlayers();
            _playersEx.Clear();
            foreach (var op in UnityEngine.Object.FindObjectsOfType<Il2CppFemur.Actor>())
            {
                try
                {
                    if (op == null || op.IsAI || op.Pointer == exclude) continue;
                    if (op.actorState == Il2CppFemur.Actor.ActorState.Dead || op.actorState == Il2CppFemur.Actor.ActorState.BeingDestroyed) continue;   // dead source, not a spawn source
                    Vector3 h = Hips(op);
                    if (Ground(h, 6f, out _)) _playersEx.Add(h);
                }
                catch { }
            }
            return _playersEx;
        }

        /// <summary>
        /// Filled once per frame; later calls in the same frame return the same list without
        /// scanning again.
        /// </summary>
        static List<Vector3> LivingPlayers()
        {
            if (_playersFrame == Time.frameCount) return _players;
            _playersFrame = Time.frameCount;
            _players.Clear();
            foreach (var op in UnityEngine.Object.FindObjectsOfType<Il2CppFemur.Actor>())
            {
                try
                {
                    if (op == null || op.IsAI || op.actorState == Il2CppFemur.Actor.ActorState.Dead) continue;
                    _players.Add(Hips(op));
                }
                catch { }
            }
            return _players;
        }

        /// <summary>
        /// Uses the hip rigidbody when there is one, since the root transform can lag behind a
        /// ragdoll body.
        /// </summary>
        static Vector3 Hips(Il2CppFemur.Actor a)
        {
            try { var rb = a.bodyHandeler?.Hips?.PartRigidbody; if (rb != null) return rb.position; } catch { }
            return a.transform.position;
        }


        //------------------------------Pathfinding -----------------------------------------

        static readonly Dictionary<nint, (int frame, Vector3 dir, bool overridden)> _steerCache = new Dictionary<nint, (int, Vector3, bool)>();
        /// <summary>
        /// Offsets in degrees from the direct line to the player. If all nine are unsafe, the
        /// chosen direction stays zero and the enemy is held still.
        /// </summary>
        static readonly float[] Fan = { 0, 30, -30, 60, -60, 90, -90, 135, -135 };   // first clear direction wins

        /// <summary>
        /// Navmesh test result per enemy, with the frame it was computed on.
        /// </summary>
        static readonly Dictionary<nint, (int frame, bool onMesh)> _meshCache = new Dictionary<nint, (int, bool)>();
        /// <summary>
        /// Direction the game last wrote over a WAAMP-set direction, shown in stuck reports.
        /// </summary>
        static readonly Dictionary<nint, Vector3> _gameDir = new Dictionary<nint, Vector3>();
        /// <summary>
        /// How many times the game has overwritten the direction for each enemy.
        /// </summary>
        static readonly Dictionary<nint, int> _gameOverwrites = new Dictionary<nint, int>();
        /// <summary>
        /// For each enemy: anchor position, start of the stuck timer, end of the current detour,
        /// turn side (+1 or -1) and consecutive detour count.
        /// </summary>
        static readonly Dictionary<nint, (Vector3 lastPos, float since, float until, int side, int tries)> _detour = new Dictionary<nint, (Vector3, float, float, int, int)>();
        static readonly float[] DetourAngles = { 90f, 60f, 120f, 135f };   // preferred turn away from the player, in degrees
        static int _steerLogged;
        /// <summary>
        /// Floor body under the enemy being steered. Steer sets it right before SafeStep reads it,
        /// so SafeStep is only correct inside a Steer call.
        /// </summary>
        static Rigidbody _currentPlatform;
        static bool _alwaysSteer;
        static int _detourLogged;

        /// <summary>
        /// Player mode with chase enabled: steers every living enemy still in the wave list. Only
        /// the first exception is logged, and _steerError is never reset.
        /// </summary>
        internal static void SteerAll()
        {
            if (Current != Mode.Player || !WaampMod.ChaseClosest.Value) return;
            try
            {
                var ai = GameManagerNew.Instance?.ActiveGameMode?.TryCast<GameMode_Waves>()?._aiActors;
                if (ai == null) return;
                for (int i = 0; i < ai.Count; i++)
                {
                    var a = ai[i];
                    if (a != null && !a.WasCollected && a.actorState != Il2CppFemur.Actor.ActorState.Dead) Steer(a);
                }
            }
            catch (Exception e) { if (!_steerError) { _steerError = true; WaampMod.Log.Warning("Steering: " + e.Message); } }
        }
        static bool _steerError;

        // Joystick-style pathfinding: no joystick on enemies, hence manual steering.
        internal static void Steer(Il2CppFemur.Actor ai)   // runs for every enemy every frame
        {
            if (Current != Mode.Player || ai == null || !WaampMod.ChaseClosest.Value) return;
            var ch = ai.controlHandeler;
            if (ch == null) return;

            // Pushed through a red door: keep pushing regardless of the game's input, or the next frame's game input erases it and it stalls right there.
            if (DoorPushDir(ai, out var pushDir)) { ch.direction = pushDir; ch.rawDirection = pushDir; return; }

            // If the game changed the direction we set last frame, note what it wanted (for stuck reports).
            if (_steerCache.TryGetValue(ai.Pointer, out var prev) && prev.overridden)
            {
                var now = ch.direction;
                if ((now - prev.dir).sqrMagnitude > 0.01f)
                {
                    _gameDir[ai.Pointer] = now; int k; _gameOverwrites[ai.Pointer] = _gameOverwrites.TryGetValue(ai.Pointer, out k) ? k + 1 : 1;
                }
            }

            // A second call in the same frame reapplies the cached direction instead of probing
            // again.
            if (_steerCache.TryGetValue(ai.Pointer, out var c) && c.frame == Time.frameCount)   
            {
                if (c.overridden) { ch.direction = c.dir; ch.rawDirection = c.dir; }
                return;
            }

            Vector3 me = Hips(ai);
            var players = LivingPlayers();
            if (players.Count == 0) return;
            Vector3 near = default; float nearSqr = float.MaxValue;
            foreach (var p in players)
            {
                Vector3 d = p - me; float s = d.sqrMagnitude;
                if (s < nearSqr) { nearSqr = s; near = p; }
            }
            // On the navmesh the game's AI is left in charge, unless this map always steers.
            if (!_alwaysSteer && OnNavMesh(ai, me)) { _steerCache[ai.Pointer] = (Time.frameCount, default, false); return; }
            Vector3 to = near - me; to.y = 0f;
            // 0.36 is 0.6 m squared, measured horizontally.
            if (to.sqrMagnitude < 0.36f) { _steerCache[ai.Pointer] = (Time.frameCount, default, false); return; }

            // Kept only for the first three log lines.
            Vector3 intent = ch.direction;                       // whatever the game wanted
            _currentPlatform = Ground(me, 4f, out RaycastHit body) ? body.collider.attachedRigidbody : null;
            Vector3 dir = Vector3.zero;
            bool found = false;
            // While detouring take a side angle; otherwise the first safe direction in the fan toward the player
            if (Detouring(ai, me, to.magnitude, out int side) && PickDetour(me, to.normalized, side, out dir)) found = true;
            if (!found) foreach (var off in Fan)
                {
                    Vector3 d = Quaternion.Euler(0f, off, 0f) * to.normalized;
                    if (SafeStep(me, d)) { dir = d; break; }
                }
            _steerCache[ai.Pointer] = (Time.frameCount, dir, true);
            ch.direction = dir; ch.rawDirection = dir;
            if (_steerLogged < 3) { _steerLogged++; WaampMod.V($"Steering enemy off-navmesh: game wanted {Vec(intent)}, now {Vec(dir)} toward player {Mathf.Sqrt(nearSqr):0.0} m away."); }
        }
        // Whether the enemy is within 1.5 m of the navmesh (rechecked every 15 frames)
        static bool OnNavMesh(Il2CppFemur.Actor ai, Vector3 at)
        {
            nint key = ai.Pointer;
            if (_meshCache.TryGetValue(key, out var c) && Time.frameCount - c.frame < 15) return c.onMesh;
            bool on = NavMesh.SamplePosition(at, out _, 1.5f, NavMesh.AllAreas);
            _meshCache[key] = (Time.frameCount, on);
            return on;
        }

        // --- wall behaviour --------------------------------------------------

        // An enemy stuck against a wall is sent sideways for a while (longer each time it happens).
        // True while enemy should ignore the player.
        static bool Detouring(Il2CppFemur.Actor ai, Vector3 me, float distToPlayer, out int side)
        {
            side = 0;
            nint key = ai.Pointer;
            float now = Time.time;

            if (!_detour.TryGetValue(key, out var d))    // First ever tick for this enemy
            {
                _detour[key] = (me, now, 0f, 1, 0);
                return false;
            }
            if (now < d.until) { side = d.side; return true; }                       // already mid-detour

            if ((me - d.lastPos).sqrMagnitude > 0.25f || distToPlayer < 1.5f)        // moved, or nearly there
            {
                // The detour count is kept when the enemy merely moved, so repeated blocks keep
                // lengthening the detours.
                _detour[key] = (me, now, 0f, d.side, distToPlayer < 1.5f ? 0 : d.tries);
                return false;
            }
            if (now - d.since < 1.5f) return false;                                   // not stuck long enough yet

            int tries = d.tries + 1;
            // Odd attempts turn +1 (right, since a positive yaw turns clockwise seen from above)
            // and even attempts turn left.
            side = tries % 2 == 1 ? 1 : -1;                                           // stuck again: take the other way
            float secs = Mathf.Min(1.5f + 0.5f * (tries - 1), 3.5f);
            // The stuck timer is set to the detour's end, so after a detour the enemy needs
            // another 1.5 s without moving before the next one.
            _detour[key] = (me, now + secs, now + secs, side, tries);
            if (_detourLogged++ < 6) WaampMod.V($"Enemy blocked at {Vec(me)} ({distToPlayer:0.0} m from a player); walking {(side > 0 ? "right" : "left")} for {secs:0.0} s.");
            return true;
        }

        // First of the preferred angles with safe floor and no wall ahead; otherwise the first with safe floor
        static bool PickDetour(Vector3 me, Vector3 toPlayer, int side, out Vector3 dir)
        {
            Vector3 fallBack = default; bool haveFallback = false;
            foreach (var a in DetourAngles)
            {
                Vector3 d = Quaternion.Euler(0f, a * side, 0f) * toPlayer;
                if (!SafeStep(me, d)) continue;
                if (!Blocked(me, d)) { dir = d; return true; }
                if (!haveFallback) { fallBack = d; haveFallback = true; }
            }
            dir = fallBack;
            return haveFallback;
        }

        // Wall/corner ahead of the enemy - a knee ray and a chest ray. -> i.e. would it bump into a wall?
        static bool Blocked(Vector3 me, Vector3 dir)
        {
            foreach (float h in new[] { -0.3f, 0.4f })
            {
                var hits = Physics.RaycastAll(me + Vector3.up * h, dir, ExitReached, -1, QueryTriggerInteraction.Ignore);   // chest checks for mid-height walls too
                foreach (var hit in hits)
                    if (hit.collider != null && hit.collider.GetComponentInParent<Il2CppFemur.Actor>() == null) return true;
            }
            return false;
        }

        // Walking that way doesn't step off the edge or into kill volume.
        static bool SafeStep(Vector3 from, Vector3 dir)
        {
            if (!Ground(from, 4f, out RaycastHit now)) return true;
            // Always-steer maps check two shorter steps; others one metre ahead.
            float[] dists = _alwaysSteer ? new[] { 0.6f, 1.2f } : new[] { 1f };
            foreach (var d in dists)
            {
                if (!Ground(from + dir * d + Vector3.up * 0.5f, 4f, out RaycastHit ahead)) return false;
                if (now.point.y - ahead.point.y > 1.2f) return false;
                if (_alwaysSteer && _currentPlatform != null && ahead.collider.attachedRigidbody != _currentPlatform) return false;   // stay on the current platform
                if (KillZoneAtFloor(ahead.point)) return false;
            }
            return true;
        }

        /// <summary>
        /// Sphere of 0.35 m centred 0.6 m above the floor point, triggers included, so a kill
        /// volume lying just over the floor is caught.
        /// </summary>
        static bool KillZoneAtFloor(Vector3 floor)
        {
            var hits = Physics.OverlapSphere(floor + Vector3.up * 0.6f, 0.35f, -1, QueryTriggerInteraction.Collide);
            if (hits == null) return false;
            foreach (var c in hits)
                if (c != null && c.GetComponentInParent<KillVolume>() != null) return true;
            return false;
        }


        // --------- Force teleport -------------------
        // Move the whole actor, not just the feet
        static void Teleport(Il2CppFemur.Actor a, Vector3 target, Rigidbody platform, Vector3 extraCarry)
        {
            var bodies = a.gameObject.GetComponentsInChildren<Rigidbody>(true).Where(r => r != null).ToArray();   // every rigidbody, not just the root
            // Actors with no rigidbodies just have their root moved to the target.
            if (bodies.Length == 0) { a.transform.position = target; return; }

            var was = bodies.Select(r => r.position).ToArray();
            Vector3 move = target - (was.Aggregate(Vector3.zero, (s, p) => s + p) / was.Length);   // how far the group's centre went
            Vector3 carry = Vector3.zero;
            // Point velocity includes rotation, so a spot on a spinning body gets its tangential
            // speed.
            try { if (platform != null && !platform.isKinematic) carry = platform.GetPointVelocity(target); } catch { }   // from a moving body
            // Platform speeds under 0.1 m/s are replaced by the caller's carry; callers pass zero
            // when there is none.
            if (carry.sqrMagnitude < 0.01f) carry = extraCarry;   // otherwise the carry the caller gave

            // The root moves first. Each body is then set from its recorded position, so children
            // dragged along by the root still end exactly at their old position plus the offset,
            // not offset twice.
            a.transform.position += move;
            for (int i = 0; i < bodies.Length; i++)
            {
                Vector3 p = was[i] + move;
                bodies[i].transform.position = p;     // keep the scene and physics transforms together
                bodies[i].position = p;
                bodies[i].velocity = carry;                          // conveyor belts / fan blades count
                bodies[i].angularVelocity = Vector3.zero;
            }

            // Put the navmesh agent where the body now is
            var bh = a.gameObject.GetComponentInChildren<BodyHandeler>(true);
            // The agent is warped only when a navmesh point within 4 m lies within 1.5 m of the
            // target in both X and Z; otherwise it is left where it was.
            if (bh != null && bh.agent != null && NavMesh.SamplePosition(target, out NavMeshHit onmesh, 4f, NavMesh.AllAreas))
            {
                if (Mathf.Abs(onmesh.position.x - target.x) < 1.5f && Mathf.Abs(onmesh.position.z - target.z) < 1.5f)
                    { bh.agent.Warp(onmesh.position); bh.ResetAgent(); }
            }
        }

        // --------------------- Stuck reports ----------------------
        static readonly Dictionary<nint, (Vector3 pos, float since, bool reported)> _stuck = new Dictionary<nint, (Vector3, float, bool)>();
        static int _stuckReports;
        /// <summary>
        /// Report budget per round; NewRound resets the count.
        /// </summary>
        const int MaxStuckReports = 8;

        /// <summary>
        /// Runs only with verbose logging. An enemy that stays within 0.5 m for 4 s while more than
        /// 1.5 m horizontally from the nearest player is reported once. Moving away resets the
        /// record, which also allows another report later.
        /// </summary>
        static void StuckReport(Il2CppSystem.Collections.Generic.List<Il2CppFemur.Actor> ai)
        {
            if (_stuckReports >= MaxStuckReports) return;
            for (int i = 0; i < ai.Count; i++)
            {
                var a = ai[i];
                if (a == null || a.WasCollected) continue;
                try
                {
                    var st = a.actorState;
                    if (st == Il2CppFemur.Actor.ActorState.Dead || st == Il2CppFemur.Actor.ActorState.BeingDestroyed) { _stuck.Remove(a.Pointer); continue; }
                    Vector3 me = Hips(a);
                    if (!_stuck.TryGetValue(a.Pointer, out var rec) || (me - rec.pos).sqrMagnitude > 0.25f) { _stuck[a.Pointer] = (me, Time.time, false); continue; }
                    if (rec.reported || Time.time - rec.since < 4f) continue;
                    var players = LivingPlayers();
                    if (players.Count == 0) continue;
                    Vector3 near = default; float sq = float.MaxValue;
                    foreach (var p in players) { float s = (p - me).sqrMagnitude; if (s < sq) { sq = s; near = p; } }
                    Vector3 to = near - me; to.y = 0f;
                    if (to.magnitude < 1.5f) continue;                         // close to a player; not stuck
                    _stuck[a.Pointer] = (rec.pos, rec.since, true); _stuckReports++;
                    WriteStuck(a, st, me, near);
                }
                catch (Exception e) { WaampMod.V("Stuck report failed: " + e.Message); }
            }
        }

        /// <summary>
        /// Logs the map, state, who is driving the enemy, the nearest player, the floor and what
        /// lies ahead at knee and chest height. It then adds hip speed, raw inputs, the game's
        /// overwrites and, when WAAMP steers, the verdict for every Fan angle.
        /// </summary>
        static void WriteStuck(Il2CppFemur.Actor a, Il2CppFemur.Actor.ActorState st, Vector3 me, Vector3 player)
        {
            string map = MapState.CurrentMap;
            bool onMesh = NavMesh.SamplePosition(me, out _, 1.5f, NavMesh.AllAreas);
            // Recomputed here from a fresh navmesh sample instead of the steering cache, so it can
            // differ from the last frame's actual decision.
            bool waampSteers = _alwaysSteer || !onMesh;
            Vector3 to = player - me; float updown = to.y; to.y = 0f; Vector3 dir = to.normalized;

            // Reports the nearest non-actor collider within 1.5 m along the direction to the
            // player, at the given height offset from the hips.
            string Front(float dy)                 // what the movement direction hits, 1.5 m away
            {
                foreach (var h in Physics.RaycastAll(me + Vector3.up * dy, dir, 1.5f, -1, QueryTriggerInteraction.Ignore))
                    if (h.collider != null && h.collider.GetComponentInParent<Il2CppFemur.Actor>() == null)
                        return $"'{Name(h.collider)}' at {h.distance:0.0} m";
                return "clear";
            }
            string grab = a.controlHandeler != null ? Vec(a.controlHandeler.direction) : "?";

            string floor = Ground(me, 4f, out RaycastHit fh) ? $"'{Name(fh.collider)}' {me.y - fh.point.y:0.0} m below hips" : "nothing within 4 m";

            WaampMod.Log.Msg($"[stuck] '{map}' enemy hasn't moved for 4 s at {Vec(me)} (state {st}). Driven by: {(waampSteers ? "WAAMP steering" : "the game's navmesh AI")} (navmesh within 1.5 m: {onMesh}). Input now {grab}.");
            WaampMod.Log.Msg($"[stuck]   closest player {to.magnitude:0.0} m away, {(updown >= 0 ? "+" : "")}{updown:0.0} m higher, at {Vec(player)}. Floor under enemy: {floor}.");
            WaampMod.Log.Msg($"[stuck]   toward player: knee {Front(-0.5f)}, chest {Front(+0.4f)}.");

            // the game's AI fights back so print more evidence
            try
            {
                var rb = a.bodyHandeler?.Hips?.PartRigidbody;
                var speed = rb != null ? $"{rb.velocity.magnitude:0.00} m/s" : "?";
                var gameIn = _gameDir.TryGetValue(a.Pointer, out var g) ? Vec(g) : "never seen overriding";   // what the game wanted when it last overwrote our direction
                int how = _gameOverwrites.TryGetValue(a.Pointer, out var n) ? n : 0;
                var ch = a.controlHandeler;
                var inputs = ch != null ? $"grab L={ch.leftGrab} R={ch.rightGrab}, run={ch.run}, onGround={ch.onGround}, jump={ch.jump}" : "?";
                WaampMod.Log.Msg($"[stuck]   hip speed {speed}; game's own input last seen {gameIn} (overwrote WAAMP {how} times); {inputs}.");
            }
            catch (Exception e) { WaampMod.Log.Msg("[stuck]   (extra state unavailable: " + e.Message + ")"); }

            if (waampSteers)
            {
                var fan = new System.Text.StringBuilder();
                // The format "+0;-0;0" prints a sign on non-zero angles, for example "+30:ok
                // -30:no-floor".
                foreach (var off in Fan) { Vector3 d = Quaternion.Euler(0f, off, 0f) * dir; fan.Append($" {off:+0;-0;0}:{WhyNot(me, d)}"); }
                WaampMod.Log.Msg($"[stuck]   WAAMP directions (angle:result):{fan}");
            }
        }

        // Why one direction is refused - no floor, a drop, a different platform, or a kill volume?
        static string WhyNot(Vector3 from, Vector3 dir)
        {
            if (!Ground(from, 4f, out RaycastHit now)) return "ok(airborne)";
            var plat = now.collider.attachedRigidbody;
            float[] dists = _alwaysSteer ? new[] { 0.6f, 1.2f } : new[] { 1f };
            string rise = null;
            foreach (var d in dists)
            {
                if (!Ground(from + dir * d + Vector3.up * 0.5f, 4f, out RaycastHit g)) return "no-floor";
                if (now.point.y - g.point.y > 1.2f) return $"drop{now.point.y - g.point.y:0.0}";
                if (_alwaysSteer && plat != null && g.collider.attachedRigidbody != plat) return "other-platform";
                if (KillZoneAtFloor(g.point)) return "killzone";
                if (rise == null && g.point.y - now.point.y > 0.6f) rise = $"ok(but {g.point.y - now.point.y:0.0} m up onto '{Name(g.collider)}')";
            }
            return rise ?? "ok";
        }

        /// <summary>
        /// Prefixes the parent's name to tell apart colliders with generic names; any failure gives
        /// "?".
        /// </summary>
        static string Name(Collider c)
        {
            try { return c.transform.parent != null ? c.transform.parent.name + "/" + c.name : c.name; } catch { return "?"; }
        }
        /// <summary>
        /// One decimal per axis keeps the log lines short.
        /// </summary>
        static string Vec(Vector3 v) { return $"({v.x:0.0}, {v.y:0.0}, {v.z:0.0})"; }
        /// <summary>
        /// Up to one decimal, dropping a trailing ".0", for example 3 instead of 3.0.
        /// </summary>
        static string Fmt(float f) { return f.ToString("0.#"); }
    }
}
