using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MIBENIX.Race
{
    // A route is one path an entrant may drive. The Main route is the circuit;
    // a branch leaves it at one point and rejoins it at a later one. Each of
    // these arrays either matches points.Length or is empty, in which case a
    // default is supplied at the point of use.
    [System.Serializable]
    public class TrackRoute
    {
        public string name;
        public string kind;                       // "Main", "Flat", "Air", ...
        [Range(0f, 1f)] public float risk;
        public float length;

        // Main-route distances where the branch leaves and rejoins. For the
        // Main route both are -1. Distance is absolute, so it never has to pick
        // between two nearby indices.
        public float joinFrom = -1f;
        public float joinTo = -1f;

        public Vector3[] points = new Vector3[0];
        public float[] halfWidth = new float[0];
        public float[] heading = new float[0];    // DEGREES, 0 = +Z, clockwise from above
        public float[] mainDistance = new float[0];
        public float[] distance = new float[0];   // cumulative arc length, metres
        public byte[] flags = new byte[0];
        public byte[] surface = new byte[0];

        // The two values the AI reads. Empty arrays fall back to a default at
        // the point of use.
        [Tooltip("Advised maximum speed, km/h. From curvature; read by the AI.")]
        public float[] speedHint = new float[0];
        [Tooltip("Speed needed here to make an upcoming jump, km/h (0 = none).")]
        public float[] minSpeed = new float[0];

        public bool IsMain => kind == "Main";

        public int Count => points.Length;

        public bool Closed => IsMain;   // branches end where they rejoin

        public int Wrap(int i)
        {
            int n = points.Length;
            if (n == 0) return 0;
            // A branch does not wrap: indices past either end stay on its first or last node.
            if (!Closed) return Mathf.Clamp(i, 0, n - 1);
            return ((i % n) + n) % n;
        }

        public Vector3 Point(int i) => Count == 0 ? Vector3.zero : points[Wrap(i)];

        public float HalfWidth(int i)
            => halfWidth.Length == 0 ? 8f : halfWidth[Wrap(i)];

        public TrackFlag Flags(int i)
            => flags.Length == 0 ? TrackFlag.None : (TrackFlag)flags[Wrap(i)];

        public bool Has(int i, TrackFlag f) => (Flags(i) & f) != 0;

        // Along the MAIN route, wherever this route happens to be at node i.
        public float MainDistance(int i)
            => mainDistance.Length == 0 ? 0f : mainDistance[Wrap(i)];

        // Advised maximum speed at node i; effectively unlimited when not set.
        public float SpeedHint(int i) => speedHint.Length == 0 ? 999f : speedHint[Wrap(i)];

        public float MinSpeed(int i) => minSpeed.Length == 0 ? 0f : minSpeed[Wrap(i)];

        public Vector3 Forward(int i)
        {
            // Prefer the baked heading over a finite difference, which goes
            // wrong wherever consecutive nodes nearly coincide.
            if (heading.Length != 0)
            {
                // atan2(x, z): 0 = +Z, clockwise from above, to match Unity's
                // Transform.eulerAngles.y.
                float r = heading[Wrap(i)] * Mathf.Deg2Rad;
                // Heading 90 gives (1, 0, 0), i.e. +X.
                return new Vector3(Mathf.Sin(r), 0f, Mathf.Cos(r));
            }

            Vector3 d = Point(i + 1) - Point(i);
            d.y = 0f;
            // Nearly coincident nodes fall back to world forward instead of normalising a zero
            // vector.
            return d.sqrMagnitude > 1e-4f ? d.normalized : Vector3.forward;
        }
        public Vector3 Right(int i)
        {
            Vector3 f = Forward(i);
            // The forward vector turned 90 degrees clockwise seen from above: +Z forward gives +X
            // right.
            return new Vector3(f.z, 0f, -f.x);
        }
    }

    // The result of locating a world position on the graph.
    public struct TrackPosition
    {
        public int route;
        public int index;
        public float mainDistance;   // arc length along the main route
        public float lateral;        // signed, metres, from that node's centreline
        public float verticalOffset; // metres above the node
        public bool valid;
        public static TrackPosition None => new TrackPosition { route = 0, index = 0, valid = false };
    }

    // Keeps the checkpoint-sorted cache and the per-node distance integration
    // up to date, and draws the circuit in the Scene view.
    public class TrackCircuit : MonoBehaviour
    {
        [Header("Identity")]
        public string trackName = "TRACK";

        [Header("Topology")]
        [Tooltip("Every gate. Several gates may share an index: one on the main route and one on each branch that spans it.")]
        public List<Checkpoint> checkpoints = new List<Checkpoint>();

        // The graph. routes[0] is always the Main route.
        public List<TrackRoute> routes = new List<TrackRoute>();

        [Tooltip("Main-route centreline. Kept for systems that predate routes.")]
        public List<Vector3> racingLine = new List<Vector3>();
        public List<float> racingLineWidth = new List<float>();

        public float spacingMeters = 2f;
        private float[] _nodeDistance;
        private float _totalLength;

        [Header("Grid")]
        public List<Transform> gridSlots = new List<Transform>();

        private int _checkpointCount;

        // Checkpoint GEOMETRY comes from the main route alone, so every
        // entrant, on whatever route they took, passes the same gates.
        private Checkpoint[] _mainGates;

        public TrackRoute Main => routes.Count > 0 ? routes[0] : null;

        public int CheckpointCount => _checkpointCount;
        public int RacingLineCount => racingLine.Count;
        public float TotalLength => _totalLength;

        private void Awake()
        {
            RebuildCache();
        }

        public void RebuildCache()
        {
            checkpoints = checkpoints.Where(c => c != null).OrderBy(c => c.index).ToList();
            // The count is the highest index plus one, so a gap in the numbering leaves a null
            // slot that Validate rejects.
            _checkpointCount = checkpoints.Count == 0 ? 0 : checkpoints.Max(c => c.index) + 1;

            // Main-route gate per index. A branch exit shares an index with
            // the main node it leaves, so prefer the main-route listing.
            _mainGates = new Checkpoint[_checkpointCount];
            foreach (var c in checkpoints)
            {
                // A later main-route gate overwrites anything earlier at that index; a branch gate
                // fills the slot only while it is still empty.
                if (c.onMainRoute || _mainGates[c.index] == null) _mainGates[c.index] = c;
            }

            // The main route is the racingLine, kept for older systems; only
            // refill it when it fell out of step.
            if (Main != null && Main.Count > 0 && racingLine.Count != Main.Count)
            {
                racingLine = new List<Vector3>(Main.points);
                // An empty halfWidth array gives an empty width list, and GetNodeWidth then falls
                // back to 10 m.
                racingLineWidth = new List<float>(Main.halfWidth);
            }

            int n = racingLine.Count;
            // Sized at least 1 so DistanceAtNode always has a slot, even with no racing line.
            _nodeDistance = new float[Mathf.Max(n, 1)];
            _totalLength = 0f;

            for (int i = 1; i < n; i++)
            {
                _totalLength += Vector3.Distance(racingLine[i - 1], racingLine[i]);
                _nodeDistance[i] = _totalLength;
            }
            // Adds the closing segment from the last node back to the first, since the main route
            // is a loop.
            if (n > 1) _totalLength += Vector3.Distance(racingLine[n - 1], racingLine[0]);

            // Prefer the baked length and distances of the main route when
            // they are present.
            if (Main != null && Main.length > 1f) _totalLength = Main.length;
            // Baked distances are taken only when their count matches the racing line exactly,
            // otherwise the summed segment lengths stand.
            if (Main != null && Main.distance.Length == n)
                for (int i = 0; i < n; i++) _nodeDistance[i] = Main.distance[i];
        }

        // Checkpoint resolution prefers a MAIN-ROUTE listing, falling back
        // to any gate that uses the index.
        public Checkpoint GetCheckpoint(int i)
        {
            // Lazy rebuild for callers that run before Awake, such as editor tools.
            if (_mainGates == null || _mainGates.Length == 0) RebuildCache();
            if (_mainGates.Length == 0) return null;
            return _mainGates[((i % _mainGates.Length) + _mainGates.Length) % _mainGates.Length];
        }

        public Vector3 GetNode(int i)
        {
            if (racingLine.Count == 0) return Vector3.zero;
            return racingLine[((i % racingLine.Count) + racingLine.Count) % racingLine.Count];
        }

        public float GetNodeWidth(int i)
        {
            if (racingLineWidth.Count == 0) return 10f;
            return racingLineWidth[((i % racingLineWidth.Count) + racingLineWidth.Count) % racingLineWidth.Count];
        }

        // Index of the racing-line node nearest to pos. searchHint/window
        // localise the search to keep it O(window) for callers that already
        // know roughly where they are.
        public int NearestNode(Vector3 pos, int searchHint = -1, int window = 0)
        {
            int n = racingLine.Count;
            if (n == 0) return 0;

            int best = 0;
            float bestDist = float.MaxValue;

            if (searchHint >= 0 && window > 0)
            {
                for (int o = -window; o <= window; o++)
                {
                    // Double modulo keeps negative hint offsets in range around the loop.
                    int i = (((searchHint + o) % n) + n) % n;
                    float d = (racingLine[i] - pos).sqrMagnitude;
                    if (d < bestDist) { bestDist = d; best = i; }
                }
                return best;
            }

            for (int i = 0; i < n; i++)
            {
                float d = (racingLine[i] - pos).sqrMagnitude;
                if (d < bestDist) { bestDist = d; best = i; }
            }
            return best;
        }

        // Main-route distance at a node.
        public float DistanceAtNode(int i)
        {
            if (_nodeDistance == null || _nodeDistance.Length == 0) RebuildCache();
            if (_nodeDistance.Length == 0) return 0f;
            // Clamped rather than wrapped, so an index past the end reads the last node's
            // distance, not the lap start.
            return _nodeDistance[Mathf.Clamp(i, 0, _nodeDistance.Length - 1)];
        }

        // Unit direction of travel at a main node: the main route's forward,
        // or consecutive racing-line nodes when there is no main route.
        public Vector3 DirectionAtNode(int i)
        {
            if (Main != null && Main.Count > 0) return Main.Forward(i);

            Vector3 d = GetNode(i + 1) - GetNode(i);
            return d.sqrMagnitude > 1e-3f ? d.normalized : Vector3.forward;
        }

        // Cornering radius from the MEASURED tangent rotation between nodes
        // i-2 and i+2 against the summed distance. The floor is high on
        // purpose: 6 m clamps what is usually a node-spacing artefact on a
        // tight hairpin rather than a real corner.
        public float RadiusAtNode(int i)
        {
            return RadiusOn(Main, i);
        }

        // The minimum over several nodes -- the corner you are ABOUT to be in,
        // not the one you are already half through.
        public float MinRadiusAhead(int i, int count)
        {
            float min = float.MaxValue;
            // count of zero or less returns float.MaxValue, not the 10000 straight value.
            for (int k = 0; k < count; k++) min = Mathf.Min(min, RadiusAtNode(i + k));
            return min;
        }

        // A shared helper so a branch route reads the same radius the main
        // route does.
        public static float RadiusOn(TrackRoute r, int i)
        {
            if (r == null || r.Count < 3) return 10000f;
            int a = r.Wrap(i - 2), b = r.Wrap(i + 2);
            // A missing heading array reads as 0 at both ends, so the turn is zero and the 10000 m
            // straight value is returned.
            float dh = Mathf.DeltaAngle(r.heading.Length != 0 ? r.heading[a] : 0f,
                                        r.heading.Length != 0 ? r.heading[b] : 0f) * Mathf.Deg2Rad;
            // Spans nodes i-2 to i+2 on baked arc length. On the closed main route near node 0
            // that span crosses the lap seam, so it is the lap length less the difference.
            float f  = r.distance.Length != 0 ? Mathf.Abs(r.distance[b] - r.distance[a]) : 8f;
            if (b < a && r.distance.Length != 0) f = r.length - f;
            if (f < 0.1f) f = 8f;
            if (Mathf.Abs(dh) < 1e-4f) return 10000f;
            // Radius is arc length over turn in radians: 16 m through 45 degrees (0.785 rad) gives
            // about 20.4 m.
            return Mathf.Clamp(f / Mathf.Abs(dh), 6f, 10000f);
        }

        // ── The graph ─────────────────────────────────────────────────────────

        // Where is this world position, on whichever route is nearest?
        // With a valid hint, the search around the hinted route is local and
        // leaving the route already driven costs a small fixed penalty.
        public TrackPosition Locate(Vector3 pos, TrackPosition hint)
        {
            TrackPosition best = TrackPosition.None;
            float bestScore = float.MaxValue;

            for (int r = 0; r < routes.Count; r++)
            {
                TrackRoute route = routes[r];
                int n = route.Count;
                if (n == 0) continue;

                // Without a usable hint every route is scanned at stride 3, so the first pass can
                // land up to two nodes from the true nearest; the refine step below recovers that.
                int from = 0, to = n;
                int stride = 3;

                if (hint.valid && hint.route == r)
                {
                    // A hinted route is searched 30 nodes either side at stride 1. On a branch
                    // Wrap clamps rather than wraps, so the ends of this window collapse onto the
                    // branch's first or last node and are scored repeatedly.
                    from = hint.index - 30;
                    to = hint.index + 30;
                    stride = 1;
                }

                for (int k = from; k < to; k += stride)
                {
                    int i = route.Wrap(k);
                    if (route.Has(i, TrackFlag.Merged)) continue;

                    Vector3 d = pos - route.points[i];
                    float flat = d.x * d.x + d.z * d.z;
                    // Squared height error counts four times, so a stacked crossing or bridge 5 m
                    // above scores 100 before any horizontal distance and loses to the road
                    // actually under the car.
                    float vert = d.y * d.y * 4f;          // vertical error weighted up

                    float score = flat + vert;

                    if (hint.valid)
                    {
                        // Progress term. A candidate on the far side of the lap
                        // is not where the entrant is -- it is a lap away. The
                        // penalty is deliberately loose: it must not strand the
                        // entrant where they have actually arrived.
                        float ahead = WrapDiff(route.MainDistance(i), hint.mainDistance);
                        // Compared in squared metres, 2500 is a 50 m horizontal miss, so a
                        // genuinely nearer node a lap away can still win when the hinted region is
                        // more than 50 m off.
                        if (ahead > 70f) score += 2500f;

                        // Small fixed cost of leaving the route already driven.
                        if (r != hint.route)
                        {
                            // 30 squared metres is about 5.5 m, so a different route wins only
                            // when it is clearly closer than the one already being driven.
                            const float routeChangeCost = 30f;
                            score += routeChangeCost;
                        }
                    }

                    if (score < bestScore)
                    {
                        bestScore = score;
                        best = new TrackPosition { route = r, index = i, valid = true };
                    }
                }
            }

            // Only reached when every route is empty or every node is Merged; the caller then gets
            // a position with valid false.
            if (!best.valid) return best;

            // Refine within one step of the winner, whichever route it is on.
            TrackRoute won = routes[best.route];
            // The refine score drops the progress and route-change terms, so any refined node's
            // score sits at or below its first-pass score and it replaces the winner more readily;
            // the winner's route is never changed here.
            for (int k = best.index - 3; k <= best.index + 3; k++)
            {
                int i = won.Wrap(k);
                if (won.Has(i, TrackFlag.Merged)) continue;   // as the first pass
                Vector3 d = pos - won.points[i];
                float s = d.x * d.x + d.z * d.z + d.y * d.y * 4f;
                if (s < bestScore) { bestScore = s; best.index = i; }
            }

            best.mainDistance = won.MainDistance(best.index);

            Vector3 e = pos - won.points[best.index];
            // Positive lateral is to the right of travel, since Right is Forward turned 90 degrees
            // clockwise seen from above.
            best.lateral = Vector3.Dot(e, won.Right(best.index));
            best.verticalOffset = e.y;

            return best;
        }

        public float WrapDiff(float a, float b)
        {
            // The floor of 1 keeps the modulo defined before the cache has a length; the result is
            // never more than half a lap.
            float len = Mathf.Max(1f, TotalLength);
            float d = Mathf.Abs(a - b) % len;
            return Mathf.Min(d, len - d);
        }

        // Signed distance ahead from one main-route distance to another,
        // wrapped into (+-TotalLength/2). Positive means `to` lies ahead.
        public float SignedAhead(float from, float to)
        {
            float len = Mathf.Max(1f, TotalLength);
            float d = Mathf.Repeat(to - from, len);
            // With a 1000 m lap, from 950 to 20 gives +70 and from 20 to 950 gives -70.
            return d > len * 0.5f ? d - len : d;
        }

        // Every alternate route whose exit is at most `lookahead` metres ahead
        // along the main line.
        public IEnumerable<int> BranchesLeavingAhead(float mainDistance, float lookahead)
        {
            for (int ri = 1; ri < routes.Count; ri++)
            {
                // The main route's joinFrom of -1 would wrap to the lap's end, which is why the
                // loop starts at 1.
                float ahead = SignedAhead(mainDistance, routes[ri].joinFrom);
                if (ahead >= 0f && ahead <= lookahead) yield return ri;
            }
        }

        // Main-route distance -> node index, by binary search.
        public int MainIndexAt(float mainDistance)
        {
            TrackRoute main = Main;
            if (main == null || main.Count == 0) return 0;

            float len = Mathf.Max(1f, TotalLength);
            // Repeat keeps negative distances in range: with a 1000 m lap, -10 becomes 990.
            float wrapped = Mathf.Repeat(mainDistance, len);

            // distance[] is cumulative and increasing on the main route.
            int lo = 0, hi = main.Count - 1;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                // Returns the first node whose cumulative distance is at or past the wrapped
                // distance; 0 is returned for anything at or before node 0. A main route with no
                // distance array reads the summed segment lengths, as TotalLength does.
                if (DistanceAtNode(mid) < wrapped) lo = mid + 1; else hi = mid;
            }
            return lo;
        }

        // Startup gate: a circuit that fails any of these is not driveable.
        public bool Validate(out string error)
        {
            RebuildCache();

            // Checkpoint geometry comes only from main-route gates.
            if (routes.Count == 0 || Main == null) { error = "no main route"; return false; }

            if (_checkpointCount < 4)
            {
                error = $"needs >=4 checkpoints, has {_checkpointCount}";
                return false;
            }
            for (int i = 0; i < _checkpointCount; i++)
                if (_mainGates[i] == null)
                { error = $"checkpoint {i} has no main-route gate"; return false; }

            // The last three checks run in order, so only the first failure is reported.
            if (racingLine.Count < 8) { error = $"racing line too short ({racingLine.Count})"; return false; }

            if (gridSlots.Count < 8) { error = $"needs >=8 grid slots, has {gridSlots.Count}"; return false; }

            // Checked after RebuildCache, so this uses the baked main length when one is set.
            if (_totalLength < 100f) { error = $"track too short ({_totalLength:0} m)"; return false; }

            error = null;
            return true;
        }

        private void OnDrawGizmos()
        {
            // Draws every route, so branches are visible as well as the main line.
            foreach (var route in routes)
            {
                if (route == null || route.Count < 2) continue;

                Gizmos.color = route.IsMain
                    ? new Color(0.3f, 1f, 0.6f, 0.8f)
                    : new Color(1f, 0.6f, 0.2f, 0.8f);   // orange: a branch

                for (int i = 0; i < route.Count - 1; i++)
                {
                    // Segments whose start node is flagged Gap are not drawn, so jumps show as
                    // breaks.
                    if (route.Has(i, TrackFlag.Gap)) continue;
                    Gizmos.DrawLine(route.points[i], route.points[i + 1]);
                }
            }
        }
    }
}
