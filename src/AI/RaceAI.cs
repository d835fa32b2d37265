using System.Linq;
using MIBENIX.Core;
using MIBENIX.Powerups;
using MIBENIX.Race;
using MIBENIX.Vehicle;
using UnityEngine;

namespace MIBENIX.AI
{
    /// Course-following driver that plays with the same physics as the player.
    /// It reads the hand-authored TrackCircuit for the racing line, target speeds,
    /// drift spots and jumps, then drives a pursuit point down that line — easing
    /// toward the ahead-line each frame so it weaves through traffic instead of
    /// grinding along a wall. Difficulty (speed, cornering, power-ups) is a scalar
    /// profile, not a different brain, so there is one physics and one track model
    /// for player and kart alike — which is what makes the race feel like one thing.
    [RequireComponent(typeof(ArcadeVehicleController))]
    public class RaceAI : MonoBehaviour
    {
        public TrackCircuit circuit;
        public DifficultyProfile profile;
        public AiPersonality personality = AiPersonality.Balanced;

        /// Debug: when set, every kart takes the route with this name at each fork.
        public static string ForceBranch;

        [Header("Driving")]
        [Tooltip("Base look-ahead distance, metres, plus this many seconds of travel.")]
        [SerializeField] float lookAheadBase = 9f;
        [SerializeField] float lookAheadSeconds = 0.42f;
        [SerializeField] float steerGain = 2.3f;
        [Tooltip("How far ahead corners and jumps are scanned, metres.")]
        [SerializeField] float scanDistance = 170f;

        [Header("Avoidance")]
        [SerializeField] float avoidRange = 18f;
        [SerializeField] LayerMask vehicleMask = ~0;

        static readonly Collider[] _hits = new Collider[16];

        readonly ScriptedVehicleInput _input = new();
        ArcadeVehicleController _car;
        RacerProgress _progress;

        TrackPosition _where = TrackPosition.None;
        int _plannedBranch = -1;          // route to take at the next fork, -1 = main
        float _lateral;                   // current line offset, ±
        float _lateralTarget;             // where it is easing toward
        float _steerSmoothed;
        float _wanderSeed;
        float _mistakeTimer;
        float _stuckTimer;
        float _reverseTimer;
        float _driftHold;
        float _driftCooldown;
        int _decidedFork = -1;

        public string StateLabel { get; private set; } = "cruise";
        public float TargetSpeedKph { get; private set; }
        public int PlannedBranch => _plannedBranch;

        // Personality reads as character: the same line and the same corner held
        // differently. Traits only bend the existing race cadence and shortcut
        // gate — there is no second brain.
        struct Traits
        {
            public float shortcutBias;   // added to the route-commit pick chance
            public float brakeLate;      // scales the braking the driver counts on
            public float cornerBonus;    // scales how fast the corners are held
            public float driftUse;       // scales drift eagerness
            public float lineError;      // scales lateral wander
            public float mistakes;       // scales per-second mistake chance
            public float avoidance;      // scales how fiercely traffic is read
            public float padSeek;        // scales boost-within-reach holding
        }

        // One profile per value of AiPersonality (none is a second brain — only pick
        // odds, lateral wander, and this static cadence change).
        static Traits TraitsFor(AiPersonality p)
        {
            switch (p)
            {
                case AiPersonality.Aggressive:
                    // Straight lines, late braking, close air.
                    return new Traits { shortcutBias = 0.10f, brakeLate = 1.10f, cornerBonus = 0.00f,
                        driftUse = 0.65f, lineError = 1.20f, mistakes = 1.20f, avoidance = 0.45f, padSeek = 0.60f };
                case AiPersonality.Technical:
                    // Clean inside line, holds corners, reads traffic.
                    return new Traits { shortcutBias = 0.00f, brakeLate = 0.97f, cornerBonus = 0.05f,
                        driftUse = 1.00f, lineError = 0.60f, mistakes = 0.60f, avoidance = 1.00f, padSeek = 1.00f };
                case AiPersonality.RiskTaker:
                    // Shortcuts, exotics, boost stacking.
                    return new Traits { shortcutBias = 0.40f, brakeLate = 1.14f, cornerBonus = 0.02f,
                        driftUse = 0.85f, lineError = 1.30f, mistakes = 1.60f, avoidance = 0.80f, padSeek = 0.90f };
                default:
                    // Balanced.
                    return new Traits { shortcutBias = 0.00f, brakeLate = 1.00f, cornerBonus = 0.02f,
                        driftUse = 0.80f, lineError = 1.00f, mistakes = 1.00f, avoidance = 1.00f, padSeek = 0.80f };
            }
        }

