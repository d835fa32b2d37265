using System.Collections.Generic;
using UnityEngine;
using MIBENIX.Vehicle;
using MIBENIX.Powerups;

namespace MIBENIX.Race
{
    /// <summary>
    /// Per-racer race state: where you are on which route, laps, timing,
    /// and recovery. Progress is tracked in main-lane metres, which is what
    /// ranking, lap counting and forward-gate checking use.
    /// </summary>
    public class RacerProgress : MonoBehaviour
    {
        [Header("Identity")]
        public string racerName = "DRIVER";
        public bool isPlayer;
        public int startPosition = 1;

        // State
        [Header("State (read-only)")]
        public int Lap = 1;
        public int TotalLaps = 3;
        public int CheckpointIndex;
        public int Position = 1;
        public float TotalProgress { get; private set; }
        public float CurrentLapTime { get; private set; }
        public float TotalRaceTime { get; private set; }
        /// <summary>Best lap time this race; -1 until a lap has been completed.</summary>
        public float BestLapTime { get; private set; } = -1f;
        public bool Finished;
        /// <summary>The car is driving against the direction of its route.</summary>
        public bool WrongWay;
        /// <summary>This car has driven past the gate it was expected to reach.</summary>
        public bool MissedCheckpoint;
        /// <summary>Time of this car's own race finish; -1 until finished.</summary>
        public float FinishTime { get; private set; } = -1f;
        public bool freeRoam;

        public TrackPosition Where { get; private set; } = TrackPosition.None;
        private bool _crossedStartLine;
        private bool _timing;
        private float _wrongWayTimer;
        private float _stuckTimer;
        private float _upsideTimer;
        private float _lostTimer;
        private float _respawnCooldown;
        /// <summary>
        /// Starts far in the past so the first fall is never treated as a repeat within 8 s.
        /// </summary>
        private float _lastFallTime = -99f;
        /// <summary>
        /// Times of recent respawns, pruned to the last 20 seconds on each respawn.
        /// </summary>
        private readonly Queue<float> _recentResets = new Queue<float>();
        private TrackPosition _lastGood;
        private float _ghostTimer;
        private Collider[] _myColliders;
        private float _progressMark;
        private float _noProgressTimer;
        private float _underTimer;

        // ----- Recovery tuning -----
        [Header("Recovery")]
        [Tooltip("Metres below the road before a falling car is recovered.")]
        public float fallDepth = 11f;
        [Tooltip("Seconds upside down before recovery.")]
        public float upsideDownSeconds = 1.1f;
        [Tooltip("Seconds wedged (below 4 km/h) before recovery.")]
        public float stuckSeconds = 2.5f;
        [Tooltip("Seconds of ghosting after a respawn.")]
        public float ghostSeconds = 1.6f;

        public System.Action<RacerProgress> OnLapCompleted;
        public event System.Action<RacerProgress, string> OnRespawned;
        public System.Action<RacerProgress> OnFinished;

        public TrackCircuit Circuit { get; set; }
        public ArcadeVehicleController Car { get; private set; }

        // ------------------------------------------------------------------- init

        void Awake()
        {
            Car = GetComponent<ArcadeVehicleController>();
            _myColliders = GetComponentsInChildren<Collider>();
        }

        public void BeginRace(int totalLaps)
        {
            TotalLaps = totalLaps;
            Lap = 1;
            CheckpointIndex = 0;
            Finished = false;
            CurrentLapTime = 0f;
            TotalRaceTime = 0f;
            BestLapTime = -1f;
            FinishTime = -1f;
            TotalProgress = 0f;
            _timing = false;
            WrongWay = false;
            MissedCheckpoint = false;
            _crossedStartLine = false;
            RespawnCount = 0;
            // Starts from no previous position, because the car may have been placed anywhere on
            // the grid.
            Where = Circuit != null ? Circuit.Locate(transform.position, TrackPosition.None) : TrackPosition.None;
            _lastGood = Where;
        }

        /// <summary>
        /// Start the lap clock. Separated from BeginRace so the small
        /// grid-setup displacements before the start sequence do not count
        /// against the player's time.
        /// </summary>
        public void StartTiming() => _timing = true;

        /// <summary>Stop the race clock (the player's finish time).</summary>
        public void StopTiming() => _timing = false;

        // ------------------------------------------------------------- per frame

