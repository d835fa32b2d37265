using UnityEngine;

namespace MIBENIX.Powerups
{
    /// <summary>
    /// Particle bursts for powerups — colourful, chunky, additive. Every
    /// effect self-destructs. Materials come from Resources (FX/Particle_Add,
    /// FX/Particle_Alpha).
    /// </summary>
    public static class PowerupFx
    {
        static Material _add, _alpha;
        /// <summary>
        /// Loaded lazily and cached; an asset missing from Resources reloads on every access.
        /// </summary>
        static Material Add   => _add   != null ? _add   : (_add   = Resources.Load<Material>("FX/Particle_Add"));
        static Material Alpha => _alpha != null ? _alpha : (_alpha = Resources.Load<Material>("FX/Particle_Alpha"));

        // ---------- One-shot burst; destroys itself ----------
        static ParticleSystem Burst(string name, Vector3 pos, Material mat,
                                    int count, float life, float speed, float size,
                                    Color a, Color b,
                                    float gravity = 0f,
                                    ParticleSystemShapeType shape = ParticleSystemShapeType.Sphere,
                                    float radius = 0.5f)
        {
            var go = new GameObject(name);
            go.transform.position = pos;
            var ps = go.AddComponent<ParticleSystem>();
            // Clears anything the new system emitted on creation, so only the explicit Emit below
            // produces particles.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop               = false;
            main.playOnAwake        = false;
            main.duration           = life;
            // Particle lifetimes, speeds and sizes are randomised between half (sizes 60%) and the
            // full given value.
            main.startLifetime      = new ParticleSystem.MinMaxCurve(life * 0.5f, life);
            main.startSpeed         = new ParticleSystem.MinMaxCurve(speed * 0.5f, speed);
            main.startSize          = new ParticleSystem.MinMaxCurve(size * 0.6f, size);
            main.startColor         = new ParticleSystem.MinMaxGradient(a, b);
            main.gravityModifier    = gravity;
            main.simulationSpace    = ParticleSystemSimulationSpace.World;
            // With loop off, the system destroys its own object once every particle has died.
            main.stopAction         = ParticleSystemStopAction.Destroy;

            var sh = ps.shape;
            sh.shapeType = shape;
            sh.radius    = radius;

            var emission = ps.emission;
            // Rate is zero so nothing is emitted apart from the single Emit call.
            emission.rateOverTime = 0f;

            // Fade out alpha over life regardless of the start colour.
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.9f, 0.5f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;

            var rend = ps.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial     = mat;
            rend.shadowCastingMode  = UnityEngine.Rendering.ShadowCastingMode.Off;

            // Emit the whole burst at once, then play so the particles simulate.
            ps.Emit(count);
            ps.Play();
            // A backstop destroy, 0.5 s after the longest possible particle life.
            Object.Destroy(go, life + 0.5f);
            return ps;
        }

        public static void Poof(Vector3 pos, Color c, int count = 16)
        {
            // The end colour is 20% darker, which varies the puff's shade.
            Burst("Poof", pos, Alpha, count, 0.7f, 5f, 1.2f, c, c * 0.8f, gravity: -0.1f, radius: 0.5f);
        }

        /// <summary>
        /// An expanding ring racing OUT along the ground — what Swedish Steel does
        /// when it lands on the thing it was aimed at. A ring of dust flung
        /// outwards, a coloured flash at the middle and some debris.
        /// </summary>
        public static void Shockwave(Vector3 pos, float radius, Color colour)
        {
            // The ring itself: racing out fast at first, slowing as it reaches the
            // edge, so the spread reads as a wave and not a balloon.
            var wave = new GameObject("Shockwave");
            wave.transform.position = pos;
            var ring = wave.AddComponent<ShockwaveRing>();
            ring.Init(radius, colour);

            // FLUNG outwards as dust from a LARGE starting circle (radius 1.5), so
            // the dust doesn't pile up on top of the flash in the middle.
            Burst("ShockDust", pos + Vector3.up * 0.4f, Alpha,
                  60, 1.0f, radius * 0.9f, 2.2f,
                  new Color(0.82f, 0.74f, 0.60f, 0.9f), new Color(0.60f, 0.55f, 0.50f, 0.8f),
                  gravity: 0.3f, shape: ParticleSystemShapeType.Circle, radius: 1.5f);

            // The flash: the power's colour fading to white.
            Burst("ShockFlash", pos + Vector3.up * 1.0f, Add,
                  24, 0.35f, 14f, 1.4f,
                  colour * 2.5f, Color.white * 2f,
                  shape: ParticleSystemShapeType.Sphere, radius: 0.5f);

            // Little chips kicked up too, for weight.
            Burst("ShockDebris", pos + Vector3.up * 0.3f, Alpha,
                  30, 1.4f, 16f, 0.35f,
                  new Color(0.3f, 0.28f, 0.26f), new Color(0.5f, 0.45f, 0.4f),
                  gravity: 1.6f, shape: ParticleSystemShapeType.Hemisphere, radius: 1f);
        }