        void Awake()
        {
            _car = GetComponent<ArcadeVehicleController>();
            _progress = GetComponent<RacerProgress>();
            _car.Input = _input;
            _wanderSeed = Random.value * 100f;
        }

        // This driver's character, chosen once per entrant so the pack differs.
        // (Start runs once; a runtime-spawned kart reaches it on its first frame, before it accelerates.)
        void Start()
        {
            _traits = TraitsFor(personality);
        }

        Traits _traits;

        void FixedUpdate()
        {
            if (!circuit || !_car || !profile || circuit.Main == null) return;
            // While control is locked the input is cleared, so no throttle or steer carries over
            // from before the lock.
            if (_car.ControlLocked) { _input.Clear(); return; }
            if (_progress && _progress.Finished)
            {
                // Crossed the line: hold a cruise instead of running off the end of the course.
                _input.throttle = 0.25f; _input.brake = 0f; _input.handbrake = false; return;
            }

            float dt = Time.fixedDeltaTime;
            // Use the race manager's position estimate; fall back to our own before it exists.
            _where = _progress && _progress.Where.valid
                ? _progress.Where
                : circuit.Locate(transform.position, _where);
            if (!_where.valid) return;

            // Forks are planned before sampling, because Sample only turns onto a branch once
            // _plannedBranch names it.
            PlanForks();

            // Reversing takes over the whole frame; none of the steering, pedal, drift or mistake
            // steps run while it lasts.
            if (Recovering(dt)) return;

            UpdateLateral(dt);

            // ---- target a point down the line -------------------------------
            float speed = _car.SpeedMs;
            // The look-ahead grows with speed: at 30 m/s it is 9 + 30 × 0.42 = 21.6 m down the
            // line.
            float ahead = lookAheadBase + speed * lookAheadSeconds;
            PathPoint here = Sample(ahead);

            float offset = _lateral + Wander();
            // Hold the line ON the road: scrambling to dodge built up offsets a wall can't contain.
            float margin = circuit.routes[_where.route].HalfWidth(_where.index) - Mathf.Abs(_where.lateral);
            // Inside 2.5 m of the edge the offset is pulled back toward the centre, 2.2 m per
            // metre of shortfall. A margin of 1 m pulls it back by 3.3 m.
            if (margin < 2.5f) offset -= Mathf.Sign(_where.lateral) * (2.5f - margin) * 2.2f;
            // The aim point keeps at least 1.8 m off each edge. On a road narrower than 3.6 m the
            // clamp bounds cross over.
            offset = Mathf.Clamp(offset, -here.halfWidth + 1.8f, here.halfWidth - 1.8f);

            Vector3 target = here.point + here.right * offset;

            // ---- steering: pure pursuit in the car's own frame.
            float steer = PursuitSteer(target);

            // ---- speed: corners, target speed, hills -------------------------
            float targetKph = TargetSpeed(out var floorKph);
            ApplyPedals(targetKph, floorKph);

            ApplyDrift(dt, ref steer);
            ApplyMistakes(dt, ref steer);

            // This is an exponential low-pass filter with time constant reactionTime, floored at
            // 0.02 s. With dt 0.02 and reactionTime 0.2, each step covers about 9.5% of the gap.
            float smooth = 1f - Mathf.Exp(-dt / Mathf.Max(0.02f, profile.reactionTime));
            _steerSmoothed = Mathf.Lerp(_steerSmoothed, steer, smooth);
            _input.steer = Mathf.Clamp(_steerSmoothed, -1f, 1f);
            _input.airPitch = 0f;
        }

        // ---- path sampling ----------------------------------------------

        struct PathPoint
        {
            public Vector3 point, forward, right;
            public float halfWidth, speedHint, minSpeed;
            public TrackFlag flags;
            public int route, index;
            public float radius;
            public float lateralCap;
        }