        void Update()
        {
            float dt = Time.deltaTime;

            if (_timing && !Finished)
            {
                CurrentLapTime += dt;
                TotalRaceTime += dt;
            }

            if (Circuit == null || Circuit.routes.Count == 0) return;

            // The previous position is passed in on every frame.
            Where = Circuit.Locate(transform.position, Where);

            UpdateProgress();
            UpdateLastGood();
            UpdateWrongWay(dt);
            if (!freeRoam) UpdateMissedCheckpoint();
            UpdateRecovery(dt);
            UpdateGhost(dt);
        }

        /// <summary>Continuous progress in main-lane metres, counted in whole laps.</summary>
        void UpdateProgress()
        {
            if (!Where.valid) return;

            float len = Circuit.TotalLength;
            float d = Where.mainDistance;

            // Before the first start-line crossing, a position in the second half of
            // the lap is really behind the line: the grid sits a few metres behind it.
            if (!_crossedStartLine && d > len * 0.5f)
                d -= len;

            // Right after the last gate, short distances are "just past the line"
            // rather than "one lap behind".
            int maxGate = Mathf.Max(0, Circuit.CheckpointCount - 1);
            if (CheckpointIndex == maxGate && d < len * 0.25f && _crossedStartLine)
                d += len;
            // Right after the start line (index 0), a high distance means the car
            // is just behind the line, not a lap ahead.
            if (CheckpointIndex == 0 && _crossedStartLine && d > len * 0.75f)
                d -= len;

            // Progress is whole laps plus the adjusted distance into this lap. With a 1000 m lap,
            // lap 2 and d = 30 it is 1030; on the grid before the line, d = 990 becomes -10.
            TotalProgress = (Lap - 1) * len + d;
        }

        void UpdateLastGood()
        {
            if (!Where.valid || Car == null || !Car.IsGrounded || WrongWay) return;
            TrackRoute r = Circuit.routes[Where.route];
            if (r.Has(Where.index, TrackFlag.Gap)) return;
            // Saved only while upright on the road: within 1.5 m of the edge, between 1.5 m below
            // and 3 m above the surface, and faster than 8 km/h.
            if (Mathf.Abs(Where.lateral) < r.HalfWidth(Where.index) + 1.5f && Where.verticalOffset > -1.5f && Where.verticalOffset < 3f
                && Car.SpeedKph > 8f)
                _lastGood = Where;
        }

        void UpdateWrongWay(float dt)
        {
            if (Car == null || Finished || !Where.valid) { WrongWay = false; return; }

            // Stationary at the start of a race is not "wrong way" - wait for the car to move.
            if (Car.SpeedKph < 12f) { _wrongWayTimer = 0f; WrongWay = false; return; }

            Vector3 route = Circuit.routes[Where.route].Forward(Where.index);
            Vector3 moving = Car.Body.linearVelocity;
            moving.y = 0f;
            // A dot product below -0.35 means the horizontal velocity is more than about 110
            // degrees off the route direction.
            bool opposing = Vector3.Dot(moving.normalized, route) < -0.35f;
            if (opposing) _wrongWayTimer += dt;
            else _wrongWayTimer = Mathf.Max(0f, _wrongWayTimer - dt * 2f);

            // Needs about 0.85 s of opposing motion. The 3 s timer below reads the same value.
            WrongWay = _wrongWayTimer > 0.85f;
        }

        void UpdateMissedCheckpoint()
        {
            if (Finished || !_crossedStartLine || Circuit.CheckpointCount == 0) { MissedCheckpoint = false; return; }

            int expected = (CheckpointIndex + 1) % Circuit.CheckpointCount;
            Checkpoint cp = Circuit.GetCheckpoint(expected);
            if (cp == null) return;

            float ahead = Circuit.SignedAhead(cp.mainDistance, Where.mainDistance);
            // A car counts as past its next gate once it is more than 45 m beyond it. Anything
            // beyond 40% of the lap is read as being behind the gate instead. With a 1000 m lap
            // the window is 45 to 400 m.
            bool missed = ahead > 45f && ahead < Circuit.TotalLength * 0.4f;

            if (missed && !MissedCheckpoint && isPlayer)
                Debug.Log($"[MISSED] {racerName} expected gate {expected} ({cp.routeName} main {cp.mainDistance:0}) " +
                          $"but is at {(Where.valid ? Circuit.routes[Where.route].name : "?")} main {Where.mainDistance:0} " +
                          $"pos={transform.position} lastGate={CheckpointIndex}");

            MissedCheckpoint = missed;

            // Too far past the gate: it was missed entirely (cut junction, bad line).
            if (ahead > 150f && ahead < Circuit.TotalLength * 0.4f)
                Respawn("missed checkpoint");
        }

