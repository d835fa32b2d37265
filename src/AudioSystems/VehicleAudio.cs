/*
 * Gives each car 3D sound, built once when the component wakes. Looping engine, wind, tyre and
 * nitrous sources are child objects, and Update sets their pitch and volume every frame from the
 * controller and boost state. One-shot cues (boost, blow-off, lift-off, impacts, landings, drift
 * stages, clean landings) come from controller and boost events, or from edges Update spots
 * between frames. All of them play through one shared non-looping source. Build subscribes to the
 * events and OnDestroy removes the same handlers.
 */
using System;
using UnityEngine;
using MIBENIX.Core;
using MIBENIX.Vehicle;

namespace MIBENIX.AudioSystems
{
    /// <summary>
    /// Per-car audio: an inline 5-cylinder engine, tyre squeal, a quiet aero
    /// hiss, and separate forced-induction layers for the boosts.
    /// </summary>
    [RequireComponent(typeof(ArcadeVehicleController))]
    public class VehicleAudio : MonoBehaviour
    {
        [Header("Mix")]
        [SerializeField] float masterVolume = 1f;
        [SerializeField] float engineVolume = 0.42f;
        [SerializeField] float windVolume = 0.24f;
        [SerializeField] float tyreVolume = 0.32f;
        [Tooltip("Kept well below the engine: a constant boost loop at high volume\n" +
                 "is the fastest way to make a racing game exhausting to listen to.")]
        [SerializeField] float nitrousVolume = 0.26f;
        [SerializeField] float turboVolume = 0.3f;

        [Header("Engine response")]
        [Tooltip("Pitch at idle.")] [SerializeField] float minPitch = 0.55f;
        [Tooltip("Pitch at the redline.")] [SerializeField] float maxPitch = 2.45f;
        [SerializeField] float pitchSmoothing = 9f;

        ArcadeVehicleController _car;
        /// <summary>
        /// BoostSystem is not a required component, so this can be null, and each use of it checks
        /// for that.
        /// </summary>
        BoostSystem _boost;
        bool _wasBoosting;
        AudioSource _engine, _wind, _tyre, _nitrous, _oneShot;
        float _pitch = 1f;
        float _lastThrottle;
        float _liftTimer;
        /// <summary>
        /// These start at -10 so the first cue is never held back by a cooldown. At a start time
        /// near 0, 0 - (-10) = 10 seconds, which is already past every cooldown window.
        /// </summary>
        float _lastBoostCue = -10f;
        float _lastImpactTime = -10f;
        float _lastLandingTime = -10f;
        bool _built;

        void Awake()
        {
            _car = GetComponent<ArcadeVehicleController>();
            _boost = GetComponent<BoostSystem>();
            // Build sources, clips and event subscriptions early.
            Build();
        }

        AudioClip _clipWhoosh;
        AudioClip _clipBlowOff;
        AudioClip _clipLift;
        AudioClip _clipImpact;
        AudioClip _clipLanding;
        AudioClip _clipClean;
        AudioClip[] _clipStage;