        // Walk the racing line a given arc distance forward, continuing onto shortcuts
        // once committed to one.
        PathPoint Sample(float ahead)
        {
            int route = _where.route;
            int i = _where.index;
            TrackRoute r = circuit.routes[route];
            float remaining = 0f;
            int guard = 0;

            // The guard caps the walk at 4000 segments, so a route with zero-length segments
            // cannot spin forever.
            while (remaining < ahead && guard++ < 4000)
            {
                if (r.IsMain)
                {
                    if (_plannedBranch > 0)
                    {
                        TrackRoute b = circuit.routes[_plannedBranch];
                        float want = r.MainDistance(i);
                        float d = circuit.SignedAhead(want, b.joinFrom);
                        // The kart only turns onto the branch when the main line has reached its
                        // joinFrom, within 2.5 m ahead of it. A sample that starts past that
                        // window stays on the main line.
                        if (d >= 0f && d < 2.5f) { route = _plannedBranch; r = b; i = 0; continue; }
                    }
                    // The main route wraps around, so the walk carries on from the last point onto
                    // the first.
                    int ni = r.Wrap(i + 1);
                    remaining += Vector3.Distance(r.points[i], r.points[ni]);
                    i = ni;
                }
                else
                {
                    // At the end of a branch the walk rejoins the main line at joinTo, then goes
                    // on counting distance.
                    if (i >= r.Count - 1)
                    {
                        float rejoin = r.joinTo;
                        route = 0; r = circuit.Main;
                        i = circuit.MainIndexAt(rejoin);
                        continue;
                    }
                    remaining += Vector3.Distance(r.points[i], r.points[i + 1]);
                    i++;
                }
            }
            return new PathPoint
            {
                point = r.Point(i), forward = r.Forward(i), right = r.Right(i),
                halfWidth = r.HalfWidth(i), speedHint = r.SpeedHint(i), minSpeed = r.MinSpeed(i),
                flags = r.Flags(i), route = route, index = i,
                radius = TrackCircuit.RadiusOn(r, i),
                lateralCap = r.surface.Length > 0
                    ? SurfaceProfiles.Get((SurfaceType)r.surface[r.Wrap(i)]).lateralCap
                    : 1f
            };
        }

        /// Decide — and stick to — a branch as we approach its fork.
        void PlanForks()
        {
            // While on a branch, the plan simply follows the route the kart is already on.
            if (_where.route != 0) { _plannedBranch = _where.route; return; }

            // Already committed: hold the choice until the branch is past, or until
            // we genuinely never reach it (ran off the ramp onto some other route).
            if (_plannedBranch > 0)
            {
                TrackRoute committed = circuit.routes[_plannedBranch];
                int rejoin = 0;
                while (rejoin < committed.Count - 1 && committed.Has(rejoin, TrackFlag.Merged)) rejoin++;

                // Behind us on the line: the fork has gone by.
                float behind = circuit.SignedAhead(committed.joinFrom, committed.MainDistance(rejoin));
                float ahead = circuit.SignedAhead(committed.joinFrom, _where.mainDistance);

                // If we're close to the line and not approaching the branch, we missed it.
                bool near = false;
                Vector3 pos = transform.position;
                for (int j = rejoin; j < Mathf.Min(committed.Count, rejoin + 80); j++)
                {
                    Vector3 p = committed.points[j];
                    // Only ground position is compared, against 1.5 × halfWidth². Height must
                    // match within 4 m, so a route above or below does not count as near.
                    if ((new Vector2(p.x - pos.x, p.z - pos.z)).sqrMagnitude < committed.HalfWidth(j) * committed.HalfWidth(j) * 1.5f
                        && Mathf.Abs(p.y - pos.y) < 4f) { near = true; break; }
                }
                // The plan is dropped only when the kart is off the branch and more than 12 m past
                // the shared section.
                if (!near && ahead > Mathf.Max(12f, behind + 12f))
                {
                    if (ForceBranch != null && _progress != null && _progress.isPlayer)
                        Debug.Log($"[FORK] gave up on {committed.name}: past {ahead:0} m (shared {behind:0} m), where={_where.mainDistance:0}");
                    _plannedBranch = -1;   // missed it: fold back to the main line
                }
                return;
            }

            // Not committed yet: decide as each branch comes into view. A decided fork that has left
            // the view is decided afresh when the kart comes round to it again.
            if (!circuit.BranchesLeavingAhead(_where.mainDistance, 150f).Contains(_decidedFork))
                _decidedFork = -1;
            foreach (int bi in circuit.BranchesLeavingAhead(_where.mainDistance, 150f))
            {
                // Each fork is decided once. Repeated calls while the same branch stays in view do
                // not re-roll the choice.
                if (bi == _decidedFork) continue;
                _decidedFork = bi;
                TrackRoute c = circuit.routes[bi];
                if (ForceBranch != null)
                {
                    // Forced-route diagnostic: every kart goes one way.
                    _plannedBranch = c.name == ForceBranch ? bi : -1;
                    if (_progress != null && _progress.isPlayer)
                        Debug.Log($"[FORK] plan {c.name} -> {_plannedBranch} at where={_where.mainDistance:0}");
                    return;
                }
                // A racer who just fell off this route must not commit back to it — that
                // is what locked AI karts in a loop forever.
                if (_progress != null && _progress.FellFromRoute == c) { _plannedBranch = -1; return; }
                // Weigh the route's risk against the driver's shortcut bias and
                // cornering skill (difficulty scalars - no second brain).
                float cs = profile.cornerSpeed;
                // Example for Balanced, risk 0.5 and cornerSpeed 1.0: 0.55 - 0.5 × 0.45 + 0.1 ×
                // 0.8 = 0.405. A route whose kind is not "Shortcut" drops to 0.255.
                float eagerness = 0.55f + _traits.shortcutBias
                                  - c.risk * (0.45f - _traits.shortcutBias * 0.6f) + (cs - 0.9f) * 0.8f;
                if (c.kind != "Shortcut") eagerness -= 0.15f;
                // The clamp keeps the pick chance between 8% and 92%, so no driver always or never
                // takes a route.
                _plannedBranch = Random.value < Mathf.Clamp(eagerness, 0.08f, 0.92f) ? bi : -1;
                return;
            }
        }

