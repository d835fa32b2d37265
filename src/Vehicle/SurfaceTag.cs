using MIBENIX.Core;
using UnityEngine;

namespace MIBENIX.Vehicle
{
    /// <summary>
    /// Stamps a ground strip's surface type (<see cref="SurfaceType"/>) so a grounded kart
    /// reports the surface it is driving on. Add to a strip GameObject with a collider.
    /// </summary>
    public class SurfaceTag : MonoBehaviour
    {
        /// <summary>
        /// Read from the strip the kart is grounded on; its collider is what identifies the strip.
        /// </summary>
        public SurfaceType surface;
    }
}