        // A SWEEP, not a burst: additive streaks racing ALONG the travel
        // direction say "this thing was thrown".
        public static void ImpactStreaks(Vector3 pos, Vector3 dir, Color colour)
        {
            var ps = Burst("Streaks", pos + Vector3.up * 1f, Add,
                14, 0.45f, 22f, 0.5f,
                colour * 2f, Color.white * 1.8f);
            var r = ps.GetComponent<ParticleSystemRenderer>();
            r.renderMode  = ParticleSystemRenderMode.Stretch;
            r.velocityScale = 0.12f;
            r.lengthScale   = 2f;
            // Cone opens along its own +Z; aim THAT along the flight so the cone
            // spears AHEAD rather than bursting around.
            ps.transform.rotation = Quaternion.LookRotation(dir.sqrMagnitude > 0.01f ? dir : Vector3.forward);
            // Burst emitted from its sphere, so the streaks are cleared and emitted again from the
            // cone once it is aimed.
            var sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Cone; sh.angle = 30f; sh.radius = 0.4f;
            ps.Clear(); ps.Emit(14);
        }

        public static void Sparks(Vector3 pos, int count = 22)
        {
            var ps = Burst("Sparks", pos, Add, count, 0.5f, 11f, 0.14f,
                           new Color(3f, 2.2f, 0.8f), new Color(3f, 1.2f, 0.3f), gravity: 1.8f);
            // Stretched along travel so they read as streaks, not dots.
            var r = ps.GetComponent<ParticleSystemRenderer>();
            r.renderMode    = ParticleSystemRenderMode.Stretch;
            r.velocityScale = 0.05f;
            r.lengthScale   = 1.5f;
        }

        public static void Snap(Vector3 pos)
        {
            Burst("Snap", pos, Add, 36, 0.4f, 18f, 0.9f,
                  new Color(3f, 2.6f, 0.9f), Color.white * 2.5f);
            // Layers a heavier 30-spark burst under the flash.
            Sparks(pos, 30);
        }

        public static void DropDust(Vector3 pos)
        {
            Burst("DropDust", pos, Alpha, 22, 0.8f, 4f, 1.6f,
                  new Color(0.9f, 0.8f, 0.55f, 0.8f), new Color(0.7f, 0.65f, 0.55f, 0.7f),
                  shape: ParticleSystemShapeType.Circle, radius: 3f);
        }

        /// <summary>
        /// A RING only — the wide dust cloud is a separate burst (Shockwave). The
        /// ring is the part that has to be CLEARLY seen, so it's a dark rim with a
        /// bright additive core just above it.
        /// </summary>
        class ShockwaveRing : MonoBehaviour
        {
            LineRenderer _rim, _core;
            float _t, _radius;
            const int Segments = 48;
            const float Seconds = 0.7f;

            public void Init(float radius, Color colour)
            {
                _radius = radius;

                // "RIM": dark and NOT additive, so it's a shadowed edge that contrasts
                // with the bright body. "CORE": the colour, bright, sitting a few
                // centimetres above it — so the wave is DOUBLE and its shape survives
                // where it crosses other models.
                var alpha = Resources.Load<Material>("FX/Skid_Alpha") ?? PowerupFx.Alpha;
                var add   = Resources.Load<Material>("FX/Line_Add") ?? PowerupFx.Add;
                _rim  = Make("Rim",  new Color(0.05f, 0.03f, 0.08f, 0.9f), alpha);
                _core = Make("Core", colour * 2.2f, add);
            }

            LineRenderer Make(string n, Color c, Material m)
            {
                var go = new GameObject(n); go.transform.SetParent(transform, false);
                var lr = go.AddComponent<LineRenderer>();
                // loop joins the last point back to the first, so 48 points close the circle.
                lr.loop = true; lr.positionCount = Segments; lr.useWorldSpace = true;
                lr.sharedMaterial = m; lr.startColor = lr.endColor = c;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.numCornerVertices = 2;
                return lr;
            }

            void Update()
            {
                _t += Time.deltaTime;
                float n = Mathf.Clamp01(_t / Seconds);
                // Ease-out: for example, at n = 0.5 the ring is 75% of the way from 1.5 m to
                // _radius.
                float r = Mathf.Lerp(1.5f, _radius, 1f - (1f - n) * (1f - n));   // racing out, slowing
                float fade = 1f - n;
                for (int i = 0; i < Segments; i++)
                {
                    float a = (float)i / Segments * Mathf.PI * 2f;
                    var p = transform.position + new Vector3(Mathf.Cos(a) * r,
                                                             0.5f + Mathf.Sin(a * 6f + _t * 20f) * 0.12f,
                                                             Mathf.Sin(a) * r);
                    _rim.SetPosition(i, p);
                    _core.SetPosition(i, p + Vector3.up * 0.05f);
                }
                // The 0.1 floor keeps a hairline visible on the last frame before destroy.
                _rim.widthMultiplier  = 2.4f * fade + 0.1f;
                _core.widthMultiplier = 1.4f * fade + 0.05f;
                // n is clamped to 1, so the ring is destroyed once 0.7 s has passed.
                if (n >= 1f) Destroy(gameObject);
            }
        }
    }
}