        // ---- steering & speed --------------------------------------------

        /// Altitude-blind pure pursuit: steer at the target's bearing in the car's own
        /// frame, ignoring its height, so a bridge overhead does not read as a turn.
        float PursuitSteer(Vector3 target)
        {
            Vector3 t = transform.InverseTransformPoint(target);
            // Forward distance is floored at 0.5, so a target beside or behind the kart still
            // gives a finite bearing.
            float heading = Mathf.Atan2(t.x, Mathf.Max(0.5f, t.z));
            // 26 degrees of bearing, times steerGain, makes full lock. With gain 2.3, about 11.3
            // degrees already saturates.
            return Mathf.Clamp(heading * Mathf.Rad2Deg / 26f * steerGain, -1f, 1f);
        }

        float Wander()
        {
            float n = Mathf.PerlinNoise(_wanderSeed, Time.time * 0.25f);
            // The output lies between ±(profile.lineError × trait lineError) metres.
            return (n - 0.5f) * 2f * profile.lineError * _traits.lineError;
        }

        /// Highest speed the driver will run right now: the car's own top speed, pulled
        /// down by the tightest corner looking far enough ahead to still slow for.
        float TargetSpeed(out float floorKph)
        {
            VehicleConfig cfg = _car.config;
            float top = cfg.topSpeedKph;
            float cornerSkill = profile.cornerSpeed + _traits.cornerBonus;
            float decel = cfg.brakeDeceleration * 0.72f * _traits.brakeLate;
            // The upper bound starts 15% above top speed, in m/s, so a clear road never caps below
            // the car's top speed.
            float best = top / VehicleConfig.MsToKph * 1.15f;
            floorKph = 0f;

            for (float d = 4f; d <= scanDistance; d += 6f)
            {
                PathPoint p = Sample(d);
                // Corner speed from lateral grip (sampled surface + weather) at the
                // radius of the line at that point.
                float aLat = cfg.maxLateralAcceleration * cfg.highSpeedTurnGrip
                             * p.lateralCap * 0.82f * Mathf.Clamp(_car.GripMultiplier, 0.5f, 1.3f);
                // This is v = √(a·r). With aLat 10 and radius 40 the corner speed is 20 m/s. The
                // max with 1 keeps a zero radius from giving zero.
                float cornerSpeed = Mathf.Sqrt(Mathf.Max(1f, aLat * p.radius));
                float target = Mathf.Min(p.speedHint / VehicleConfig.MsToKph, cornerSpeed) * cornerSkill;
                // This is the speed that can still be braked down to the target within d - 6 m, v²
                // = t² + 2ad. The last 6 m count as no braking room.
                float reachable = Mathf.Sqrt(target * target + 2f * decel * Mathf.Max(0f, d - 6f));
                best = Mathf.Min(best, reachable);

                // The floor speed is only taken from jumps or gaps within 140 m.
                if (p.minSpeed > 0f && d < 140f) floorKph = Mathf.Max(floorKph, p.minSpeed);
            }

            float kph = best * VehicleConfig.MsToKph;

            // Catch-up: raise the target when running behind the leader, shave it when well ahead.
            RacerProgress leader = RaceManager.Instance != null ? RaceManager.Instance.LeadingPlayer : null;
            if (QuickRaceConfig.CatchUpEnabled && _progress != null && leader != null)
            {
                float gap = leader.TotalProgress - _progress.TotalProgress;   // metres
                if (gap > 25f && gap < profile.catchupRange)
                    kph *= 1f + profile.catchupStrength * Mathf.Clamp01(gap / profile.catchupRange);
                else if (gap < -120f)                                      // running well ahead
                    kph *= 1f - profile.catchupStrength * 0.5f * Mathf.Clamp01(-gap / 400f);
            }

            // The result never drops below 35 km/h, even for the tightest corner, and never goes
            // above 1.2 × top speed. A floor speed wins over the corner limit.
            TargetSpeedKph = Mathf.Clamp(Mathf.Max(kph, floorKph), 35f, top * 1.2f);
            return TargetSpeedKph;
        }