        void UpdateRecovery(float dt)
        {
            if (Car == null || Finished) return;

            _respawnCooldown -= dt;
            // Respawn sets the cooldown to 1.2 s. Until it expires, no check here can respawn the
            // car again, including a manual reset.
            if (_respawnCooldown > 0f) return;

            // Manual reset
            if (isPlayer && Car.Input != null && Car.Input.ResetPressed && !Car.ControlLocked)
            { Respawn("reset"); return; }

            // Fell off - well below the road it is closest to while airborne.
            if (Where.valid && Car.IsAirborne && Where.verticalOffset < -fallDepth)
            { Respawn("fell"); return; }

            // Under the surface - a car that has punched through the road still grounds,
            // so depth cannot catch it.
            if (Where.valid && Car.IsGrounded)
            {
                TrackRoute route = Circuit.routes[Where.route];
                // Counts as under the road when more than 2.2 m below the surface and within 2 m
                // of the edge, but not over a gap.
                bool under = Where.verticalOffset < -2.2f
                          && Mathf.Abs(Where.lateral) < route.HalfWidth(Where.index) + 2f
                          && !route.Has(Where.index, TrackFlag.Gap);
                _underTimer = under ? _underTimer + dt : 0f;
                if (_underTimer > 1f) { _underTimer = 0f; Respawn("under road"); return; }
            }

            // Upside down
            _upsideTimer = transform.up.y < 0.3f ? _upsideTimer + dt : 0f;
            if (_upsideTimer > upsideDownSeconds) { Respawn("upside down"); return; }

            // Wedged - able to drive, but not moving
            bool couldMove = !Car.ControlLocked;
            // Only counts while controls are free, so a car held at the start or in a cutscene
            // lock is not respawned.
            _stuckTimer = couldMove && Car.SpeedKph < 4f ? _stuckTimer + dt : 0f;
            if (_stuckTimer > stuckSeconds) { Respawn("stuck"); return; }

            // Free-roam cars are exempt from the route-bound checks below.
            if (freeRoam) return;

            // Alive but not getting anywhere along the route. Progress is judged in
            // main-lane metres; the reference follows the furthest point reached, so
            // slow creep cannot keep the car from being recovered.
            if (Car.SpeedKph >= 60f && Where.valid)
            { _progressMark = Where.mainDistance; _noProgressTimer = 0f; }
            else if (couldMove && Where.valid)
            {
                float gained = Circuit.SignedAhead(_progressMark, Where.mainDistance);
                // Moving 20 m ahead of the mark, or a very large negative gap, moves the mark up
                // and restarts the clock.
                if (gained > 20f || gained < -Circuit.TotalLength * 0.4f)
                { _progressMark = Where.mainDistance; _noProgressTimer = 0f; }
                else _noProgressTimer += dt;
                // Eight seconds without passing the mark by 20 m triggers recovery. The mark is
                // reset first so the new position starts clean.
                if (_noProgressTimer > 8f) { _noProgressTimer = 0f; _progressMark = Where.mainDistance; Respawn("no progress"); return; }
            }

            // Lost - way off any route
            if (Where.valid)
            {
                float half = Circuit.routes[Where.route].HalfWidth(Where.index);
                // More than 40 m beyond the road edge for 4 s counts as off course.
                _lostTimer = Mathf.Abs(Where.lateral) > half + 40f ? _lostTimer + dt : 0f;
                if (_lostTimer > 4f) { Respawn("off course"); return; }
            }

            // Sustained wrong-way driving is recovered rather than left to loop forever.
            if (!isPlayer && _wrongWayTimer > 3f) Respawn("wrong way");
        }

        /// <summary>
        /// External recovery hook: respawns the racer unless it is finished or
        /// has just been respawned.
        /// </summary>
        public void RequestRespawn(string reason)
        {
            if (_respawnCooldown > 0f || Finished) return;
            Respawn(reason);
        }

        /// <summary>
        /// Four steps past the first gap found between 12 steps behind and 36
        /// steps ahead of `from`; -1 if there is none. Respawn uses it to drop a
        /// car that fell short past the jump instead of onto the takeoff ramp.
        /// </summary>
        static int PastJumpAhead(TrackRoute r, int from)
        {
            int n = r.points.Length;
            for (int off = -12; off < 36; off++)
            {
                int k = r.Wrap(from + off);
                if (!r.Has(k, TrackFlag.Gap)) continue;
                // Step past the gap and its landing: a point inside the gap is not a spawn.
                int j = k;
                // The count g is bounded by the point count, so a route flagged entirely as gap or
                // landing still ends the loop.
                for (int g = 0; g++ < n && (r.Has(j, TrackFlag.Gap) || r.Has(j, TrackFlag.Landing)); j = r.Wrap(j + 1)) { }
                return r.Wrap(j + 4);
            }
            return -1;
        }

