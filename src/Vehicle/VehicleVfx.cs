/*
 * Builds and drives a car's visual effects from the state of the ArcadeVehicleController on the
 * same object. Awake creates every particle system and light in code as child objects, then
 * subscribes to the controller's collision event. Each frame, Update reads wheel slip, surface,
 * speed, throttle and boost state to start, stop or retune the tyre smoke and exhaust flames.
 * Every particle system simulates in world space and has a base emission rate of zero, so it emits
 * only when Update raises its rate or a method calls Emit directly. Particle materials come from a
 * static cache shared by all instances, with a runtime URP material and a generated soft-dot
 * texture as the fallback when baked materials are absent.
 */
using MIBENIX.Core;
using UnityEngine;

namespace MIBENIX.Vehicle
{
    /// <summary>
    /// Tyre smoke, dirt dust and drift smoke, exhaust flame pops on lift-off at speed and a boost flame,
    /// sparks on heavy impacts and wall scrapes, and headlights that follow the track lighting.
    /// Particle systems are built in code (no texture assets required).
    /// </summary>
    [RequireComponent(typeof(ArcadeVehicleController))]
    public class VehicleVfx : MonoBehaviour
    {
        /// <summary>
        /// smokeSlipThreshold is compared with the absolute lateral slip of each wheel; the same
        /// value also sets where the smoke rate ramp begins.
        /// </summary>
        [Header("Tuning")]
        [SerializeField] private float smokeSlipThreshold = 2.4f;
        /// <summary>
        /// The impact value passed by the collision event must reach this before any sparks are
        /// emitted.
        /// </summary>
        [SerializeField] private float sparkMinImpactSpeed = 4f;
        private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
        /// <summary>
        /// This cache is static, so it outlives any single vehicle and is shared by every caller of
        /// SetParticleMaterial. A material is reused only when both the tint and the blend mode
        /// match exactly.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<(Color tint, bool add), Material> _particleMats
            = new System.Collections.Generic.Dictionary<(Color, bool), Material>();

        private ArcadeVehicleController _car;
        private BoostSystem _boost;
        /// <summary>
        /// Indexed like the controller's wheel array, and only the first four wheels get an
        /// emitter; a slot stays null for a missing wheel and is skipped later.
        /// </summary>
        private ParticleSystem[] _tyreSmoke = new ParticleSystem[4];
        private ParticleSystem _exhaustFlameL, _exhaustFlameR, _sparks;
        private Light _headlightL, _headlightR;
        private Renderer[] _brakeLightRenderers;
        private MaterialPropertyBlock _mpb;
        private Light _boostGlow;

        private void Awake()
        {
            _car = GetComponent<ArcadeVehicleController>();
            // _boost may be null; UpdateExhaust then treats the car as never boosting.
            _boost = GetComponent<BoostSystem>();
            _mpb = new MaterialPropertyBlock();
            // BuildParticles reads the wheel array, so _car must be assigned first; the event
            // subscription is paired with the removal in OnDestroy.
            BuildParticles();
            BuildLights();
            if (_car != null) _car.OnVehicleCollision += HandleCollision;
        }

        private void OnDestroy()
        {
            // Unsubscribing stops the controller from calling HandleCollision on a destroyed
            // component.
            if (_car != null) _car.OnVehicleCollision -= HandleCollision;
        }

        private void BuildParticles()
        {
            // Returning early here also skips the exhaust flames and sparks and leaves them null;
            // SetFlame and the spark methods then do nothing.
            if (_car == null || _car.wheels == null) return;
            for (int i = 0; i < _car.wheels.Length && i < 4; i++)
            {
                var w = _car.wheels[i];
                if (w == null) continue;
                // The emitter starts 0.42 below the wheel's local anchor. UpdateTyreSmoke moves it
                // to the live contact point whenever it emits, so this is only its resting place.
                Vector3 pos = w.localAnchor + Vector3.down * 0.42f;
                _tyreSmoke[i] = CreateSmoke($"TyreSmoke_{i}", pos);
            }
            // The exhausts sit 0.42 either side of the centre line near the rear, and CreateFlame
            // turns each one 180 degrees about Y so its cone fires backwards.
            _exhaustFlameL = CreateFlame("ExhaustFlame_L", new Vector3(-0.42f, 0.3f, -2.28f));
            _exhaustFlameR = CreateFlame("ExhaustFlame_R", new Vector3(0.42f, 0.3f, -2.28f));
            _sparks = CreateSparks("Sparks", new Vector3(0f, 0.35f, 0f));
        }