        /// Difficulty scales speed through power, never top speed, so a kart remains
        /// beatable from behind and tracks stay balanced across difficulty levels.
        void ApplyPedals(float targetKph, float floorKph)
        {
            float kph = _car.SpeedKph;
            float err = targetKph - kph;
            _input.nitrous = false;

            // In the air the throttle is held full and the state returns before any braking.
            if (!_car.IsGrounded)
            {
                _input.throttle = 1f;
                _input.brake = 0f;
                StateLabel = "air";
                return;
            }

            // Speed the track asks for before a jump or drop gap: get up to it.
            if (floorKph > 0f && kph < floorKph + 12f)
            {
                _input.throttle = profile.powerScale;
                _input.brake = 0f;
                StateLabel = "jump run-up";
                return;
            }

            if (err > 3f)
            {
                // Above a 3 km/h shortfall the throttle is 0.35 plus 1/18 per km/h, scaled by
                // powerScale. An error of 12 km/h gives about 0.42 before scaling.
                _input.throttle = Mathf.Clamp01(err / 18f + 0.35f) * profile.powerScale;
                _input.brake = 0f;
                StateLabel = _car.Boost.IsBoosting ? "boost" : "power";
            }
            else if (err < -10f && !_car.IsDrifting)
            {
                _input.throttle = 0f;
                _input.brake = Mathf.Clamp01(-err / 35f);
                StateLabel = "brake";
            }
            else
            {
                _input.throttle = 0.6f * profile.powerScale;
                _input.brake = 0f;
                if (!_car.IsDrifting) StateLabel = "cruise";
            }
        }