        void Build()
        {
            // This guard makes Build run once, so repeat calls cannot add duplicate child sources
            // or subscribe the handlers twice.
            if (_built) return;
            _built = true;
            // The engine loop from the car config is used when present. Otherwise a procedural
            // clip stands in.
            AudioClip engineClip = _car != null && _car.config != null && _car.config.engineLoop != null
                ? _car.config.engineLoop
                : ProceduralAudio.CreateInlineFiveEngine("I5", 55f, 0.6f);
            if (_car != null && _car.config != null)
            {
                // The config's pitch range overrides the inspector values, so minPitch and
                // maxPitch take effect only when there is no config.
                minPitch = _car.config.enginePitchRange.x;
                maxPitch = _car.config.enginePitchRange.y;
            }
            // Loops start at volume 0 and MakeSource starts them right away. Update then fades
            // them in, so no loop needs starting later.
            _engine = MakeSource("Audio_Engine", engineClip, true, 0f, 22f, 160f);
            _wind = MakeSource("Audio_Wind", ProceduralAudio.CreateNoise("Wind", 1.2f, 0.35f, 0f), true, 0f, 14f, 90f);
            _tyre = MakeSource("Audio_Tyre", ProceduralAudio.CreateTyreSqueal("Squeal", 0.8f), true, 0f, 12f, 80f);
            _nitrous = MakeSource("Audio_Nitrous", ProceduralAudio.CreateNitrousLoop("NOS", 1.4f), true, 0f, 18f, 120f);
            // The one-shot source never loops and has no clip. Each one-shot sets its pitch;
            // impacts randomise it.
            _oneShot = MakeSource("Audio_OneShot", null, false, 1f, 16f, 140f);

            if (_car != null)
            {
                _car.OnVehicleCollision += HandleCollision;
                _car.OnHardLanding += HandleLanding;
            }
            _clipWhoosh = ProceduralAudio.CreateBoostWhoosh("BoostWhoosh", 0.6f);
            _clipBlowOff = ProceduralAudio.CreateBlowOff("BlowOff", 0.42f);
            _clipLift = ProceduralAudio.CreateBlowOff("Lift", 0.42f);
            _clipImpact = ProceduralAudio.CreateImpact("Impact", 0.22f, 120f);
            _clipLanding = ProceduralAudio.CreateImpact("Landing", 0.2f, 82f);
            _clipStage = new[]
            {
                ProceduralAudio.CreateBlip("Stage1", 660f, 0.12f, false),
                ProceduralAudio.CreateBlip("Stage2", 880f, 0.13f, true),
                ProceduralAudio.CreateBlip("Stage3", 1175f, 0.16f, true)
            };
            _clipClean = ProceduralAudio.CreateBlip("CleanLanding", 990f, 0.18f, true);

            if (_car != null)
            {
                _car.OnDriftStage += HandleDriftStage;
                _car.OnLanded += HandleLanded;
            }
            if (_boost != null)
            {
                _boost.OnBoost += HandleBoost;
            }
        }

        void HandleBoost(BoostSource source, float strength)
        {
            // Any boost within 0.35 s of the last cue gets no whoosh. Volume follows strength:
            // with turboVolume 0.3, strength 0 gives 0.165 and strength 1 gives 0.255, because
            // Lerp clamps strength to 0..1.
            if (Time.time - _lastBoostCue < 0.35f)
            {
                return;
            }
            _lastBoostCue = Time.time;
            PlayOneShot(_clipWhoosh, turboVolume * Mathf.Lerp(0.55f, 0.85f, strength));
        }

        void HandleDriftStage(int stage)
        {
            if (stage < 1 || _clipStage == null)
            {
                return;
            }
            // Stage 1 maps to index 0. Stages above 3 reuse the third blip through the clamp, and
            // stage 0 or below returned early.
            PlayOneShot(_clipStage[Mathf.Clamp(stage - 1, 0, 2)], 0.55f);
        }

        void HandleLanded(float airTime, bool clean)
        {
            if (clean)
            {
                PlayOneShot(_clipClean, 0.5f);
            }
        }

        /// <summary>
        /// Each source is fully 3D with linear rolloff, so it is at full volume inside minDist and
        /// silent beyond maxDist.
        /// </summary>
        AudioSource MakeSource(string name, AudioClip clip, bool loop, float vol, float minDist = 16f, float maxDist = 140f)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.loop = loop;
            src.volume = vol;
            src.playOnAwake = false;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = minDist;
            src.maxDistance = maxDist;
            src.dopplerLevel = 0.6f;
            // Only looping sources with a clip start here. The one-shot source stays idle until
            // PlayOneShot is called on it.
            if (loop && clip != null) src.Play();
            return src;
        }

        void OnDestroy()
        {
            if (_car != null)
            {
                _car.OnVehicleCollision -= HandleCollision;
                _car.OnHardLanding -= HandleLanding;
                _car.OnDriftStage -= HandleDriftStage;
                _car.OnLanded -= HandleLanded;
            }
            if (_boost != null)
            {
                _boost.OnBoost -= HandleBoost;
            }
        }

