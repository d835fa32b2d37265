/*
 * Holds one car's tuning as a Unity asset, with the inspector fields grouped by header and read by
 * other code. Speeds are authored in km/h, and the read-only properties convert them to m/s
 * through the shared constants. The per-stage drift lookups turn a 1-based stage number into a
 * clamped array index and fall back to built-in values when an array is empty. WheelAnchor builds
 * the four suspension anchors either from an explicit list or from the wheelbase and track widths.
 * Validate checks a fixed sequence of sanity rules and reports only the first one that fails.
 */
using MIBENIX.Core;
using UnityEngine;

namespace MIBENIX.Vehicle
{
    /// <summary>
    /// One car's tuning. Every gameplay number lives here as a ScriptableObject, so a
    /// second car is a new asset rather than a code change.
    ///
    /// Speed fields are read in km/h because that is how the numbers were authored, and
    /// the accessors below convert them to SI.
    /// </summary>
    [CreateAssetMenu(menuName = "MIBENIX/Vehicle Config", fileName = "VehicleConfig")]
    public class VehicleConfig : ScriptableObject
    {
        [Header("Identity")]
        public string displayName = "MIBENIX 2.5T";
        [TextArea] public string tagline = "The hero car.";
        [Tooltip("Free-form class label for future grouping (e.g. SALOON, SUV, KART).")]
        public string vehicleClass = "SALOON";
        public DriveLayout driveLayout;
        [Tooltip("Order shown in car select.")]
        public int selectOrder;

        /// <summary>
        /// Range only limits the values the inspector lets you type in, so a value assigned from
        /// code is not clamped to 0..10.
        /// </summary>
        [Header("Showroom stats (0-10, display only)")]
        [Range(0, 10)] public float statSpeed = 7;
        [Range(0, 10)] public float statAcceleration = 7;
        [Range(0, 10)] public float statGrip = 6;
        [Range(0, 10)] public float statDrift = 6;
        [Range(0, 10)] public float statBoost = 7;
        [Range(0, 10)] public float statWeight = 6;

        [Header("Model")]
        [Tooltip("Imported model prefab. When set it is used as the body and wheels are taken from it by name. Leave empty to use scanFolder.")]
        public GameObject modelPrefab;

        [Tooltip("Folder under Assets/Art/Vehicles holding a processed scan FBX.")]
        public string scanFolder = "MIBENIX_Scan";

        [Tooltip("Cars sharing a family collapse into one row in car select, with a trim switcher.")]
        public string family = "";

        [Tooltip("This car's name within its family (the trim switcher shows it).")]
        public string trimName = "";
        [Tooltip("Keep the scan's own paint: the paint picker and AI liveries leave it alone. For cars scanned in a strong colour (a tint would only muddy it).")]
        public bool factoryPaint = false;

        /// <summary>
        /// The order FL, FR, RL, RR matches the wheel index that WheelAnchor uses, so reordering
        /// these names pairs meshes with the wrong anchors.
        /// </summary>
        [Tooltip("Names of the wheel objects inside the model, FL, FR, RL, RR.")]
        public string[] wheelMeshNames = { "Wheel_FrontL", "Wheel_FrontR", "Wheel_RearL", "Wheel_RearR" };

        [Header("Wheel layout")]
        public float wheelbase = 2.715f;
        /// <summary>
        /// Each track is halved into a left and right x offset, so 1.559 puts the front wheels at x
        /// = ±0.7795.
        /// </summary>
        public float frontTrack = 1.559f;
        public float rearTrack = 1.543f;
        [Tooltip("Height of the suspension anchor above the ground at rest.")]
        public float anchorHeight = 0.68f;

        /// <summary>
        /// WheelAnchor uses this array only when it has exactly four entries. The default empty
        /// array, or any other length, falls back to the computed layout.
        /// </summary>
        [Tooltip("Optional explicit anchors, local space, FL FR RL RR. Overrides the layout above.")]
        public Vector3[] wheelPositions = new Vector3[0];

        public float wheelRadius = 0.33f;

        [Header("Mass & balance")]
        public float mass = 1500;
        [Tooltip("Centre of mass, local space. Lower is more stable.")]
        public Vector3 centreOfMass = new Vector3(0, 0.3f, 0.05f);