        /// Drift entry, hold and exit: power sideways only where the line is about to
        /// swing around a bend, then bring the line back to the tangent to recover.
        void ApplyDrift(float dt, ref float steer)
        {
            _driftCooldown -= dt;
            VehicleConfig cfg = _car.config;
            bool canDrift = _car.ForwardSpeedMs > cfg.DriftMinSpeedMs * 1.15f;

            PathPoint soon = Sample(12f);
            PathPoint later = Sample(12f + Mathf.Max(30f, _car.SpeedMs * 1.4f));
            float bend = Vector3.SignedAngle(soon.forward, later.forward, Vector3.up);
            bool jumpAhead = (soon.flags & (TrackFlag.Gap | TrackFlag.Takeoff)) != 0
                      || (later.flags & (TrackFlag.Gap | TrackFlag.Takeoff)) != 0;

            if (!_car.IsDrifting)
            {
                _input.handbrake = false;
                // Drifting is a choice, not a reflex: entries are gated by the
                // driver's profile, and most corners are held on grip alone.
                if (!canDrift || jumpAhead || _driftCooldown > 0f || !_car.IsGrounded) return;
                if (Mathf.Abs(bend) < 42f) return;
                // The chance is scaled per second through dt × 30. With driftUse 0.8, cornerSpeed
                // 1.0 and dt 0.02, that is 48% per step.
                if (Random.value > _traits.driftUse * profile.cornerSpeed * dt * 30f) return;
                _input.handbrake = true;
                steer = Mathf.Sign(bend) * Mathf.Max(0.7f, Mathf.Abs(steer));
                _driftHold = 0f;
                StateLabel = "drift";
                return;
            }

            _driftHold += dt;
            StateLabel = "drift " + _car.DriftStage;

            // Keep steering into the drift instead of leaning the wrong way.
            int dir = _car.DriftDirection;
            // Steering against the drift is limited to 0.35.
            steer = dir > 0 ? Mathf.Clamp(steer, -0.35f, 1f) : Mathf.Clamp(steer, -1f, 0.35f);

            bool straighten = Mathf.Abs(bend) < 16f || Mathf.Sign(bend) != dir;
            bool edgingOut = Mathf.Abs(_where.lateral)
                             > Mathf.Max(3f, circuit.routes[_where.route].HalfWidth(_where.index) - 2.5f)
                             && Mathf.Sign(_where.lateral) == -dir;

            // The drift always ends after 6 s. A straight or reversing bend only ends it after at
            // least 0.5 s.
            bool letGo = (straighten && _driftHold > 0.5f) || edgingOut || jumpAhead || _driftHold > 6f;
            _input.handbrake = !letGo;
            // The cooldown stops the next entry for 0.8 s, so drifts cannot chain at once.
            if (letGo) _driftCooldown = 0.8f;
        }

        // ---- traffic and the racing line --------------------------------

        /// Ease the racing line across the road to dodge a kart or obstacle ahead, then come back.
        void UpdateLateral(float dt)
        {
            TrackRoute r = circuit.routes[_where.route];
            float max = Mathf.Max(1.5f, r.HalfWidth(_where.index) - 2.4f);

            // Saving this turn for a boost is only worthwhile if one is actually
            // coming up, and only if they read enough to play the traffic - so a
            // character value, not everybody.
            bool padSoon = (Sample(35f).flags & TrackFlag.Boost) != 0 && Random.value < _traits.padSeek;

            // 1) traffic ahead → flit across to the open side (player and AI alike)
            int hits = Physics.OverlapSphereNonAlloc(
                transform.position + transform.forward * (avoidRange * 0.5f),
                avoidRange * 0.6f, _hits, vehicleMask, QueryTriggerInteraction.Ignore);

            float want = 0f;
            for (int i = 0; i < hits; i++)
            {
                ArcadeVehicleController other = _hits[i]
                    ? _hits[i].GetComponentInParent<ArcadeVehicleController>() : null;
                if (other == null || other == _car) continue;
                Vector3 d = other.transform.position - transform.position;
                // Karts less than 1 m ahead along the forward axis are ignored.
                if (Vector3.Dot(d, transform.forward) < 1f) continue;            // not ahead
                if (d.magnitude > avoidRange) continue;
                float closing = _car.SpeedMs - Vector3.Dot(other.Body.linearVelocity, transform.forward);
                if (closing < -1f) continue;                                      // pulling away
                float side = Vector3.Dot(d, transform.right);
                // Push away from the side it sits on.
                want += -Mathf.Sign(side == 0f ? 1f : side)
                        * (1f - d.magnitude / avoidRange) * 5f;
            }

            // 2) props in the lane ahead
            float dodge = 0f;
            float obstacleRange = Mathf.Clamp(_car.SpeedMs * 1.4f, 25f, 70f);
            foreach (var o in AiObstacle.All)
            {
                if (o == null) continue;
                Vector3 d = o.transform.position - transform.position;
                float ahead = Vector3.Dot(d, transform.forward);
                if (ahead < 2f || ahead > obstacleRange) continue;
                if (Mathf.Abs(d.y) > 6f) continue;                          // other level
                float side = Vector3.Dot(d, transform.right);
                float halfLane = o.radius + 1.6f;                          // kart halfwidth 0.8 + margin
                if (Mathf.Abs(side) > halfLane + 1.2f) continue;           // comfortably aside
                // Step to the open side; dead ahead, keep to the side the line already leans.
                float away = side > 0.3f ? -1f : side < -0.3f ? 1f : _lateral >= 0f ? 1f : -1f;
                dodge += away * (halfLane + 1.2f - Mathf.Abs(side)) * (1f - ahead / obstacleRange) * 1.8f;
            }

            // Obstacles take priority over traffic. When both are present the traffic push is
            // ignored this frame.
            if (Mathf.Abs(dodge) > 0.01f)
            {
                _lateralTarget = Mathf.Clamp(_lateral + dodge, -max, max);
                StateLabel = "dodge";
            }
            // 3) genuinely overtake a slower kart beside us into a gap
            else if (Mathf.Abs(want) > 0.01f)
            {
                // Part of the previous target is kept, so the overtake line does not snap between
                // frames.
                _lateralTarget = Mathf.Clamp(want * (0.5f + profile.aggression * 0.6f) * _traits.avoidance
                                             + _lateralTarget * 0.3f, -max, max);
                StateLabel = "overtake";
            }
            // 4) come back to the middle, faster with a boost pad coming up
            else if (padSoon)
            {
                _lateralTarget = Mathf.MoveTowards(_lateralTarget, 0f, dt * 6f);
            }
            else
            {
                _lateralTarget = Mathf.MoveTowards(_lateralTarget, 0f, dt * 2.5f);
            }

            _lateralTarget = Mathf.Clamp(_lateralTarget, -max, max);
            // The line moves at most 8 m/s toward its target.
            _lateral = Mathf.MoveTowards(_lateral, _lateralTarget, dt * 8f);
        }

