using System.Collections.Generic;
using MIBENIX.AI;
using MIBENIX.Vehicle;
using UnityEngine;

namespace MIBENIX.Race
{
    /// <summary>
    /// Sits in every track scene and sets the race up from <see cref="MIBENIX.Core.QuickRaceConfig"/>
    /// when the scene loads.
    /// </summary>
    public class RaceBootstrap : MonoBehaviour
    {
        public RaceManager race;
        public TrackCircuit circuit;
        [Tooltip("Car prefabs, found by the names QuickRaceConfig uses.")]
        public List<GameObject> carPrefabs = new List<GameObject>();
        [Tooltip("One profile per Difficulty.")]
        public List<DifficultyProfile> difficulties = new List<DifficultyProfile>();

        /// <summary>
        /// Tints the paint of the car under <paramref name="root"/>: every renderer whose material
        /// is a paint material. A car that carries <see cref="FactoryPaint"/> keeps its own colour.
        /// </summary>
        public static void Paint(GameObject root, Color colour)
        {
            if (root == null || root.GetComponentInChildren<FactoryPaint>(true) != null) return;
            var block = new MaterialPropertyBlock();
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r.sharedMaterial == null || !r.sharedMaterial.name.Contains("Paint")) continue;
                r.GetPropertyBlock(block);
                block.SetColor("_BaseColor", colour);
                r.SetPropertyBlock(block);
            }
        }
    }
}
