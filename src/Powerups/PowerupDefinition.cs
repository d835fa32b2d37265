/*
 * Holds the authored data for one power-up as a ScriptableObject asset: its identity and HUD look,
 * and the timed multipliers and nitrous flags for the affected car. It also holds the hazard-drop
 * settings, the parameters for the special kinds and the weights for the random draw. Validate is
 * its only logic; it rejects a few invalid settings and names the first one it finds.
 */
using UnityEngine;

namespace MIBENIX.Powerups
{
    /// <summary>
    /// A collectible effect: a 3D world object a car can drive over, plus a
    /// reusable timed effect on whoever picks it up.
    /// </summary>
    [CreateAssetMenu(menuName = "MIBENIX/Powerup", fileName = "Powerup")]
    public class PowerupDefinition : ScriptableObject
    {
        [Header("Identity")]
        public PowerupKind kind;
        public string displayName = "TURBO BRICK";
        [TextArea] public string description = "";
        [Tooltip("Drives the HUD icon and pickup glow - each must be instantly distinct.")]
        public Color themeColor = Color.cyan;
        [Tooltip("Simple shape id so silhouettes differ: 0 cube, 1 sphere, 2 capsule, 3 prism.")]
        public int iconShape;
        [Tooltip("HUD icon. Without one the HUD falls back to a tinted, spinning square.")]
        public Sprite icon;
        [Tooltip("Model shown when it fires: over the user (buffs) or the victim (attacks), orbiting for shields.")]
        public GameObject worldModel;
        [Tooltip("Attacks reach this far ahead, metres.")]
        public float targetRange = 240f;
        [Header("Targeting")]
        public bool isOffensive;

        [Header("Effect")]
        public float duration = 4f;
        [Tooltip("Multiplier applied to the affected car's drive force.")]
        public float driveForceMultiplier = 1f;
        [Tooltip("Multiplier applied to grip.")]
        public float gripMultiplier = 1f;
        [Tooltip("Multiplier applied to top speed.")]
        public float topSpeedMultiplier = 1f;
        [Tooltip("Multiplier applied to collision shove strength.")]
        public float shoveMultiplier = 1f;
        [Tooltip("Nitrous granted immediately, in charge units.")]
        public float instantNitrous;
        [Tooltip("Forces nitrous on for the duration.")]
        public bool forceBoost;
        [Tooltip("Nitrous cannot be used for the duration.")]
        public bool disableNitrous;
        [Tooltip("Nitrous never drains for the duration.")]
        public bool infiniteNitrous;
        [Tooltip("Scrambles the target's HUD.")]
        public bool scrambleHud;
        [Tooltip("Clears every active debuff on the user.")]
        public bool cleansesDebuffs;

        [Header("Hazard (drop-type power-ups)")]
        public bool spawnsHazard;
        [Tooltip("Solid obstacles push cars around; slick patches do not.")]
        public bool hazardIsSolid;
        /// <summary>
        /// Validate requires this to be positive only when spawnsHazard is set.
        /// </summary>
        public float hazardRadius = 5.5f;
        public float hazardLifetime = 14f;
        [Tooltip("Grip multiplier applied to cars inside the hazard.")]
        public float hazardGripMultiplier = 0.25f;
        [Tooltip("Metres behind the dropping car.")]
        public float hazardDropBack = 9f;

        [Header("Special (Repulsor, Traffic Jam, Low Gravity, Road Works, Tow Cable, Bad Weather)")]
        [Tooltip("Repulsor/Tow Cable reach in metres; Traffic Jam distance ahead of each target.")]
        public float effectRadius = 20f;
        [Tooltip("Repulsor peak velocity change (m/s); Tow Cable pull (m/s²); Low Gravity scale.")]
        public float effectStrength = 1f;
        [Tooltip("Traffic cars / road works pieces spawned.")]
        public int spawnCount = 5;

        [Header("Distribution")]
        [Tooltip("Base weight in the random draw.")]
        public float weight = 1f;
        [Tooltip("Extra weight when running near the back - keeps races alive.")]
        public float weightWhenBehind = 1f;
        [Tooltip("Extra weight when leading.")]
        public float weightWhenLeading = 1f;

        /// <summary>
        /// Checks run in order and report only the first failure; on success error is null. For
        /// example, an empty displayName together with a negative duration reports "displayName
        /// empty".
        /// </summary>
        public bool Validate(out string error)
        {
            if (string.IsNullOrWhiteSpace(displayName)) { error = "displayName empty"; return false; }
            if (duration < 0f) { error = "negative duration"; return false; }
            if (weight <= 0f) { error = "weight must be positive"; return false; }
            if (spawnsHazard && hazardRadius <= 0f) { error = "hazard needs a radius"; return false; }
            if (driveForceMultiplier <= 0f) { error = "driveForceMultiplier must be positive"; return false; }
            error = null;
            return true;
        }
    }
}
