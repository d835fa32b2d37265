using System.Collections.Generic;
using MIBENIX.Race;
using MIBENIX.Vehicle;
using UnityEngine;

namespace MIBENIX.Powerups
{
    /// <summary>
    /// One stock car, driving itself down the racing line.
    ///
    /// Deliberately simple: it follows the track route with a gentle weave and leaves
    /// once the racers are past it, or after a timeout.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public class TrafficCar : MonoBehaviour
    {
        const float Timeout = 26f;

        TrackCircuit _circuit; TrackRoute _route;
        int _index;
        readonly List<RacerProgress> _targets = new List<RacerProgress>();
        float _lane, _speed, _weavePhase, _age, _stunned;
        Rigidbody _rb;

        public void Init(TrackCircuit circuit, int index, float lane, float speedKph, List<RacerProgress> targets)
        {
            _circuit = circuit; _route = circuit.Main; _index = index;
            _lane = lane;
            // km/h to m/s.
            _speed = speedKph / VehicleConfig.MsToKph;
            _weavePhase = Random.value * 10f;
            _targets.AddRange(targets);
            _rb = GetComponent<Rigidbody>();
        }

        float MainDistance => _route == null ? 0f : _route.MainDistance(_index);

        void FixedUpdate()
        {
            // Once leaving, physics steering stops and only the shrink runs.
            if (_route == null || _rb == null || _leaving >= 0f) return;
            float dt = Time.fixedDeltaTime;
            _age += dt;

            if (_stunned > 0f)
            {
                _stunned -= dt;
                return;
            }

            // Advance along the route past points we've already reached.
            var p = _rb.position;
            // Capped at 8 points per step so a car far off the route cannot loop forever.
            for (int i = 0; i < 8; i++)
            {
                var c = _route.Point(_index);
                // A point counts as reached within 9 on the ground plane, ignoring height.
                if (Vector3.Distance(new Vector3(c.x, 0, c.z), new Vector3(p.x, 0, p.z)) > 9f) break;
                _index = _route.Wrap(_index + 1);
            }

            float hw = _route.HalfWidth(_index);

            // Its own weave. Every car doing exactly the same line would be a fence.
            float weave = Mathf.Sin(_age * 0.55f + _weavePhase) * 0.18f
                        + Mathf.Sin(_age * 1.3f + _weavePhase * 2f) * 0.07f;
            // Kept inside 70% of the half-width so the weave never runs off the road.
            float lane = Mathf.Clamp(_lane + weave, -0.7f, 0.7f) * hw;

            var goal = _route.Point(_index) + _route.Right(_index) * lane - p;
            goal.y = 0f;
            // Skipped when already on the goal point to avoid normalising a zero vector.
            if (goal.sqrMagnitude < 0.01f) return;
            goal.Normalize();

            var v = _rb.linearVelocity;
            var flat = new Vector3(v.x, 0, v.z);
            var want = goal * _speed * (0.85f + 0.15f * Mathf.Sin(_age * 0.8f + _weavePhase));
            // Velocity eases toward the wanted speed by at most 9 m/s each second, so hits are not
            // undone instantly.
            flat = Vector3.MoveTowards(flat, want, 9f * dt);
            _rb.linearVelocity = new Vector3(flat.x, v.y, flat.z);

            // Nose follows the velocity, or the line when nearly stopped.
            var face = Quaternion.LookRotation(flat.sqrMagnitude > 1f ? flat : goal, Vector3.up);
            _rb.MoveRotation(Quaternion.Slerp(_rb.rotation, face, 6f * dt));
            _rb.angularVelocity *= 0.9f;
        }

        void OnCollisionEnter(Collision c)
        {
            // A glancing bump still matters; a brush does not.
            if (c.impulse.magnitude > _rb.mass * 6f)
            {
                _stunned = 1.6f;
            }
        }

        float _leaving = -1f;
        void Update()
        {
            if (_leaving >= 0f)
            {
                _leaving += Time.deltaTime;
                // Shrinking *is* the "driven away" read.
                transform.localScale = Vector3.one * Mathf.Max(0.01f, 1f - _leaving / 0.4f);
                if (_leaving > 0.4f) Destroy(gameObject);
                return;
            }
            // Done once no racer is still within range of it along the track.
            bool behind = _age > 5f && _targets.Count > 0;
            foreach (var t in _targets)
                if (t != null && t.Where.valid && _circuit.SignedAhead(MainDistance, t.Where.mainDistance) < 45f) { behind = false; break; }

            // Failsafes: too old, or fell out of the world.
            bool fell = transform.position.y < -200f;
            if (behind || _age > Timeout || fell) Leave();
        }

        void Leave()
        {
            // Called every frame once a condition holds; this guard keeps the poof to one.
            if (_leaving >= 0f) return; _leaving = 0f;
            PowerupFx.Poof(transform.position + Vector3.up, new Color(0.9f, 0.9f, 0.85f), 18);
        }
    }
}
