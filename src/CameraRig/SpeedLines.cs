using UnityEngine;
using MIBENIX.Core;
using MIBENIX.Vehicle;

namespace MIBENIX.CameraRig
{
    /// <summary>
    /// White streaks of air racing past the lens.
    /// <para>
    /// Unlike every other visual system in this game, the emitter lives in front
    /// of the CAMERA, not on the car. It is parented under the camera and its
    /// particles are simulated in the emitter's local space, so the streaks stay
    /// glued to the view as the chase camera swings around the car and shoot back
    /// past the lens.
    /// </para>
    /// <para>
    /// The feature is deliberately restrained: emission is held back until the car
    /// is more than <see cref="startFraction"/> of its top speed, and it caps well
    /// below a point where it would obscure the road.
    /// </para>
    /// </summary>
    [RequireComponent(typeof(ChaseCamera))]
    public class SpeedLines : MonoBehaviour
    {
        [SerializeField] private float startFraction = 0.62f;
        [SerializeField] private float maxRate = 55f;
        [SerializeField] private float boostRate = 35f;

        private ChaseCamera _cam;
        private ParticleSystem _ps;
        private float _level;

        private void Awake()
        {
            _cam = GetComponent<ChaseCamera>();

            GameObject go = new GameObject("SpeedLines");
            go.transform.SetParent(transform, false);
            // The emitter sits 22 units ahead and faces back, so particles fly toward and past the
            // lens.
            go.transform.localPosition = new Vector3(0f, 0f, 22f);
            go.transform.localRotation = Quaternion.LookRotation(Vector3.back);

            _ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared before setup so no particles are emitted with default settings.
            _ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = _ps.main;
            main.loop             = true;
            main.startLifetime    = new ParticleSystem.MinMaxCurve(0.22f, 0.36f);
            main.startSpeed       = new ParticleSystem.MinMaxCurve(60f, 90f);
            main.startSize        = new ParticleSystem.MinMaxCurve(0.02f, 0.045f);
            main.startColor       = new Color(1f, 1f, 1f, 0.28f);
            // Local simulation keeps streaks fixed to the view as the camera swings, instead of
            // being left behind in world space.
            main.simulationSpace  = ParticleSystemSimulationSpace.Local;
            main.maxParticles     = 300;

            var emission = _ps.emission;
            emission.rateOverTime = 0f;

            var shape = _ps.shape;
            // A donut of radius 13 leaves the screen centre empty, so streaks fill the edges and
            // the car stays clear.
            shape.shapeType   = ParticleSystemShapeType.Donut;
            shape.radius      = 13f;
            shape.donutRadius = 3f;
            shape.rotation    = Vector3.zero;

            var col = _ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.55f, 0.3f), new GradientAlphaKey(0f, 1f) }
            );
            col.color = g;

            VehicleVfx.SetParticleMaterial(_ps, Color.white, true);

            var r = _ps.GetComponent<ParticleSystemRenderer>();
            r.renderMode          = ParticleSystemRenderMode.Stretch;
            // Stretch length follows particle speed, so speeds of 60 to 90 become long streaks
            // instead of dots.
            r.velocityScale       = 0.025f;
            r.lengthScale         = 1f;
            r.shadowCastingMode   = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows      = false;

            _ps.Play();
        }

        private void LateUpdate()
        {
            var car = _cam.target;
            float rate = 0f;

            if (car != null && car.config != null && _cam.Mode != CameraMode.Hood)
            {
                // The floor avoids a zero-width InverseLerp range on a bad config.
                float topKph = Mathf.Max(1f, car.config.topSpeedKph);
                // Example: with a 200 km/h top and startFraction 0.62, streaks start at 124 and
                // reach maxRate at 200.
                float f = Mathf.InverseLerp(topKph * startFraction, topKph, car.SpeedKph);
                // Square it so the streaks ramp up visibly rather than fading in.
                rate = f * f * maxRate;
                if (car.Boost != null && car.Boost.IsBoosting) rate += boostRate * car.Boost.Intensity;
                // Airborne, there is nothing for air to rush over.
                if (!car.IsGrounded) rate *= 0.5f;
            }

            // Heavy smoothing keeps the density from flickering with speed jitter.
            _level = Mathf.MoveTowards(_level, rate, Time.deltaTime * 400f);
            var emission = _ps.emission;
            // The level keeps tracking while the setting is off, so re-enabling it does not ramp
            // up from zero.
            emission.rateOverTime = GameSettings.SpeedLines ? _level : 0f;
        }
    }
}