        // Back away from a wall or a pile-up when stuck, then drive on.
        bool Recovering(float dt)
        {
            if (_reverseTimer > 0f)
            {
                _reverseTimer -= dt;
                PathPoint back = Sample(10f);
                Vector3 local = transform.InverseTransformPoint(back.point);
                // Reversing ends early only after at least 0.8 s and once the kart faces within 30
                // degrees of the line.
                if (_reverseTimer < 1.2f && Vector3.Angle(transform.forward, back.forward) < 30f)
                { _reverseTimer = 0f; return false; }
                _input.throttle = 0f; _input.brake = 1f; _input.handbrake = false;
                // Steering is opposite to the target's side, because turning while reversing
                // swings the nose the other way.
                _input.steer = -Mathf.Sign(local.x);
                StateLabel = "reverse";
                return true;
            }
            // This reads the throttle left over from the previous frame, so a kart that was asking
            // for power yet barely moving counts as stuck.
            bool stuck = _car.IsGrounded && _car.SpeedMs < 2.5f && _input.throttle > 0.3f;
            _stuckTimer = stuck ? _stuckTimer + dt : 0f;
            // After 0.9 s stuck the kart reverses for up to 2 s.
            if (_stuckTimer > 0.9f) { _stuckTimer = 0f; _reverseTimer = 2f; return true; }
            return false;
        }

        void ApplyMistakes(float dt, ref float steer)
        {
            _mistakeTimer -= dt;
            if (_mistakeTimer > 0f) return;
            // The mistake roll happens once per second, not every frame.
            _mistakeTimer = 1f;
            if (Random.value < profile.mistakeChance * _traits.mistakes)
            {
                steer += Random.Range(-0.35f, 0.35f);
                _input.throttle *= 0.55f;
                if (_car.IsDrifting && Random.value < 0.5f) _input.handbrake = false;
            }
        }

        /// Whether to fire the held power-up now.
        public bool WantsToUsePowerup(bool isOffensive)
        {
            // With no profile, any kind of power-up is fired at a flat 40% chance per call.
            if (profile == null) return Random.value < 0.4f;
            if (isOffensive)
            {
                // Only fire at a rival when there is one ahead; an aggressive driver
                // is keener to do so.
                bool racing = _progress != null && _progress.Position > 1;
                float eagerness = personality == AiPersonality.Aggressive ? 1.25f : 1f;
                return racing && Random.value < profile.powerupSkill * eagerness;
            }
            // With powerupSkill 0.6, the chance per call is 0.65. It reaches certainty once
            // powerupSkill is 1.3 or more.
            return Random.value < 0.35f + profile.powerupSkill * 0.5f;   // defensive / utility
        }
    }
}