        [Header("Engine")]
        [Tooltip("Top speed without boost, km/h.")]
        public float topSpeedKph = 230;
        public float reverseTopSpeedKph = 28;
        [Tooltip("Forward acceleration at a standstill, m/s^2.")]
        public float acceleration = 13;
        [Tooltip("Acceleration multiplier across normalised speed (0 = stopped, 1 = top speed).")]
        public AnimationCurve accelerationCurve = new AnimationCurve(
            new Keyframe(0.0f, 1.0f), new Keyframe(0.30f, 0.86f),
            new Keyframe(0.60f, 0.58f), new Keyframe(0.85f, 0.30f),
            new Keyframe(1.0f, 0.10f));
        [Tooltip("Service brake deceleration, m/s^2.")]
        public float brakeDeceleration = 22;
        [Tooltip("Deceleration when coasting, m/s^2.")]
        public float coastDeceleration = 2.2f;
        [Tooltip("Quadratic air drag, (m/s^2) per (m/s)^2.")]
        public float airDrag = 0.00055f;

        [Header("Steering")]
        [Tooltip("Front wheel lock at walking pace, degrees.")]
        public float maxSteerAngle = 32;
        [Tooltip("Front wheel lock at top speed, degrees (visual; the turn is governed by grip).")]
        public float minSteerAngle = 7;
        [Tooltip("How fast the steering input ramps in, per second.")]
        public float steerRate = 5.5f;
        [Tooltip("How fast the steering input returns to centre, per second.")]
        public float steerReturnRate = 8;
        [Tooltip("Input shaping exponent. Above 1 gives precision near centre.")]
        [Range(1, 2.5f)] public float steerExponent = 1.35f;
        [Tooltip("Fraction of the lateral grip limit full lock asks for at speed. Below 1 means the car can always follow its own nose - no self-induced spins.")]
        [Range(0.5f, 1.2f)] public float highSpeedTurnGrip = 0.92f;
        [Tooltip("How quickly the car reaches the yaw rate the steering asks for, 1/s.")]
        public float yawResponse = 10;
        [Tooltip("Ceiling on yaw acceleration, rad/s^2. Stops the car snapping.")]
        public float maxYawAcceleration = 14;

        [Header("Grip")]
        [Tooltip("How fast sideways velocity is cancelled, 1/s. High = planted.")]
        public float lateralGrip = 8;
        [Tooltip("Maximum cornering acceleration, m/s^2. The real grip limit.")]
        public float maxLateralAcceleration = 26;
        [Tooltip("Multiplier on grip and lateral limit on loose surfaces (sand, dirt, snow).")]
        public float looseSurfaceGrip = 1;

        [Header("Drift")]
        public float driftMinSpeedKph = 45;
        [Tooltip("Slip angle held with the steering pushed OUT of the turn, degrees.")]
        public float driftSlipMin = 16;
        [Tooltip("Slip angle held with the steering pushed INTO the turn, degrees.")]
        public float driftSlipMax = 36;
        /// <summary>
        /// This value is computed on every read and is not serialized, so it follows any edit to
        /// driftSlipMax. The default is 36 + 12 = 48 degrees.
        /// </summary>
        public float maxSlipAngle => driftSlipMax + 12;
        [Tooltip("Cornering acceleration with the steering INTO the drift, m/s^2.\nAuthored as an acceleration, not a radius, so a drift is the same amount\ntighter than grip at every speed. A radius that scaled with speed made\ncornering force grow with speed - every corner became flat out.")]
        public float driftTurnAccelTight = 42;
        [Tooltip("Cornering acceleration with the steering OUT of the drift, m/s^2.")]
        public float driftTurnAccelWide = 20;
        [Tooltip("Drive acceleration kept while drifting, as a fraction."), Range(0.2f, 1.0f)]
        public float driftDrive = 0.6f;
        [Tooltip("Speed scrubbed per second in a fully tight drift, as a fraction.")]
        public float driftScrub = 0.025f;
        [Tooltip("How fast the slip angle is steered toward its target, deg/s.")]
        public float driftSlipResponse = 150;
        [Tooltip("Drift speed ceiling as a fraction of top speed. The exit boost pays it back."), Range(0.6f, 1.0f)]
        public float driftSpeedCap = 0.9f;
        [Tooltip("Speed bled per second while drifting off-throttle, as a fraction.")]
        public float driftSpeedLoss = 0.06f;
        [Tooltip("Yaw kick on entry, rad/s. The weight transfer that starts the rotation.")]
        public float driftEntryKick = 0.55f;
        [Tooltip("Seconds to blend from grip cornering into the full drift. Higher = smoother, lazier entry."), Range(0.05f, 1.0f)]
        public float driftEntryTime = 0.3f;
        /// <summary>
        /// The three stage arrays are read through StageTime and the matching methods by stage
        /// number. Validate insists on exactly three stage times but does not check the lengths of
        /// the two boost arrays.
        /// </summary>
        [Tooltip("Seconds of clean drifting needed to reach stage 1, 2 and 3.")]
        public float[] driftStageTimes = { 0.85f, 1.8f, 2.9f };
        [Tooltip("Exit boost duration per stage, seconds.")]
        public float[] driftBoostDurations = { 0.55f, 0.95f, 1.4f };
        [Tooltip("Exit boost strength per stage, 0..1.")]
        public float[] driftBoostStrengths = { 0.6f, 0.8f, 1.0f };

