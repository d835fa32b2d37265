using UnityEngine;

namespace MIBENIX.Race
{
    /// <summary>
    /// A numbered gate with a trigger collider. A car passing through it tells its
    /// <see cref="RacerProgress"/>, which counts the gate only when it is the next in order;
    /// gate 0 on the finish line closes a lap.
    /// </summary>
    public class Checkpoint : MonoBehaviour
    {
        public int index;
        [Tooltip("False for a gate on a branch that shares its index with the main-route gate.")]
        public bool onMainRoute = true;
        [Tooltip("Distance along the main route, baked with the circuit.")]
        public float mainDistance;
        public string routeName = "Main";
        public bool isFinishLine;

        private void OnTriggerEnter(Collider other)
        {
            var racer = other.GetComponentInParent<RacerProgress>();
            if (racer != null) racer.NotifyCheckpoint(this);
        }
    }
}
