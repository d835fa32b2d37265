using MIBENIX.Vehicle;
using UnityEngine;

namespace MIBENIX.Powerups
{
    /// <summary>
    /// A static prop that a car knocks loose: on the hit it becomes a dynamic body of
    /// <see cref="mass"/> on <see cref="debrisLayer"/>, the car keeps <see cref="speedKept"/> of
    /// its speed, and after <see cref="resetSeconds"/> the prop stands where it stood.
    /// </summary>
    public class Breakable : MonoBehaviour
    {
        public float mass = 20f;
        [Range(0f, 1f)] public float speedKept = 0.98f;
        public float resetSeconds = 8f;
        public int debrisLayer;

        private Rigidbody _body;
        private float _brokenAt;
        private Vector3 _homePosition;
        private Quaternion _homeRotation;
        private int _homeLayer;

        private void OnCollisionEnter(Collision c)
        {
            if (_body != null) return;
            var car = c.collider.GetComponentInParent<ArcadeVehicleController>();
            if (car == null || car.Body == null) return;

            // The car's speed into the prop, pointed from the car towards it.
            Vector3 v = c.relativeVelocity;
            if (Vector3.Dot(v, transform.position - car.transform.position) < 0f) v = -v;

            _homePosition = transform.position;
            _homeRotation = transform.rotation;
            _homeLayer = gameObject.layer;
            gameObject.layer = debrisLayer;
            _body = gameObject.AddComponent<Rigidbody>();
            _body.mass = mass;
            _body.linearVelocity = v;
            car.Body.linearVelocity = v * speedKept;
            _brokenAt = Time.time;
        }

        private void Update()
        {
            if (_body == null || Time.time - _brokenAt < resetSeconds) return;
            Destroy(_body);
            _body = null;
            gameObject.layer = _homeLayer;
            transform.SetPositionAndRotation(_homePosition, _homeRotation);
        }
    }
}