        [Header("Boost")]
        [Tooltip("Extra acceleration at full boost strength, m/s^2.")]
        public float boostAcceleration = 16;
        [Tooltip("Extra top speed at full boost strength, km/h.")]
        public float boostTopSpeedBonusKph = 55;
        [Tooltip("Multiplier on every boost's duration for this car.")]
        public float boostDurationScale = 1f;

        [Header("Suspension")]
        [Tooltip("Suspension travel, metres.")]
        public float suspensionRestLength = 0.45f;
        [Tooltip("Spring strength per wheel, newtons at full compression.")]
        public float springStrength = 42000;
        public float damperStrength = 4200;
        [Tooltip("Roll held toward the road, rad/s^2 per degree.")]
        public float rollStiffness = 0.6f;
        [Tooltip("Roll rate damping, rad/s^2 per rad/s.")]
        public float rollDamping = 1.1f;
        [Tooltip("Pitch held toward the road, rad/s^2 per degree.")]
        public float pitchStiffness = 0.35f;
        public float pitchDamping = 1.0f;
        [Tooltip("Cosmetic body lean in corners, degrees at the grip limit.")]
        public float visualLean = 3.2f;
        [Tooltip("Cosmetic body pitch under throttle/brake, degrees.")]
        public float visualPitch = 1.8f;

        [Header("Air")]
        [Tooltip("Yaw rate from steering while airborne, rad/s.")]
        public float airSteerRate = 1.4f;
        [Tooltip("Pitch rate from the air-pitch input, rad/s.")]
        public float airPitchRate = 1.2f;
        [Tooltip("Strength of the orientation assist toward the predicted landing, 1/s.")]
        public float airAlign = 6;
        [Tooltip("Gravity multiplier while airborne. Above 1 keeps jumps punchy.")]
        public float airGravityMultiplier = 1.45f;
        [Tooltip("Airtime needed before a landing counts as a jump, seconds.")]
        public float landingMinAirTime = 0.45f;
        [Tooltip("Boost awarded for a clean landing, seconds at strength 0.7.")]
        public float landingBoostSeconds = 0.6f;

        [Header("Collision")]
        [Tooltip("Speed lost scraping a wall side-on, fraction per impact."), Range(0, 0.5f)]
        public float wallScrub = 0.08f;
        [Tooltip("Speed kept after a head-on impact."), Range(0.1f, 0.9f)]
        public float frontalSpeedRetention = 0.45f;
        [Tooltip("How strongly a wall hit turns the car to run along it, rad/s.")]
        public float wallAlign = 2.2f;
        [Tooltip("How hard this car shoves others.")]
        public float shoveStrength = 1f;

        [Header("Camera")]
        public float cameraDistance = 6.4f;
        public float cameraHeight = 2.1f;
        public float cameraLookHeight = 0.9f;

        [Header("Presentation")]
        [Tooltip("Exhaust outlets, local space. Flames and boost trails attach here.")]
        public Vector3[] exhaustPoints =
        {
            new Vector3(-0.42f, 0.34f, -2.28f),
            new Vector3(0.42f, 0.34f, -2.28f),
        };
        [Tooltip("Optional exhaust effect prefab. Procedural flames are used when empty.")]
        public GameObject exhaustVfx;
        [Tooltip("Optional engine loop. The procedural inline-five is used when empty.")]
        public AudioClip engineLoop;
        /// <summary>
        /// This defaults to 0, so a car gets no entry hop unless the asset sets one.
        /// </summary>
        [Tooltip("Upward kick on entry, m/s. The little hop that says 'drift started'.")]
        public float driftHop;
        [Tooltip("Engine audio pitch at idle and at the limiter.")]
        public Vector2 enginePitchRange = new Vector2(0.55f, 1.9f);
        [Tooltip("Added to the camera's base field of view, degrees.")]
        public float cameraFovOffset = 0f;

        /// <summary>
        /// Dividing by 3.6 converts km/h to m/s, and multiplying by 3.6 converts back.
        /// </summary>
        public const float KphToMs = 1f / 3.6f;
        public const float MsToKph = 3.6f;