        /// <summary>Puts the car back on the track.</summary>
        public void RespawnOnTrack() => Respawn("stuck");

        void Respawn(string reason)
        {
            if (Circuit == null || Car == null || Circuit.routes.Count == 0) return;

            TrackPosition prev = Where;
            Debug.Log($"[RESPAWN] {racerName} {reason} at {(prev.valid ? Circuit.routes[prev.route].name : "?")} " +
                      $"d={prev.mainDistance:0} lat={prev.lateral:0.0} pos={transform.position} spd={Car.SpeedKph:0}");
            _respawnCooldown = 1.2f;
            // Timers are cleared so conditions measured before the teleport cannot trigger a
            // second respawn right after it.
            _stuckTimer = _upsideTimer = _lostTimer = _wrongWayTimer = _noProgressTimer = 0f;

            // Respawn target: after a missed gate, in front of that gate; otherwise
            // the last reliable position. A car that fell from a crossing route is
            // put back on the main route before that crossing.
            TrackPosition target;
            if (MissedCheckpoint)
            {
                // Just before the missed gate, so the gate counts when it is reached.
                Checkpoint cp = Circuit.GetCheckpoint((CheckpointIndex + 1) % Circuit.CheckpointCount);
                // Always on route 0, 10 m before the gate, so driving forward crosses it.
                target = new TrackPosition { route = 0, index = Circuit.MainIndexAt(cp.mainDistance - 10f), valid = true };
            }
            else if (_lastGood.valid) target = _lastGood;
            else target = Circuit.Locate(transform.position, TrackPosition.None);

            if ((reason == "water" || reason == "lava" || reason == "fell" || reason == "under road") && target.route != 0 && target.route < Circuit.routes.Count)
            {
                TrackRoute crossing = Circuit.routes[target.route];
                if (crossing.joinFrom >= 0f)
                    target = new TrackPosition { route = 0, index = Circuit.MainIndexAt(crossing.joinFrom - 25f), valid = true };
                // Remember which crossing the car just fell from.
                FellFromRoute = crossing;
            }

            // Three resets within twenty seconds: go back to the main route
            // before the crossing.
            _recentResets.Enqueue(Time.time);
            // Example: resets at 0, 5 and 12 s leave three entries, so the third one sends the car
            // back to route 0.
            while (_recentResets.Count > 0 && Time.time - _recentResets.Peek() > 20f)
                _recentResets.Dequeue();
            if (_recentResets.Count >= 3 && target.route != 0)
            {
                TrackRoute crossing = Circuit.routes[target.route];
                target = new TrackPosition { route = 0, index = Circuit.MainIndexAt(crossing.joinFrom - 25f), valid = true };
                FellFromRoute = crossing;
            }

            // Another fall soon after the last one: go further back along the route.
            if ((reason == "water" || reason == "lava" || reason == "fell" || reason == "under road") && Time.time - _lastFallTime < 8f)
                target = new TrackPosition { route = target.route, index = Circuit.routes[target.route].Wrap(target.index - 20), valid = true };
            // Recorded only after the 8 s check, so that check compares against the previous fall.
            if (reason == "water" || reason == "lava" || reason == "fell" || reason == "under road") _lastFallTime = Time.time;

            TrackRoute pick = Circuit.routes[target.route];

            // Drop near where the car was on the road, a few metres behind.
            int idx = pick.Wrap(target.index - 4);

            // After a hazard near a jump, land past the gap; otherwise step back
            // off gaps, landings, takeoffs and merges, and off the ramp itself.
            int past = (reason == "water" || reason == "lava" || reason == "under road") ? PastJumpAhead(pick, target.index) : -1;
            if (past >= 0)
                idx = past;
            else
            { for (int s = 0; s++ < 80 && (pick.Has(idx, TrackFlag.Gap) || pick.Has(idx, TrackFlag.Landing) || pick.Has(idx, TrackFlag.Takeoff) || pick.Has(idx, TrackFlag.Merged)); idx = pick.Wrap(idx - 1)) { }
              // A spawn on or before a takeoff is moved 3 steps before the foot of the climb, so
              // the car can build speed for the jump.
              if (pick.Has(idx, TrackFlag.Takeoff) || IsOnRamp(pick, idx)) idx = RampStart(pick, idx) - 3; idx = pick.Wrap(idx); }

            // Spawn in a lane chosen from the start position, so several racers
            // respawning at once do not all land on the same line.
            int slot = startPosition % 3 - 1;
            int blockMask = LayerMask.GetMask("Barrier", "Scenery", "Default");
            Vector3 spawnPos = Vector3.zero;
            Vector3 spawnFwd = Vector3.forward;
            bool placed = false;
            // Tries up to six points, 6 steps apart, reaching 30 steps behind idx.
            for (int back = 0; back < 6 && !placed; back++)
            {
                int k = pick.Wrap(idx - back * 6);
                if (pick.Has(k, TrackFlag.Gap)) continue;   // no road to land on in a gap
                spawnFwd = pick.Forward(k);
                Vector3 rightP = pick.Right(k);
                // Keeps the lane offset 2.5 m inside the edge, but allows at least 2 m either side
                // of centre.
                float half = Mathf.Max(2f, pick.HalfWidth(k) - 2.5f);
                // Slots are tried preferred-first, then the road centre, then the others.
                foreach (int off in new[] { slot, 0, -slot, 1, -1 })
                {
                    // Slot 1 places the car 3.2 m right of centre, clamped to the road. The 0.9 m
                    // lift drops it onto the surface.
                    Vector3 p = pick.Point(k) + rightP * Mathf.Clamp(off * 3.2f, -half, half) + Vector3.up * 0.9f;
                    // Skip spots blocked by barriers, scenery or other cars.
                    if (!Physics.CheckBox(p + Vector3.up * 0.35f, new Vector3(1.1f, 0.55f, 2.4f),
                            Quaternion.LookRotation(spawnFwd, Vector3.up), blockMask, QueryTriggerInteraction.Ignore))
                    { spawnPos = p; idx = k; placed = true; break; }
                }
            }
            // Every spot is blocked: fall back to the route centre.
            if (!placed)
            {
                spawnFwd = pick.Forward(idx);
                spawnPos = pick.Point(idx) + Vector3.up * 0.9f;
            }

            float resumeMs = Mathf.Min(Car.SpeedMs, 50f) * 0.6f;
            // Converts the route's km/h minimum to m/s with 5% extra. For example, 36 km/h becomes
            // 10.5.
            float minSpeed  = pick.MinSpeed(idx) / VehicleConfig.MsToKph * 1.05f;
            float resume    = Mathf.Max(resumeMs, minSpeed, 16f);
            Car.Teleport(spawnPos, Quaternion.LookRotation(spawnFwd, Vector3.up), resume);

            // Located from scratch, because the spawn point can be on a different route than
            // before.
            Where = Circuit.Locate(spawnPos, TrackPosition.None);
            _progressMark = Where.mainDistance;

            // Skipping the gap skips the gates on it too: credit them, or
            // missed-checkpoint detection would expect a gate the car has passed.
            if (past >= 0 && _crossedStartLine && Circuit.CheckpointCount > 0)
            {
                // Credits at most two gates, each within 200 m behind the car. It stops before the
                // finish line, so a lap is still counted only through NotifyCheckpoint.
                for (int step = 0; step < 2; step++)
                {
                    int nextIdx = (CheckpointIndex + 1) % Circuit.CheckpointCount;
                    Checkpoint next = Circuit.GetCheckpoint(nextIdx);
                    if (next == null || next.isFinishLine) break;
                    float ahead = Circuit.SignedAhead(next.mainDistance, Where.mainDistance);
                    if (ahead <= 0f || ahead > 200f) break;
                    CheckpointIndex = nextIdx;
                }
            }

            MissedCheckpoint = false;
            RespawnCount++;

            BeginGhost();

            // Clear any powerup hazard at the spawn point.
            foreach (Collider hit in Physics.OverlapSphere(
                spawnPos, 6f, ~0, QueryTriggerInteraction.Collide))
            {
                // Removes hazard objects within 6 m of the spawn so the car does not land on one.
                PowerupHazard h = hit.GetComponentInParent<PowerupHazard>();
                if (h != null) Destroy(h.gameObject);
            }

            OnRespawned?.Invoke(this, reason);
        }

