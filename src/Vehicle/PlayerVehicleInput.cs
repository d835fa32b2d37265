using MIBENIX.Core;
using MIBENIX.Net;
using MIBENIX.UI;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MIBENIX.Vehicle
{
    /// <summary>
    /// Reads a driver from the keyboard, the gamepads and the phone-input relay, in a
    /// fixed order, once per frame. Reads nothing while the game is paused.
    ///
    /// Any reads the keyboard (WASD and arrows), every gamepad and phone 1.
    /// <see cref="ControlScheme.Phone1"/> and <see cref="ControlScheme.Phone2"/>
    /// drive from the relay alone.
    /// </summary>
    public class PlayerVehicleInput : MonoBehaviour, IVehicleInput
    {
        [Header("Device")]
        [Tooltip("Which device drives this car. Any = keyboard, every gamepad and phone 1.")]
        public ControlScheme scheme = ControlScheme.Any;

        [Header("Feel")]
        [Tooltip("Seconds for digital (keyboard) steering to reach full lock.")]
        [SerializeField] float keyboardSteerRamp = 0.16f;
        [Tooltip("Seconds for digital steering to return to centre.")]
        [SerializeField] float keyboardSteerRelease = 0.1f;
        [Tooltip("Stick deadzone.")]
        [SerializeField] float stickDeadzone = 0.13f;
        [Tooltip("Exponent applied to stick steering. >1 gives finer centre control.")]
        [SerializeField] float stickSteerGamma = 1.45f;

        InputActionMap _map;
        InputAction _throttle, _brake, _steer, _handbrake, _nitrous, _powerup, _reset, _camera, _airPitch;
        Gamepad _pad;
        int _phoneSlot = -1, _phonePowerup, _phoneReset, _phoneCamera;
        float _smoothedSteer;
        bool _enabled = true;

        public float Throttle { get; private set; }
        public float Brake { get; private set; }
        public float Steer => _smoothedSteer;
        public bool Handbrake { get; private set; }
        public bool Nitrous { get; private set; }
        public float AirPitch { get; private set; }
        public bool UsePowerupPressed { get; private set; }
        public bool ResetPressed { get; private set; }
        public bool CameraPressed { get; private set; }

        /// <summary>
        /// Zeroes the held axes and buttons when disabling, so a car parked mid-press does not keep
        /// driving. The edge flags are left to Update, which still runs while disabled.
        /// </summary>
        public void SetEnabled(bool on)
        {
            _enabled = on;
            if (!on) Throttle = Brake = _smoothedSteer = AirPitch = 0f;
            if (!on) { Handbrake = Nitrous = false; }
        }

        void Awake() => BuildActions();

        /// <summary>
        /// Switches schemes on a car that is already being driven.
        /// </summary>
        public void SetScheme(ControlScheme s)
        {
            scheme = s;
            // Captured before disposal, because the new map starts disabled and must inherit the
            // old map's enabled state.
            bool wasEnabled = _map != null && _map.enabled;
            _map?.Disable();
            _map?.Dispose();
            BuildActions();
            // Also enables when the component is active but the old map was off or absent, so a
            // scheme set before OnEnable still ends up live.
            if (wasEnabled || isActiveAndEnabled) _map.Enable();
        }

        void BuildActions()
        {
            bool keys   = scheme == ControlScheme.Any || scheme == ControlScheme.Keyboard || scheme == ControlScheme.KeyboardLeft;
            bool arrows = scheme == ControlScheme.Any || scheme == ControlScheme.Keyboard || scheme == ControlScheme.KeyboardRight;
            bool pad  = scheme == ControlScheme.Any || scheme == ControlScheme.Gamepad1 || scheme == ControlScheme.Gamepad2;
            // Any listens to phone slot 0 as well as local devices; keyboard and gamepad
            // schemes get -1 and read no relay.
            _phoneSlot = scheme == ControlScheme.Phone1 || scheme == ControlScheme.Any ? 0 : scheme == ControlScheme.Phone2 ? 1 : -1;

            _map = new InputActionMap("Driving");
            InputAction A(string n, InputActionType t) => _map.AddAction(n, t);
            _throttle  = A("Throttle", InputActionType.Value);
            _brake     = A("Brake", InputActionType.Value);
            _steer     = A("Steer", InputActionType.Value);
            _airPitch  = A("AirPitch", InputActionType.Value);
            _handbrake = A("Handbrake", InputActionType.Button);
            _nitrous   = A("Nitrous", InputActionType.Button);
            _powerup   = A("Powerup", InputActionType.Button);
            _reset     = A("Reset", InputActionType.Button);
            _camera    = A("Camera", InputActionType.Button);

            if (pad)
            {
                _throttle.AddBinding("<Gamepad>/rightTrigger");
                _brake.AddBinding("<Gamepad>/leftTrigger");
                _steer.AddBinding("<Gamepad>/leftStick/x");
                _airPitch.AddBinding("<Gamepad>/leftStick/y");
                _handbrake.AddBinding("<Gamepad>/buttonSouth");
                _nitrous.AddBinding("<Gamepad>/buttonWest");
                _powerup.AddBinding("<Gamepad>/buttonEast");
                _reset.AddBinding("<Gamepad>/select");
                _camera.AddBinding("<Gamepad>/buttonNorth");
            }
            if (keys)
            {
                _throttle.AddBinding("<Keyboard>/w");
                _brake.AddBinding("<Keyboard>/s");
                _steer.AddCompositeBinding("1DAxis").With("Negative", "<Keyboard>/a").With("Positive", "<Keyboard>/d");
                // S and W also drive air pitch, so on this half brake and throttle double as nose
                // down and nose up while airborne.
                _airPitch.AddCompositeBinding("1DAxis").With("Negative", "<Keyboard>/s").With("Positive", "<Keyboard>/w");
                _handbrake.AddBinding("<Keyboard>/space");
                _nitrous.AddBinding("<Keyboard>/leftShift");
                _powerup.AddBinding("<Keyboard>/e");
                _reset.AddBinding("<Keyboard>/r");
                _camera.AddBinding("<Keyboard>/c");
            }
            if (arrows)
            {
                _throttle.AddBinding("<Keyboard>/upArrow");
                _brake.AddBinding("<Keyboard>/downArrow");
                _steer.AddCompositeBinding("1DAxis").With("Negative", "<Keyboard>/leftArrow").With("Positive", "<Keyboard>/rightArrow");
                _airPitch.AddCompositeBinding("1DAxis").With("Negative", "<Keyboard>/downArrow").With("Positive", "<Keyboard>/upArrow");
                // Only the right-hand half gets button bindings here; Any and Keyboard take
                // their buttons from the WASD block instead.
                if (scheme == ControlScheme.KeyboardRight)
                {
                    _handbrake.AddBinding("<Keyboard>/rightShift");
                    _nitrous.AddBinding("<Keyboard>/slash");
                    _powerup.AddBinding("<Keyboard>/period");
                    _reset.AddBinding("<Keyboard>/enter");
                    _camera.AddBinding("<Keyboard>/quote");
                }
            }
            _pad = null;
            if (scheme == ControlScheme.Gamepad1 || scheme == ControlScheme.Gamepad2)
            {
                int idx = scheme == ControlScheme.Gamepad1 ? 0 : 1;
                // Gamepad.all is read only when the scheme is built, so a pad plugged in later is
                // seen only after SetScheme rebuilds the map.
                if (idx < Gamepad.all.Count) { _pad = Gamepad.all[idx]; _map.devices = new InputDevice[] { _pad }; }
                else _map.devices = new InputDevice[0];   // seat with no pad: idle, never the shared keyboard
            }
            // Base the relay edge counters here so an old powerup, reset or camera tap
            // cannot fire on the first frame. Later taps still resolve exactly once.
            if (PhoneInputHub.TryGet(_phoneSlot, out var seed))
            {
                _phonePowerup = seed.powerupTaps;
                _phoneReset = seed.resetTaps;
                _phoneCamera = seed.cameraTaps;
            }
        }

        void OnEnable() => _map?.Enable();
        void OnDisable() => _map?.Disable();
        void OnDestroy() => _map?.Dispose();

        void Update()
        {
            // Relay edges always advance, or a tap made mid-menu would replay on resume.
            bool paused = PauseMenu.IsPaused;
            // TryGet also runs with slot -1; the result decides live, and every relay read below
            // is gated on it.
            bool live = PhoneInputHub.TryGet(_phoneSlot, out var ph);
            // Taps are counters, not flags: any change since the last frame counts as one press,
            // however many taps arrived in between.
            bool phonePow = live && ph.powerupTaps != _phonePowerup;
            bool phoneRst = live && ph.resetTaps != _phoneReset;
            bool phoneCam = live && ph.cameraTaps != _phoneCamera;
            if (live) { _phonePowerup = ph.powerupTaps; _phoneReset = ph.resetTaps; _phoneCamera = ph.cameraTaps; }
            // The pause check sits outside the OR, so neither a device press nor a relay tap
            // registers while paused.
            UsePowerupPressed = !paused && _powerup.WasPressedThisFrame() | phonePow;
            ResetPressed = !paused && _reset.WasPressedThisFrame() | phoneRst;
            CameraPressed = !paused && _camera.WasPressedThisFrame() | phoneCam;

            // A pause leaves Throttle, Brake and steer at their last values rather than zeroing
            // them.
            if (paused) return;
            if (!_enabled) return;
            // The larger of device and phone wins, so two sources on one car never add up past
            // full.
            Throttle = Mathf.Clamp01(Mathf.Max(_throttle.ReadValue<float>(), live ? ph.throttle : 0f));
            Brake = Mathf.Clamp01(Mathf.Max(_brake.ReadValue<float>(), live ? ph.brake : 0f));
            Handbrake = _handbrake.IsPressed() || (live && ph.drift);
            Nitrous = _nitrous.IsPressed() || (live && ph.boost);
            AirPitch = ApplyDeadzone(_airPitch.ReadValue<float>());

            // The 0.02 threshold lets a resting phone fall through to local steering instead of
            // pinning it at zero.
            if (live && Mathf.Abs(ph.steer) > 0.02f)
            {
                // A phone supplies its own analogue value: bypass the stick/keyboard ramps.
                _smoothedSteer = Mathf.Clamp(ph.steer, -1f, 1f);
                return;
            }

            float rawSteer = ApplyDeadzone(_steer.ReadValue<float>());
            Gamepad pad = _pad ?? (scheme == ControlScheme.Any ? Gamepad.current : null);
            // The stick is tested directly so that a keyboard press does not take the unsmoothed
            // path; with no assigned pad, Gamepad.current stands in for Any, and a keyboard or
            // phone scheme has no stick of its own.
            if (Mathf.Abs(rawSteer) > 0.001f && pad != null && Mathf.Abs(pad.leftStick.x.ReadValue()) > stickDeadzone)
            {
                // A sustained gamepad hold reaches the same full lock as keyboard Left/Right;
                // stickSteerGamma only changes how the first part of the stick feels.
                _smoothedSteer = Mathf.Sign(rawSteer) * Mathf.Pow(Mathf.Abs(rawSteer), stickSteerGamma);
                return;
            }

            // Keyboard is digital, so it ramps towards the target and back to centre.
            bool input = Mathf.Abs(rawSteer) > 0.01f;
            // The tooltips give seconds per full sweep, so the step per frame is deltaTime divided
            // by that time; 0.16 s means about 0.1 per frame at 60 fps.
            float rate = input ? keyboardSteerRamp : keyboardSteerRelease;
            _smoothedSteer = Mathf.MoveTowards(_smoothedSteer, rawSteer, Time.deltaTime /
                Mathf.Max(0.0001f, rate));
        }

        float ApplyDeadzone(float v)
        {
            // Rescale the remainder to 0..1.
            if (Mathf.Abs(v) < stickDeadzone) return 0f;
            // Example: with deadzone 0.13, an input of 0.565 maps to 0.5 and 1 still maps to 1, so
            // full lock stays reachable.
            return Mathf.Sign(v) * Mathf.InverseLerp(stickDeadzone, 1f, Mathf.Abs(v));
        }
    }
}