        /// <summary>
        /// The default of 230 km/h gives about 63.9 m/s.
        /// </summary>
        public float TopSpeedMs => topSpeedKph * KphToMs;
        /// <summary>
        /// The bonus is added in km/h before the conversion: (230 + 55) / 3.6 ≈ 79.2 m/s.
        /// </summary>
        public float BoostTopSpeedMs => (topSpeedKph + boostTopSpeedBonusKph) * KphToMs;
        public float ReverseTopSpeedMs => reverseTopSpeedKph * KphToMs;
        /// <summary>
        /// The default of 45 km/h gives 12.5 m/s.
        /// </summary>
        public float DriftMinSpeedMs => driftMinSpeedKph * KphToMs;

        /// <summary>
        /// Stages are 1-based, so stage 1 reads index 0. A stage below 1 clamps to the first entry,
        /// and a stage past the end clamps to the last, so stage 4 with three entries reads the
        /// stage-3 value.
        /// </summary>
        public float StageTime(int stage) => ArrayAt(driftStageTimes, stage - 1, 1.0f);
        /// <summary>
        /// The fallback of 0.5 s is used only when the array is null or empty.
        /// </summary>
        public float StageBoostDuration(int stage) => ArrayAt(driftBoostDurations, stage - 1, 0.5f);
        /// <summary>
        /// The fallback strength of 0.6 is used only when the array is null or empty.
        /// </summary>
        public float StageBoostStrength(int stage) => ArrayAt(driftBoostStrengths, stage - 1, 0.6f);

        /// <summary>
        /// Looks up a tuning array entry without ever indexing out of range, which lets designers
        /// shorten or lengthen the arrays in the asset.
        /// </summary>
        static float ArrayAt(float[] a, int i, float fallback)
        {
            // Returning early here is what keeps the clamp below from producing a range of 0..-1
            // on an empty array.
            if (a == null || a.Length == 0) return fallback;
            // Clamping pins any index to the nearest valid end of the array.
            return a[Mathf.Clamp(i, 0, a.Length - 1)];
        }

        /// <summary>Anchor for wheel i, FL FR RL RR.</summary>
        public Vector3 WheelAnchor(int i)
        {
            // On this path, i is used directly, so an index outside 0..3 throws. On the computed
            // path below, any index other than 0, 1 or 2 lands on the rear-right case.
            if (wheelPositions != null && wheelPositions.Length == 4) return wheelPositions[i];
            // Both axles share anchorHeight, so the computed layout is level at rest.
            float zF = wheelbase * 0.5f, zR = -wheelbase * 0.5f;
            switch (i)
            {
                // Negative x is the car's left, so wheels 0 and 2 sit on the left and wheels 1 and
                // 3 on the right.
                case 0: return new Vector3(-frontTrack * 0.5f, anchorHeight, zF);
                case 1: return new Vector3(frontTrack * 0.5f, anchorHeight, zF);
                case 2: return new Vector3(-rearTrack * 0.5f, anchorHeight, zR);
                default: return new Vector3(rearTrack * 0.5f, anchorHeight, zR);
            }
        }

        /// <summary>
        /// The else-if chain stops at the first failing rule, so only one message is ever reported.
        /// On success the method returns true and error stays null.
        /// </summary>
        public bool Validate(out string error)
        {
            error = null;
            // The rules are checked in this order, so a car that is both too light and too slow
            // reports only the mass.
            if (mass < 200) error = "mass too low";
            else if (topSpeedKph <= 10) error = "topSpeedKph too low";
            else if (acceleration <= 0) error = "acceleration must be positive";
            else if (wheelRadius <= 0.05f) error = "wheelRadius too small";
            else if (suspensionRestLength <= 0.05f) error = "suspensionRestLength too small";
            else if (springStrength <= 0) error = "springStrength must be positive";
            else if (maxSteerAngle < minSteerAngle) error = "maxSteerAngle below minSteerAngle";
            else if (driftSlipMin >= driftSlipMax) error = "driftSlipMin must be below driftSlipMax";
            else if (driftTurnAccelTight <= driftTurnAccelWide) error = "driftTurnAccelTight must exceed driftTurnAccelWide";
            else if (driftStageTimes == null || driftStageTimes.Length != 3) error = "driftStageTimes needs 3 entries";
            else if (maxLateralAcceleration <= 1f) error = "maxLateralAcceleration too low";
            // Every rule that passes leaves error as null, so a null error means the config is
            // valid.
            return error == null;
        }
    }
}
