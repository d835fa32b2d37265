/*
 * Runs a race for the racers registered with it. BeginRace locks every car and starts a countdown
 * coroutine, and at GO the cars are unlocked, timing starts and the phase becomes Racing. While
 * racing, Update adds to the race time, re-ranks racers every 0.1 s, and raises a one-time
 * final-lap event when the leading human reaches the last lap. Finish events from racers drive the
 * wrap-up. A human finish starts a coroutine that waits for the other humans and then a grace
 * period. A non-player finish ends the race once every racer is done. CompleteRace ranks the
 * racers a last time, fills the static RaceResults and moves to PostRace, and it runs at most once
 * per race.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using MIBENIX.Core;

namespace MIBENIX.Race
{
    /// <summary>
    /// Orchestrates the race: countdown → racing → finished, positions.
    ///
    /// Attach to any GameObject in your track scene.
    /// </summary>
    public class RaceManager : MonoBehaviour
    {
        [Header("Setup")]
        public TrackCircuit circuit;
        public int lapCount = 3;
        [Tooltip("Seconds of countdown before the lights go out.")]
        public float countdownSeconds = 3f;
        [Tooltip("Seconds the race keeps running after the player finishes.")]
        public float postRaceGrace = 6f;

        [Header("Runtime")]
        public List<RacerProgress> racers = new List<RacerProgress>();
        /// <summary>
        /// Every registered racer flagged isPlayer, in registration order. Player is the first of
        /// them, and versus results compare only Players[0] and Players[1].
        /// </summary>
        public readonly List<RacerProgress> Players = new List<RacerProgress>();
        [Tooltip("In versus: seconds the race waits for the other human after one finishes.")]
        public float versusFinishWait = 30f;

        /// <summary>
        /// Set when a human finish has started the wrap-up coroutine, so a second human finishing
        /// does not start another. BeginRace clears it for the next race.
        /// </summary>
        private Coroutine _finishRoutine;

        public static RaceManager Instance { get; private set; }

        public RacePhase Phase { get; private set; } = RacePhase.PreRace;
        public float RaceTime { get; private set; }
        public RacerProgress Player { get; private set; }
        // The human in front.
        public RacerProgress LeadingPlayer
        {
            get
            {
                RacerProgress lead = null;
                foreach (var p in Players)
                {
                    if (p == null) continue;
                    // The strict comparison keeps the earlier-registered human when two humans
                    // have equal progress.
                    if (lead == null || p.TotalProgress > lead.TotalProgress) lead = p;
                }
                return lead;
            }
        }
        public int CountdownValue { get; private set; }

        public event System.Action<RacePhase> OnPhaseChanged;
        public event System.Action<int> OnCountdownTick;          // 3..2..1..0 (0 = GO)
        public event System.Action<RacerProgress> OnAnyLapCompleted;
        public event System.Action<RacerProgress> OnRacerFinished;
        public event System.Action OnRaceComplete;
        public event System.Action OnFinalLap;

        private void Awake()
        {
            // The last manager to wake becomes Instance, and OnDestroy clears it only if it still
            // points at this one.
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// While true, the countdown waits before it starts.
        /// </summary>
        public static bool HoldCountdown;

        public void RegisterRacer(RacerProgress r)
        {
            // Null and repeated registrations are ignored, so the lap and finish handlers are
            // subscribed once per racer.
            if (r == null || racers.Contains(r)) return;
            racers.Add(r);
            r.Circuit = circuit;
            if (r.isPlayer)
            {
                if (Player == null) Player = r;
                Players.Add(r);
            }
            r.OnLapCompleted += HandleLap;
            r.OnFinished += HandleFinished;
        }

        /// <summary>Called once racers are registered.</summary>
        public void BeginRace()
        {
            // The circuit cache is rebuilt before any racer begins, so each racer starts against
            // the current track data.
            if (circuit != null) circuit.RebuildCache();
            foreach (var r in racers)
            {
                r.Circuit = circuit;
                r.BeginRace(lapCount);
                // The car is locked with its velocities zeroed, so no racer moves during the
                // countdown.
                LockCar(r, true);
            }
            RaceTime = 0f;
            // Re-arms the final-lap announcement and the wrap-up for a new race.
            _finalLapAnnounced = false;
            _finishRoutine = null;
            UpdatePositions();
            StartCoroutine(CountdownRoutine());
        }

        private IEnumerator CountdownRoutine()
        {
            // Wait while the start is held.
            while (HoldCountdown) yield return null;
            // Phase stays PreRace for as long as HoldCountdown is true.
            SetPhase(RacePhase.Countdown);
            // Fractional seconds round up. For example, 2.5 gives ticks 3, 2, 1 a second apart and
            // then 0. A value of zero or less skips straight to GO.
            int steps = Mathf.CeilToInt(countdownSeconds);
            for (int i = steps; i >= 1; i--)
            {
                CountdownValue = i;
                OnCountdownTick?.Invoke(i);
                yield return new WaitForSeconds(1f);
            }
            CountdownValue = 0;
            OnCountdownTick?.Invoke(0); // GO!
            foreach (var r in racers)
            {
                LockCar(r, false);
                r?.StartTiming();
            }
            SetPhase(RacePhase.Racing);
        }

        private void LockCar(RacerProgress r, bool locked)
        {
            // Racers without a car are skipped.
            if (r?.Car == null) return;
            r.Car.ControlLocked = locked;
            if (locked)
            {
                r.Car.Body.linearVelocity = Vector3.zero;
                r.Car.Body.angularVelocity = Vector3.zero;
            }
        }

        private void SetPhase(RacePhase p)
        {
            // Setting the current phase again does nothing, so listeners hear each change once.
            if (Phase == p) return;
            Phase = p;
            OnPhaseChanged?.Invoke(p);
        }

        private float _rankTimer;

        private void Update()
        {
            if (Phase == RacePhase.Racing)
            {
                RaceTime += Time.deltaTime;
                // Positions are a comparison of arc-length scores — recompute it a few
                // times a second instead of sorting every racer's score every frame.
                _rankTimer -= Time.deltaTime;
                // The timer starts at zero, so the first racing frame ranks immediately, and then
                // about every 0.1 s.
                if (_rankTimer <= 0f)
                {
                    _rankTimer = 0.1f;
                    UpdatePositions();
                }

                // Final lap warning — read the lead human directly.
                var lead = LeadingPlayer;
                // This fires once, when the lead human's Lap equals lapCount before that human
                // finishes. BeginRace re-arms it.
                if (!_finalLapAnnounced && lead != null && lead.Lap == lapCount && !lead.Finished)
                {
                    _finalLapAnnounced = true;
                    OnFinalLap?.Invoke();
                }
            }
        }
        private bool _finalLapAnnounced;

        public void UpdatePositions()
        {
            // Racers with equal RankingScore are ordered by lower startPosition, and the resulting
            // positions run 1..N with no gaps.
            var sorted = racers
                .Where(r => r != null)
                .OrderByDescending(r => r.RankingScore)
                .ThenBy(r => r.startPosition)
                .ToList();
            for (int i = 0; i < sorted.Count; i++) sorted[i].Position = i + 1;
        }

        private void HandleLap(RacerProgress r)
        {
            OnAnyLapCompleted?.Invoke(r);
        }

        private void HandleFinished(RacerProgress r)
        {
            UpdatePositions();
            OnRacerFinished?.Invoke(r);
            // Only control is locked and velocity is kept, unlike LockCar, so the car rolls on
            // past the line.
            if (r.Car != null) r.Car.ControlLocked = true; // coast over the line

            if (r.isPlayer)
            {
                if (_finishRoutine == null)
                    _finishRoutine = StartCoroutine(FinishAfterPlayer());
            }
            else if (racers.All(x => x.Finished))
            {
                CompleteRace();
            }
        }

        private IEnumerator FinishAfterPlayer()
        {
            // Versus: give the other human(s) up to versusFinishWait seconds to finish
            // before the race is called.
            float wait = 0f;
            // This wait ends once every human has finished or versusFinishWait seconds of frame
            // time have passed. With a single human it ends at once, because that human has
            // already finished.
            while (Players.Any(p => !p.Finished) && wait < versusFinishWait)
            {
                wait += Time.deltaTime;
                yield return null;
            }
            SetPhase(RacePhase.Finished);
            float t = 0f;
            // After the phase becomes Finished, the remaining racers get up to postRaceGrace
            // seconds to cross the line before results are taken.
            while (t < postRaceGrace && racers.Any(x => !x.Finished))
            {
                t += Time.deltaTime;
                yield return null;
            }
            CompleteRace();
        }

        private void CompleteRace()
        {
            // This guard lets the finish coroutine, the last non-player finish and ForceComplete
            // all call in, while results are published only once.
            if (Phase == RacePhase.PostRace) return;
            // A final ranking is taken before publishing, so results match the last state rather
            // than the last 0.1 s tick.
            UpdatePositions();
            PublishResults();
            SetPhase(RacePhase.PostRace);
            OnRaceComplete?.Invoke();
        }

        private void PublishResults()
        {
            RaceResults.Clear();
            RaceResults.TrackName = circuit != null ? circuit.trackName : "";
            foreach (var r in racers.OrderBy(x => x.Position))
            {
                var boost = r.GetComponent<MIBENIX.Vehicle.BoostSystem>();
                // Finished racers report FinishTime and the rest report their running
                // TotalRaceTime. driftScore is the BoostSystem count for the Drift source, or 0 if
                // the racer has no BoostSystem.
                RaceResults.Entries.Add(new RaceResultEntry
                {
                    racerName = r.racerName,
                    position = r.Position,
                    isPlayer = r.isPlayer,
                    totalTime = r.Finished ? r.FinishTime : r.TotalRaceTime,
                    bestLap = r.BestLapTime,
                    finished = r.Finished,
                    driftScore = boost != null ? boost.CountBySource[(int)BoostSource.Drift] : 0f,
                });
                if (r == Player) RaceResults.PlayerPosition = r.Position;
            }
            RaceResults.Versus = Players.Count > 1;
            // The winner is 1 when the first human is placed at or ahead of the second. For
            // example, positions 3 and 2 give 2.
            if (RaceResults.Versus)
                RaceResults.VersusWinner = Players[0].Position <= Players[1].Position ? 1 : 2;
        }

        /// <summary>Debug: end the race immediately.</summary>
        public void ForceComplete()
        {
            // This skips the waiting periods and publishes the current standings, and once
            // PostRace is reached further calls do nothing.
            CompleteRace();
        }
    }
}
