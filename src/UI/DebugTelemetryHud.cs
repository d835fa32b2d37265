/*
 * Draws an IMGUI panel of live vehicle, input, chassis, drift, boost and race values that F1
 * toggles on and off. Start binds a vehicle controller and caches its BoostSystem and Slipstream.
 * Update rebinds whenever the target is lost, flips visibility on F1 and keeps a rolling frame
 * rate. OnGUI returns straight away when hidden. Otherwise it builds its styles once and then
 * reads every value fresh from the target and its components on each GUI pass.
 */
using UnityEngine;
using MIBENIX.Race;
using MIBENIX.Vehicle;
using static UnityEngine.Object;

namespace MIBENIX.UI
{
    // The driving-feel cockpit. Hit F1 to see, live, exactly
    // what the physics is doing — speed, slip angle, per-wheel compression and
    // grounding, the drift ladder, boost, surface — so "that felt wrong" becomes
    // a number you can tune toward instead of a shrug.
    //
    // Plain IMGUI on purpose: it draws over everything, costs nothing when
    // hidden, and is the standard Unity instrument-panel approach.
    public class DebugTelemetryHud : MonoBehaviour
    {
        public ArcadeVehicleController target;
        /// <summary>
        /// Serialized, so the panel can start shown if set in the inspector.
        /// </summary>
        [SerializeField] bool visible;

        GUIStyle _label, _header, _box;
        BoostSystem _boost;
        Slipstream _slip;

        float _fps, _fpsAccum;
        int _fpsFrames;

        void Start() => Reacquire();

        void Reacquire()
        {
            // Takes whichever controller Unity finds first. While none exists, Update repeats this
            // search every frame.
            if (target == null) target = FindAnyObjectByType<ArcadeVehicleController>();
            if (target != null)
            {
                // The boost and slipstream components are cached only when a target is bound. A
                // missing component leaves its field null, and its readout is skipped.
                _boost = target.GetComponent<BoostSystem>();
                _slip = target.GetComponent<Slipstream>();
            }
        }

        void Update()
        {
            // Keyboard.current is null when no keyboard is present, so the toggle is skipped
            // rather than throwing.
            if (UnityEngine.InputSystem.Keyboard.current != null && UnityEngine.InputSystem.Keyboard.current.f1Key.wasPressedThisFrame)
                visible = !visible;

            // Quarter-second FPS window so the readout is a number, not strobing noise.
            _fpsAccum += Time.unscaledDeltaTime;
            _fpsFrames++;
            if (_fpsAccum >= 0.25f)
            {
                // Fifteen frames in 0.25 s gives 60. The window keeps counting while the panel is
                // hidden, so the value is current as soon as it appears.
                _fps = _fpsFrames / _fpsAccum;
                _fpsAccum = 0; _fpsFrames = 0;
            }

            // A destroyed vehicle compares equal to null under Unity, which makes the HUD rebind
            // to another controller.
            if (target == null) Reacquire();
        }

        void EnsureStyles()
        {
            // GUI.skin is only usable inside OnGUI, so the styles are built on the first visible
            // GUI pass and then kept.
            if (_label != null) return;
            _label = new GUIStyle(GUI.skin.label) { fontSize = 12, richText = true };
            _label.normal.textColor = new Color(0.86f, 0.93f, 1f);
            _header = new GUIStyle(_label) { fontStyle = FontStyle.Bold, fontSize = 13 };
            _header.normal.textColor = new Color(0.45f, 0.95f, 1f);
            _box = new GUIStyle(GUI.skin.box);
        }

