using System.Collections.Generic;
using UnityEngine;

namespace MIBENIX.Powerups
{
    /// <summary>A prop in the lane that AI drivers steer around while it is enabled.</summary>
    public class AiObstacle : MonoBehaviour
    {
        public static readonly List<AiObstacle> All = new List<AiObstacle>();

        [Tooltip("Half-width in metres the AI keeps clear of.")]
        public float radius = 1f;

        private void OnEnable() => All.Add(this);
        private void OnDisable() => All.Remove(this);
    }
}