        void Update()
        {
            if (_car == null || _car.config == null) return;
            float dt = Time.deltaTime;

            // Engine track: pitch tracks RPM; the volume drops a little when the engine is
            // coasting (EngineLoad), but it never goes silent.
            float targetPitch = Mathf.Lerp(minPitch, maxPitch, _car.Rpm);
            if (_car.BoostActive)
            {
                targetPitch *= 1.06f;
            }
            _pitch = Mathf.Lerp(_pitch, targetPitch, dt * pitchSmoothing);
            _engine.pitch = _pitch;
            // A fully coasting engine (load 0) still plays at 58% of its volume.
            float load = Mathf.Lerp(0.58f, 1f, _car.EngineLoad);
            _engine.volume = engineVolume * load * masterVolume * GameSettings.Engine;

            // Wind: an atmosphere layer, kept quiet and tapered in with speed so
            // it ducks under the engine rather than competing with it.
            float speedFactor = Mathf.Clamp01(_car.SpeedKph / 240f);
            // Squaring the speed keeps wind low at mid speed. At 120 km/h the factor is 0.5, which
            // gives 25% of windVolume, and it reaches full volume at 240 km/h and above.
            _wind.volume = windVolume * speedFactor * speedFactor * masterVolume * GameSettings.Effects;
            _wind.pitch = Mathf.Lerp(0.8f, 1.5f, speedFactor);

            // Tyre squeal: strong lateral slip or any drift.
            float squeal = Mathf.Clamp01(((_car.IsGrounded ? Mathf.Abs(_car.LateralSpeed) : 0f) - 2.2f) / 9f);
            if (_car.IsDrifting) squeal = Mathf.Max(squeal, 0.5f + 0.15f * _car.DriftStage);
            // Volume eases toward its target rather than jumping, so brief slip spikes don't
            // click.
            _tyre.volume = Mathf.Lerp(_tyre.volume, tyreVolume * squeal * masterVolume * GameSettings.Effects, dt * 12f);
            _tyre.pitch = Mathf.Lerp(0.85f, 1.35f, squeal);

            // Forced-induction blow-off: a valve sound when the boost stops pushing.
            bool boosting = _boost != null && _boost.IsBoosting;
            // This edge check fires once on the first frame after boosting ends. _wasBoosting must
            // be updated after the check, or the edge is lost.
            if (_wasBoosting && !boosting)
                PlayOneShot(_clipBlowOff, turboVolume * 0.9f);
            _wasBoosting = boosting;

            // Nitrous rush + turbo lift-off (sharp throttle cut).
            float nosTarget = boosting ? nitrousVolume * Mathf.Lerp(1f, 0.72f, speedFactor) * masterVolume : 0f;
            _nitrous.volume = Mathf.Lerp(_nitrous.volume, nosTarget * GameSettings.Effects, dt * 6f);
            _nitrous.pitch = Mathf.Lerp(0.88f, 1.06f, speedFactor);

            _liftTimer -= dt;
            // The lift-off needs the throttle to drop from above 0.55 last frame to below 0.12
            // this frame. A gradual release never matches, and _liftTimer blocks repeats for 0.9
            // s.
            if (_car.ThrottleInput < 0.12f && _lastThrottle > 0.55f && _car.SpeedKph > 70f && _liftTimer <= 0f)
            {
                _liftTimer = 0.9f;
                PlayOneShot(_clipLift, turboVolume * 0.55f);
            }
            // This is stored after the check so the next frame compares against this frame's
            // input.
            _lastThrottle = _car.ThrottleInput;
        }

        void HandleCollision(Collision c, float impact)
        {
            // Hits below 4.5 and hits within 0.22 s of the last one are ignored.
            if (impact < 4.5f || Time.time - _lastImpactTime < 0.22f) return;
            _lastImpactTime = Time.time;
            // An impact of 11 gives 0.5 × 0.8 = 0.4, and anything from 22 up caps at 0.8. The
            // pitch is randomised per hit.
            float v = Mathf.Clamp01(impact / 22f) * 0.8f;
            PlayOneShot(_clipImpact, v, UnityEngine.Random.Range(0.8f, 1.2f));
        }

        void HandleLanding(float impact)
        {
            if (impact < 5f || Time.time - _lastLandingTime < 0.3f) return;
            _lastLandingTime = Time.time;
            // Landings play at the natural pitch.
            _oneShot.pitch = 1f;
            // An impact of 10 gives 0.5 × 0.7 = 0.35, capped at 0.7 from 20 up. Landings have
            // their own 0.3 s cooldown, kept apart from collisions.
            PlayOneShot(_clipLanding, Mathf.Clamp01(impact / 20f) * 0.7f);
        }

        public void PlayOneShot(AudioClip clip, float volume, float pitch = 1f)
        {
            // Nothing plays before Build has made the shared source, or when a clip is missing.
            if (_oneShot == null || clip == null) return;
            _oneShot.pitch = pitch;
            _oneShot.PlayOneShot(clip, Mathf.Clamp01(volume) * masterVolume * GameSettings.Effects);
        }

        /// <summary>
        /// The clamped value reaches the loops on the next Update and every later one-shot.
        /// </summary>
        public void SetMasterVolume(float v) => masterVolume = Mathf.Clamp01(v);
    }
}
