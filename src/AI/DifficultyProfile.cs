/*
 * Holds a set of AI driving and attitude values as a ScriptableObject asset, which the editor's
 * create-asset menu makes, so each difficulty level is its own asset tuned in the inspector. The
 * class only stores values and runs no logic. The Range attributes limit only the inspector
 * sliders; values set from code are not clamped.
 */
using UnityEngine;
using MIBENIX.Core;

namespace MIBENIX.AI
{
    /// <summary>
    /// Difficulty expressed as opponents with different attitudes.
    ///
    /// Easy/Normal/Hard are personalities, not stat multipliers. A slight
    /// rubber-band keeps a bad start recoverable but is capped low enough that
    /// it never becomes obvious.
    /// </summary>
    [CreateAssetMenu(menuName = "MIBENIX/Difficulty Profile", fileName = "Difficulty")]
    public class DifficultyProfile : ScriptableObject
    {
        /// <summary>
        /// This enum only labels the asset. Nothing in this class ties it to the values below, so a
        /// Hard asset can still hold gentle numbers.
        /// </summary>
        public Difficulty difficulty = Difficulty.Normal;

        [Header("Pace")]
        [Tooltip("Multiplier on the speed the AI is willing to carry through a corner.")]
        [Range(0.5f, 1.2f)] public float cornerSpeed = 0.92f;
        [Tooltip("Multiplier on straight-line drive force.")]
        [Range(0.6f, 1.15f)] public float powerScale = 0.98f;
        [Tooltip("How much of the bottle the AI is willing to spend.")]
        [Range(0f, 1f)] public float nitrousUse = 0.7f;

        [Header("Precision")]
        [Tooltip("Seconds of delay before reacting to a change.")]
        public float reactionTime = 0.16f;
        [Tooltip("Metres of random wander on the racing line.")]
        public float lineError = 1.3f;
        [Tooltip("Chance per second of a small mistake.")]
        [Range(0f, 1f)] public float mistakeChance = 0.05f;

        [Header("Attitude")]
        [Tooltip("Willingness to lean on another car.")]
        [Range(0f, 1f)] public float aggression = 0.55f;
        [Tooltip("How hard it defends the inside line.")]
        [Range(0f, 1f)] public float defensiveness = 0.4f;
        [Tooltip("How well it uses power-ups (0 = random, 1 = optimal).")]
        [Range(0f, 1f)] public float powerupSkill = 0.55f;

        [Header("Catch-up")]
        [Tooltip("Mild assistance only; never obvious rubber-banding.")]
        [Range(0f, 0.25f)] public float catchupStrength = 0.07f;
        public float catchupRange = 220f;
    }
}