        void OnGUI()
        {
            if (!visible) return;
            EnsureStyles();

            GUILayout.BeginArea(new Rect(8, 8, 310, 560), GUIContent.none, _box);
            GUILayout.Label("FULL BOOST — TELEMETRY (F1)", _header);
            // The physics rate is derived from the fixed step: 0.02 s reads as 50 Hz.
            GUILayout.Label($"FPS  <b>{_fps:0}</b>   physics {1f / Time.fixedDeltaTime:0} Hz", _label);
            // EndArea must run before this early return to keep BeginArea and EndArea paired for
            // the layout.
            if (target == null) { GUILayout.Label("<color=#ff8080>no vehicle in scene</color>", _label); GUILayout.EndArea(); return; }

            var v = target;
            GUILayout.Space(4);
            GUILayout.Label("— MOTION —", _header);
            GUILayout.Label($"Speed      <b>{v.SpeedKph,6:0.0}</b> km/h  ({v.SpeedMs:0.0} m/s)", _label);
            GUILayout.Label($"Forward    {v.ForwardSpeedMs,6:0.0} m/s", _label);
            GUILayout.Label($"Lateral    {v.LateralSpeed,6:0.0} m/s", _label);
            GUILayout.Label($"Slip angle <b>{v.SlipAngle,6:0.0}</b>°", _label);
            GUILayout.Label($"Gear {v.Gear}   RPM {v.Rpm:0.00}   load {v.EngineLoad:0.00}", _label);

            GUILayout.Space(4);
            GUILayout.Label("— INPUT —", _header);
            GUILayout.Label($"Throttle {Bar(v.ThrottleInput)} {v.ThrottleInput:0.00}", _label);
            GUILayout.Label($"Brake    {Bar(v.BrakeInput)} {v.BrakeInput:0.00}", _label);
            // The bar shows the steering magnitude, and the format string keeps the sign visible.
            GUILayout.Label($"Steer    {Bar(Mathf.Abs(v.SteerInput))} {v.SteerInput:+0.00;-0.00}", _label);
            GUILayout.Label($"Handbrake {(v.HandbrakeInput ? "<color=#ffcc44>ON</color>" : "off")}   " +
                            $"SteerAngle {v.SteerAngle:0.0}°", _label);

            GUILayout.Space(4);
            GUILayout.Label("— CHASSIS —", _header);
            // The /4 is fixed text and does not follow the length of the wheel array.
            GUILayout.Label($"Grounded wheels <b>{v.GroundedWheels}</b>/4   air {v.AirTime:0.00}s", _label);
            GUILayout.Label($"Surface {v.DominantSurface}", _label);
            if (v.wheels != null)
                for (int i = 0; i < v.wheels.Length; i++)
                {
                    var w = v.wheels[i];
                    if (w == null) continue;
                    // Indices 0 to 2 get FL, FR and RL, and every index from 3 upward is labelled
                    // RR.
                    var n = i == 0 ? "FL" : i == 1 ? "FR" : i == 2 ? "RL" : "RR";
                    GUILayout.Label($"  {n} {(w.grounded ? "●" : "○")} comp " +
                        $"{Bar(w.compression)} {w.compression:0.00}  {w.surface}", _label);
                }

            GUILayout.Space(4);
            GUILayout.Label("— DRIFT / BOOST —", _header);
            var drift = v.IsDrifting ? $"<color=#ffcc44>DRIFTING</color> {v.DriftTime:0.0}s" : "grip";
            GUILayout.Label($"State {drift}", _label);
            // Any non-positive DriftDirection reads as L.
            GUILayout.Label($"Drift {(v.IsDrifting ? (v.DriftDirection > 0 ? "R" : "L") : "-")} " +
                            $"stage {v.DriftStage} charge {v.DriftCharge:0.00}s tight {v.DriftTightness:0.00}", _label);
            if (_boost != null)
                GUILayout.Label($"Boost {(_boost.IsBoosting ? $"<color=#66ffcc>{_boost.LastSource} {_boost.Remaining:0.0}s x{_boost.Strength:0.00}</color>" : "-")}" +
                                (_slip != null && _slip.Meter > 0 ? $"  draft {_slip.Meter:0.00}" : ""), _label);

            GUILayout.Space(4);
            GUILayout.Label("— RACE —", _header);
            // RacerProgress is looked up on every GUI pass rather than cached.
            var prog = v.GetComponent<RacerProgress>();
            if (prog != null)
            {
                GUILayout.Label($"Pos <b>{prog.Position}</b>   Lap {prog.Lap}/{prog.TotalLaps}   " +
                                $"CP {prog.CheckpointIndex}", _label);
                GUILayout.Label($"Progress {prog.TotalProgress:0.00}   " +
                                (prog.WrongWay ? "<color=#ff6666>WRONG WAY</color>" : ""), _label);
                // A best lap of zero or less shows as dashes.
                GUILayout.Label("Best lap " + (prog.BestLapTime > 0 ? prog.BestLapTime.ToString("0.00") + "s" : "--"), _label);
            }
            else GUILayout.Label("(no race in progress)", _label);

            GUILayout.EndArea();
        }

        // Coloured ASCII bar — readable at IMGUI's fixed width where a Unity
        // slider would need styling.
        static string Bar(float t01)
        {
            // Clamping keeps n between 0 and 10, so neither repeat count can go negative. For
            // example, 0.46 rounds to 5 filled and 5 empty cells.
            t01 = Mathf.Clamp01(t01);
            int n = Mathf.RoundToInt(t01 * 10);
            return "<color=#44ddff>" + new string('█', n) + "</color>" +
                   "<color=#334455>" + new string('▁', 10 - n) + "</color>";
        }
    }
}