        /// <summary>True when a takeoff lies shortly ahead with no gap before it.</summary>
        static bool IsOnRamp(TrackRoute r, int idx)
        {
            for (int k = 1; k < 25; k++)
            {
                int n = r.Wrap(idx + k);
                if (r.Has(n, TrackFlag.Gap)) return false;
                // A takeoff 18 or more steps ahead does not count as being on its ramp.
                if (r.Has(n, TrackFlag.Takeoff)) return k < 18;
            }
            return false;
        }

        /// <summary>First point of the climb idx is on, at most 30 steps back.</summary>
        static int RampStart(TrackRoute r, int idx)
        {
            int k = idx;
            for (int i = 0; i < 30; i++)
            {
                // The climb ends where the next step back rises by less than 0.05 m.
                if (r.Point(k).y - r.Point(k - 1).y < 0.05f) break;
                k--;
            }
            return k;
        }

        public int RespawnCount { get; private set; }

        /// <summary>The crossing route the car last fell from.</summary>
        public TrackRoute FellFromRoute { get; private set; }

        void BeginGhost()
        {
            // Clears any earlier ghosting first, so those collider pairs are restored before the
            // list is rebuilt.
            EndGhost();
            _ghostTimer = ghostSeconds;
            // Awake may not have run yet, so the colliders are fetched here when missing.
            if (_myColliders == null) _myColliders = GetComponentsInChildren<Collider>();
            foreach (ArcadeVehicleController racer in Slipstream.Cars)
            {
                if (racer == null || racer == Car) continue;
                foreach (Collider other in racer.GetComponentsInChildren<Collider>())
                {
                    if (other.isTrigger) continue;
                    foreach (Collider mine in _myColliders)
                    {
                        if (mine == null || mine.isTrigger) continue;
                        Physics.IgnoreCollision(mine, other, true);
                    }
                    _ghosted.Add(other);
                }
            }
        }

