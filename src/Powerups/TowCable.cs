using UnityEngine;
using MIBENIX.Vehicle;
using MIBENIX.Core;
using MIBENIX.AudioSystems;
using MIBENIX.CameraRig;

namespace MIBENIX.Powerups
{
    /// <summary>
    /// The cable between you and the car you just hooked.
    ///
    /// The hook flies out, catches, then pulls you towards the rival for a short
    /// while and slings you past when you get close or the pull runs out.
    /// </summary>
    public class TowCable : MonoBehaviour
    {
        ArcadeVehicleController _car, _target;
        BoostSystem      _boost;
        LineRenderer     _outline, _cable;
        float            _t, _pull;
        bool             _latched;

        const float HookSeconds = 0.22f;   // time for the hook to reach him and catch
        const float MaxPullSeconds = 2.4f; // then slings you past and away
        const float ReleaseDistance = 11f; // close enough: let go and slingshot
        const int Points = 14;

        /// <summary>
        /// A car with a cable already on it counts as busy, so a second tow is not stacked.
        /// </summary>
        public static bool Busy(GameObject car) => car.GetComponent<TowCable>() != null;

        public void Begin(ArcadeVehicleController target, float pullAccel)
        {
            _car = GetComponent<ArcadeVehicleController>();
            _boost = GetComponent<BoostSystem>();
            _target = target; _pull = pullAccel;

            // A bright additive core over a dark base line, so the cable reads against
            // both bright and dark backgrounds.
            var add     = Resources.Load<Material>("FX/Line_Add") ?? Resources.Load<Material>("FX/Particle_Add");
            var alpha   = Resources.Load<Material>("FX/Skid_Alpha") ?? Resources.Load<Material>("FX/Particle_Alpha");
            _outline = Line("CableInk", alpha, new Color(0.04f, 0.03f, 0.04f, 1f), 0.42f);
            // Colour above 1 lets an HDR bloom pass make the core glow.
            _cable   = Line("Cable", add, new Color(1.6f, 1.2f, 0.35f, 1f), 0.24f);
            _car.GetComponent<VehicleAudio>()?.PlayOneShot(
                ProceduralAudio.CreateSweep("hook", 300f, 1400f, 0.25f), 0.7f);
        }

        LineRenderer Line(string n, Material m, Color c, float w)
        {
            var go = new GameObject(n);
            go.transform.SetParent(transform, false);
            var l = go.AddComponent<LineRenderer>();
            l.positionCount = Points;
            l.useWorldSpace = true;
            l.sharedMaterial = m; l.startColor = l.endColor = c;
            l.widthMultiplier = w;
            l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            l.numCapVertices = 2;            // rounded ends hide the polyline butt
            return l;
        }

        void FixedUpdate()
        {
            // If either car vanishes mid-tow the cable ends with no slingshot.
            if (_car == null || _target == null) { End(false); return; }
            _t += Time.fixedDeltaTime;

            if (!_latched)
            {
                if (_t >= HookSeconds)
                {
                    _latched = true;
                    PowerupFx.Sparks(_target.transform.position + Vector3.up * 0.8f, 22);
                }
                // No force while the hook is in flight.
                return;
            }

            var d = _target.transform.position - _car.transform.position;
            float dist = d.magnitude;
            float age = _t - HookSeconds;
            // Release happens on whichever comes first, getting within 11 or pulling longer than
            // 2.4 s.
            if (dist < ReleaseDistance || age > MaxPullSeconds) { End(true); return; }

            // Floored so a zero distance cannot divide by zero.
            var dir = d / Mathf.Max(0.01f, dist);

            // A constant tug is not what a taut line does. It builds — the slingshot
            // is the *stretch*, so it should be late and strong.
            float build = Mathf.Clamp01(age / 1.2f);

            // Top-up, not taut rope: once the gap is closing fast enough the line is
            // slack and no longer pulls.
            float closingSpeed = Vector3.Dot(_car.Body.linearVelocity - _target.Body.linearVelocity, dir);
            // Once the car already closes at 17 m/s or more the pull stops.
            if (closingSpeed < 17f)
                _car.Body.AddForce(new Vector3(dir.x, dir.y * 0.3f, dir.z) * _pull * (0.6f + 0.6f * build), ForceMode.Acceleration);

            // A light drag back on the hooked car.
            _target.Body.AddForce(-dir * 1.6f, ForceMode.Acceleration);
        }

        void LateUpdate()
        {
            if (_car == null || _target == null || _cable == null) return;

            // A catch has a shape. The line forms straight out at him, goes slack on the
            // way, and goes taut as you pull away — so it's a *hook* that straightens,
            // not a bungee that was always pulled across.
            var a = _car.transform.position + _car.transform.forward * 1.9f + Vector3.up * 0.7f;
            var b = _target.transform.position - _target.transform.forward * 1.9f + Vector3.up * 0.7f;
            // Before the catch the far end travels from the car to the target over the hook time.
            float form = _latched ? 1f : Mathf.Clamp01(_t / HookSeconds);
            b = Vector3.Lerp(a, b, form);

            float tension = _latched ? Mathf.Clamp01((_t - HookSeconds) / 1.2f) : 0f;
            // Sag shrinks as the tension builds.
            float sag = Mathf.Lerp(1.4f, 0.1f, tension) * form;

            // Parabola: sag is deepest at t=0.5, where 4t(1−t) is 1, so the dip equals sag.
            Vector3 Pt(float t) => Vector3.Lerp(a, b, t) + Vector3.down * sag * 4f * t * (1f - t);
            for (int i = 0; i < Points; i++)
            {
                float t = i / (float)(Points - 1);
                var p = Pt(t);
                // It whips when it's taut — only a few centimetres.
                p += Vector3.up * Mathf.Sin(t * Mathf.PI * 6f + Time.time * 40f) * 0.05f * tension;
                _outline.SetPosition(i, p);
                _cable.SetPosition(i, p);
            }

            // Tension reads in the line itself: it thins and heats as it straightens.
            _outline.widthMultiplier = Mathf.Lerp(0.8f, 0.5f, tension);
            _cable.widthMultiplier = Mathf.Lerp(0.45f, 0.28f, tension);
            _cable.startColor = _cable.endColor =
                Color.Lerp(new Color(1.6f, 1.2f, 0.35f), new Color(3f, 2.4f, 1f), tension);
        }

        void End(bool slingshot)
        {
            if (_car != null && slingshot)
            {
                _car.Body.AddForce(_car.transform.forward * 9f, ForceMode.VelocityChange);
                _boost?.Add(BoostSource.Item, 1f, 1.3f, ignoreStackCap: true);
                PowerupFx.Snap(_car.transform.position + _car.transform.forward * 3f + Vector3.up);
                ChaseCamera.For(_car)?.AddShake(0.45f);
                _car.GetComponent<VehicleAudio>()?.PlayOneShot(
                    ProceduralAudio.CreateImpact("snap", 0.18f, 260f), 0.9f);
                Debug.Log($"[POWERUP] tow cable slingshot {name}");
            }
            // Destroying the component fires OnDestroy, which also tears the lines down; the null
            // checks cover both paths. Disabled first, since the destroy waits for the frame's end
            // and a later fixed step of this frame would end the tow again.
            enabled = false;
            Destroy(this);
            if (_outline != null) Destroy(_outline.gameObject);
            if (_cable != null) Destroy(_cable.gameObject);
        }

        void OnDestroy()
        {
            if (_outline != null) Destroy(_outline.gameObject);
            if (_cable != null) Destroy(_cable.gameObject);
        }
    }
}