        private ParticleSystem CreateSmoke(string name, Vector3 localPos)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.transform.localPosition = localPos;
            var ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.7f, 1.0f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.3f, 1.3f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.55f, 1.15f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.96f, 0.96f, 0.98f, 0.95f), new Color(0.84f, 0.85f, 0.9f, 0.9f));
            // With world simulation, puffs stay where they were released instead of travelling
            // with the car.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 70;
            main.playOnAwake = false;
            // A slightly negative gravity makes the smoke drift upward.
            main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.04f);
            var em = ps.emission;
            em.enabled = true;
            em.rateOverTime = 0;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.16f;
            var so = ps.sizeOverLifetime;
            so.enabled = true;
            // A particle starts at 35% size, reaches full size by 18% of its life, swells to 115%
            // at 70%, then shrinks to 15% by the end.
            var sCurve = new AnimationCurve(new Keyframe(0f, 0.35f), new Keyframe(0.18f, 1.0f),
                new Keyframe(0.7f, 1.15f), new Keyframe(1f, 0.15f));
            so.size = new ParticleSystem.MinMaxCurve(1f, sCurve);
            var ro = ps.rotationOverLifetime;
            ro.enabled = true;
            ro.z = new ParticleSystem.MinMaxCurve(-1.2f, 1.2f);
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.9f, 0.75f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(grad);
            SetPuffMaterial(ps);
            // The system is stopped with a zero rate, so nothing shows until UpdateTyreSmoke sets
            // a rate and calls Play.
            ps.Stop();
            return ps;
        }

        /// <summary>Uses the baked "Puff" smoke material when available, else the generated particle material.</summary>
        private static void SetPuffMaterial(ParticleSystem ps)
        {
            // The puff material is loaded on each call and assigned as-is. Only when it is missing
            // does the system get the cached white alpha-blended material instead.
            var mat = Resources.Load<Material>("FX/Particle_Puff");
            if (mat == null) { SetParticleMaterial(ps, Color.white, false); return; }
            var r = ps.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.sharedMaterial = mat;
        }

        /// <summary>Rocket-style exhaust flame: small, hot, short-lived, bright.</summary>
        private ParticleSystem CreateFlame(string name, Vector3 localPos)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.transform.localPosition = localPos;
            go.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            var ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            // Lifetimes of 0.07 to 0.2 seconds at 5 to 13 units per second give streaks roughly
            // 0.35 to 2.6 units long.
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.07f, 0.2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(5f, 13f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.14f, 0.4f);
            // Very bright so the bloom pass gives it a real glow.
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(2.4f, 1.1f, 0.25f, 1f), new Color(2f, 0.42f, 0.9f, 1f));
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 140;
            main.playOnAwake = false;
            var em = ps.emission;
            em.enabled = true;
            em.rateOverTime = 0;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            // A 9-degree cone from a 0.055 radius keeps the stream narrow.
            shape.angle = 9f;
            shape.radius = 0.055f;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            // Colour over lifetime multiplies the start colour, so start values above 1 stay
            // bright while this gradient shifts them from pale yellow through orange to purple and
            // fades them out.
            grad.SetKeys(
                new GradientColorKey[]
                {
                    new GradientColorKey(new Color(1f, 0.95f, 0.75f), 0f),
                    new GradientColorKey(new Color(1f, 0.42f, 0.12f), 0.45f),
                    new GradientColorKey(new Color(0.45f, 0.1f, 0.55f), 1f)
                },
                new GradientAlphaKey[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.75f, 0.5f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(grad);
            SetParticleMaterial(ps, Color.white, additive: true);
            ps.Stop();
            return ps;
        }

        private ParticleSystem CreateSparks(string name, Vector3 localPos)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.transform.localPosition = localPos;
            var ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.25f, 0.75f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(4f, 14f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.1f);
            // Bright so sparks give a light punch on impact in the dark.
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(3.2f, 2.2f, 0.7f, 1f), new Color(3f, 1.1f, 0.2f, 1f));
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // A gravity modifier of 1.5 pulls the sparks down into arcs after launch.
            main.gravityModifier = new ParticleSystem.MinMaxCurve(1.5f);
            main.maxParticles = 220;
            main.playOnAwake = false;
            var em = ps.emission;
            em.enabled = true;
            em.rateOverTime = 0;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.3f;
            var trails = ps.trails;
            trails.enabled = true;
            // About 55% of the sparks get a trail, and each trail lasts 0.09 seconds.
            trails.ratio = 0.55f;
            trails.lifetime = new ParticleSystem.MinMaxCurve(0.09f);
            SetParticleMaterial(ps, Color.white, additive: true);
            var ren = ps.GetComponent<ParticleSystemRenderer>();
            // The trail reuses the material read back from the renderer, so this has to run after
            // SetParticleMaterial.
            ren.trailMaterial = ren.sharedMaterial;
            ps.Stop();
            return ps;
        }

        private static Texture2D _softDot;
        /// <summary>Soft radial gradient used as the smoke/flame particle texture.</summary>
        internal static Texture2D SoftDot()
        {
            // The texture is built once and kept in the static field, so every later call returns
            // the same instance.
            if (_softDot != null) return _softDot;
            const int N = 64;
            var tex = new Texture2D(N, N, TextureFormat.RGBA32, true);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.name = "ParticleSoftDot";
            for (int y = 0; y < N; y++)
            {
                for (int x = 0; x < N; x++)
                {
                    // Each pixel centre is mapped into the range -1 to 1. For N = 64, pixel 0 maps
                    // to about -0.98 and pixel 32 to about 0.016.
                    float dx = ((x + 0.5f) / N) * 2f - 1f, dy = ((y + 0.5f) / N) * 2f - 1f;
                    // Alpha is one minus the distance from the centre, clamped so corners beyond
                    // radius 1 are fully transparent. Squaring then turns a distance of 0.5 into
                    // an alpha of 0.25 rather than 0.5.
                    float d = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    d = d * d; // smoother falloff -> cloud-like edges
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, d));
                }
            }
            // Apply uploads the pixels and builds the mip chain that the constructor requested.
            tex.Apply();
            _softDot = tex;
            return tex;
        }

        /// <summary>
        /// Particles are tinted via <c>_BaseColor</c>. Uses the baked particle materials from Resources when present,
        /// otherwise builds a transparent URP material; results are cached per tint and blend mode.
        /// </summary>
        internal static void SetParticleMaterial(ParticleSystem ps, Color tint, bool additive)
        {
            var r = ps.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Billboard;
            // A cached material that has since been destroyed compares equal to null under Unity's
            // rules. It then falls through, is rebuilt, and its cache entry is overwritten.
            if (_particleMats.TryGetValue((tint, additive), out var cached) && cached != null)
            {
                r.sharedMaterial = cached;
                return;
            }
            // Baked materials are chosen by blend mode only; the tint goes onto a copy so the
            // shared asset itself is not changed.
            var baked = Resources.Load<Material>(additive ? "FX/Particle_Add" : "FX/Particle_Alpha");
            if (baked != null)
            {
                // Tinted copy of the baked material.
                var m = new Material(baked) { name = "Particle_" + ColorUtility.ToHtmlStringRGBA(tint) + "_" + (additive ? "Add" : "Alpha") };
                m.SetColor("_BaseColor", tint);
                _particleMats[(tint, additive)] = m;
                r.sharedMaterial = m;
                return;
            }
            // The fallback prefers the URP particle unlit shader and otherwise uses the plain URP
            // unlit shader.
            var shader = Shader.Find("Universal Render Pipeline/Particles/Unlit") ?? Shader.Find("Universal Render Pipeline/Unlit");
            var mat = new Material(shader) { name = "Particle_" + ColorUtility.ToHtmlStringRGBA(tint) + "_" + (additive ? "Add" : "Alpha") };
            // The dictionary holds the same object that is configured below, so the later settings
            // also reach the cached entry.
            _particleMats[(tint, additive)] = mat;
            // These lines set up a transparent surface with alpha clipping off; the blend factors
            // in the branches below then choose additive or normal alpha blending.
            mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            mat.DisableKeyword("_ALPHATEST_ON");
            mat.SetOverrideTag("RenderType", "Transparent");
            mat.SetFloat("_AlphaClip", 0f);
            mat.SetColor("_BaseColor", tint);
            mat.SetTexture("_BaseMap", SoftDot());
            mat.mainTexture = SoftDot();
            if (additive)
            {
                mat.SetFloat("_Surface", 1f);
                mat.SetFloat("_Blend", 2f);   // URP blend modes: 0 alpha, 1 premultiply, 2 additive
                // With SrcAlpha and One, each particle adds its colour times its alpha onto
                // whatever is behind it, so overlapping flames and sparks brighten instead of
                // covering each other.
                mat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                mat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
                // With depth writes off, a particle does not block particles drawn after it.
                mat.SetFloat("_ZWrite", 0f);
                mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            }
            else
            {
                mat.SetFloat("_Surface", 1f);
                mat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                // SrcAlpha and OneMinusSrcAlpha give ordinary blending. A pixel with alpha 0.25
                // shows 25% particle and 75% background.
                mat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                mat.SetFloat("_ZWrite", 0f);
                mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            }
            r.sharedMaterial = mat;
            r.renderMode = ParticleSystemRenderMode.Billboard;
        }

        private void BuildLights()
        {
            _headlightL = CreateHeadlight("Headlight_L", new Vector3(-0.66f, 0.92f, 2.2f));
            _headlightR = CreateHeadlight("Headlight_R", new Vector3(0.66f, 0.92f, 2.2f));
            // The headlight state is read once here from TrackLighting.HeadlightsOn; after that it
            // changes only through SetHeadlights.
            SetHeadlights(TrackLighting.HeadlightsOn);

            // Boost glow light behind the car.
            var go = new GameObject("BoostGlow");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(0f, 0.45f, -2.4f);
            _boostGlow = go.AddComponent<Light>();
            _boostGlow.type = LightType.Point;
            _boostGlow.color = new Color(1f, 0.55f, 0.2f);
            _boostGlow.range = 14f;
            // The glow starts dark, and UpdateExhaust eases it toward 16 while boosting.
            _boostGlow.intensity = 0f;
        }

        private Light CreateHeadlight(string name, Vector3 localPos)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.transform.localPosition = localPos;
            // A positive 6-degree X rotation tilts the beam slightly downward.
            go.transform.localRotation = Quaternion.Euler(6f, 0f, 0f);
            var l = go.AddComponent<Light>();
            l.type = LightType.Spot;
            l.spotAngle = 62f;
            l.innerSpotAngle = 28f;
            l.range = 85f;
            l.intensity = 45f;
            l.color = new Color(0.94f, 0.96f, 1f);
            l.shadows = LightShadows.None;
            return l;
        }

        private void Update()
        {
            // Both updates read from the controller, so nothing runs without it.
            if (_car == null) return;
            UpdateTyreSmoke();
            UpdateExhaust();
        }

        private void UpdateTyreSmoke()
        {
            if (_car.wheels == null) return;
            for (int i = 0; i < _car.wheels.Length && i < 4; i++)
            {
                var w = _car.wheels[i];
                var ps = _tyreSmoke[i];
                if (w == null || ps == null) continue;
                // Grounded wheel slipping sideways while the car is moving.
                bool drifting = w.grounded && Mathf.Abs(w.lateralSlip) > smokeSlipThreshold && _car.SpeedKph > 18f;
                // Driving on dirt at speed kicks up dust.
                bool dirtDust = w.grounded && w.surface == SurfaceType.Dirt && _car.SpeedKph > 35f;
                // Dirt dust reuses the drift path, so the wheel emits even without sideways slip.
                if (dirtDust) drifting = true;
                // Frozen surfaces block only the sliding case below. A wheel on ice or snow with
                // enough lateral slip still smokes through the first test.
                bool frozen = w.surface == SurfaceType.Ice || w.surface == SurfaceType.Snow || w.surface == SurfaceType.PackedSnow;
                // A contact point with a negative local z lies behind the car's origin, so in
                // practice only the rear wheels smoke from a controller-reported drift.
                bool sliding = _car.IsDrifting && w.grounded && !frozen &&
                    _car.SpeedKph > 30f && _car.transform.InverseTransformPoint(w.contactPoint).z < 0f;
                if (sliding) drifting = true;
                var em = ps.emission;
                if (drifting)
                {
                    // Soft cloud colour for the dirt dust phase only; normal drifts stay white.
                    bool dustOnly = dirtDust && !sliding && !(Mathf.Abs(w.lateralSlip) > smokeSlipThreshold);
                    var main = ps.main;
                    main.startColor = dustOnly
                        ? new ParticleSystem.MinMaxGradient(
                            new Color(0.92f, 0.8f, 0.58f, 0.95f), new Color(0.8f, 0.66f, 0.44f, 0.9f))
                        : new ParticleSystem.MinMaxGradient(
                            new Color(0.96f, 0.96f, 0.98f, 0.95f), new Color(0.84f, 0.85f, 0.9f, 0.9f));
                    // Slip from the threshold up to the threshold plus 9 maps onto 0 to 1. With
                    // the default 2.4, a slip of 6.9 gives 0.5 and a rate of Lerp(6, 22, 0.5) = 14
                    // per second; a slip below the threshold clamps to 0.
                    float slipFactor = Mathf.Clamp01((Mathf.Abs(w.lateralSlip) - smokeSlipThreshold) / 9f);
                    // More smoke with more slip; drifting rear wheels always smoke thickly.
                    em.rateOverTime = sliding ? Mathf.Max(14f, Mathf.Lerp(6f, 22f, slipFactor))
                        : dirtDust && !(Mathf.Abs(w.lateralSlip) > smokeSlipThreshold) ? 6f
                        : Mathf.Lerp(6f, 22f, slipFactor);
                    // The emitter follows the contact point every frame, and world simulation
                    // turns that into a trail of puffs along the wheel's path.
                    ps.transform.position = w.contactPoint + Vector3.up * 0.1f;
                    if (!ps.isPlaying) ps.Play();
                }
                else if (ps.isPlaying)
                {
                    em.rateOverTime = 0;
                    // StopEmitting lets puffs already released finish their lifetime instead of
                    // vanishing.
                    ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                }
            }
        }

        private void UpdateExhaust()
        {
            bool boosting = _boost != null && _boost.IsBoosting;
            // The pop roll is made every frame, so at 60 frames per second it averages about 2.4
            // pops a second while the car is off throttle above 80 kph. Both exhausts share the
            // result and pop together.
            bool popping = !boosting && _car.ThrottleInput < 0.1f && _car.SpeedKph > 80f && Random.value < 0.04f;
            SetFlame(_exhaustFlameL, boosting, popping);
            SetFlame(_exhaustFlameR, boosting, popping);
            // The glow closes a fraction of the gap each frame; at 60 fps that fraction is 0.15.
            // Mathf.Lerp clamps t, so a frame longer than one ninth of a second snaps straight to
            // the target.
            if (_boostGlow != null) _boostGlow.intensity = Mathf.Lerp(_boostGlow.intensity, boosting ? 16f : 0f, Time.deltaTime * 9f);
        }

        private void SetFlame(ParticleSystem ps, bool boosting, bool popping)
        {
            if (ps == null) return;
            var em = ps.emission;
            if (boosting)
            {
                // Rocket flame stream: fast, dense, tight.
                em.rateOverTime = 210;
                var main = ps.main;
                // Size and speed written here stay in place until the pop branch writes new
                // values; the idle branch leaves them untouched.
                main.startSize = new ParticleSystem.MinMaxCurve(0.2f, 0.62f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(9f, 22f);
                if (!ps.isPlaying) ps.Play();
            }
            else if (popping)
            {
                // Burst of flame on lift-off at speed.
                var main = ps.main;
                main.startSize = new ParticleSystem.MinMaxCurve(0.1f, 0.26f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(4f, 10f);
                // Emit releases particles directly, whatever the emission rate. The integer
                // Random.Range excludes its upper bound, so each exhaust emits 3 to 7 particles.
                ps.Emit(Random.Range(3, 8));
            }
            else
            {
                em.rateOverTime = 0;
                // Stopping only the emission lets flame particles already in flight finish their
                // short life.
                if (ps.isPlaying) ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            }
        }

        private void HandleCollision(Collision c, float impact)
        {
            // The spark count is impact times 2.2, rounded and clamped to the range 5 to 60. An
            // impact of 4 gives 9, 10 gives 22, and anything from about 27.3 upward gives 60.
            if (_sparks == null || impact < sparkMinImpactSpeed) return;
            // This guard keeps GetContact(0) from being called on a collision with no contacts.
            if (c.contactCount == 0) return;
            var cp = c.GetContact(0);
            _sparks.transform.position = cp.point;
            // The single spark system is moved to each new hit point. Sparks emitted earlier stay
            // where they were because the simulation runs in world space.
            _sparks.transform.rotation = Quaternion.LookRotation(cp.normal);
            _sparks.Emit(Mathf.Clamp(Mathf.RoundToInt(impact * 2.2f), 5, 60));
        }

        /// <summary>Emit a short shower of sparks on a wall/barrier/guardrail scrape.</summary>
        public void EmitScrapeSparks(Vector3 point, Vector3 normal, float intensity)
        {
            if (_sparks == null) return;
            _sparks.transform.position = point;
            _sparks.transform.rotation = Quaternion.LookRotation(normal);
            // Intensity times 4 is rounded and clamped to the range 1 to 14. An intensity of 2
            // gives 8, 5 or more gives the cap of 14, and zero or less still gives one spark.
            _sparks.Emit(Mathf.Clamp(Mathf.RoundToInt(intensity * 4f), 1, 14));
        }

        /// <summary>Turns the headlights on or off.</summary>
        public void SetHeadlights(bool on)
        {
            // Unity's boolean check on a light skips one that was never created or has been
            // destroyed, so calling this before Awake changes nothing.
            if (_headlightL) _headlightL.enabled = on;
            if (_headlightR) _headlightR.enabled = on;
        }
    }
}