        private readonly List<Collider> _ghosted = new List<Collider>();

        void UpdateGhost(float dt)
        {
            if (_ghostTimer <= 0f) return;
            _ghostTimer -= dt;
            if (_ghostTimer <= 0f) EndGhost();
        }

        void EndGhost()
        {
            if (_myColliders == null) return;
            foreach (Collider c in _ghosted)
            {
                if (c == null) continue;
                foreach (Collider mine in _myColliders)
                {
                    if (mine != null && !mine.isTrigger) Physics.IgnoreCollision(mine, c, false);
                }
            }
            _ghosted.Clear();
        }

        public bool IsGhosted => _ghostTimer > 0f;

        /// <summary>
        /// Restores collisions with other cars if this one is removed while ghosted.
        /// </summary>
        void OnDestroy() => EndGhost();

        // ----------------------------------------------------------- checkpoints

        public void NotifyCheckpoint(Checkpoint cp)
        {
            if (Finished || Circuit == null) return;

            int expected = (CheckpointIndex + 1) % Circuit.CheckpointCount;
            // Gates out of order and repeat passes of the current gate are ignored.
            if (cp.index != expected) return; // not the next gate in order
            CheckpointIndex = cp.index;
            if (isPlayer && AI.RaceAI.ForceBranch != null)
                Debug.Log($"[GATE] {racerName} passed {cp.index} on {cp.routeName} (main {cp.mainDistance:0}) where={Where.mainDistance:0}");

            // Any accepted gate means the car is past the start line. After this, UpdateProgress
            // stops treating the second half of the lap as behind the grid.
            _crossedStartLine = true;
            MissedCheckpoint = false;

            // A lap ends only at gate 0 flagged as the finish line.
            if (cp.isFinishLine && cp.index == 0)
            {
                // The first completed lap always sets BestLapTime, because it starts at -1.
                if (BestLapTime < 0f || CurrentLapTime < BestLapTime) BestLapTime = CurrentLapTime;
                CurrentLapTime = 0f;
                Lap++;
                OnLapCompleted?.Invoke(this);

                if (Lap > TotalLaps)
                {
                    // Lap is held at TotalLaps so displays never show a lap beyond the race.
                    Lap = TotalLaps;
                    Finished = true;
                    FinishTime = TotalRaceTime;
                    _timing = false;
                    OnFinished?.Invoke(this);
                }
            }
        }

        /// <summary>Higher = further ahead in the race. Used to rank positions.</summary>
        public double RankingScore
        {
            get
            {
                // Finishers outrank everyone still driving, and between finishers
                // the one who finished first is ahead.
                if (Finished) return 1_000_000_000.0 - FinishTime;
                return TotalProgress;
            }
        }
    }
}
