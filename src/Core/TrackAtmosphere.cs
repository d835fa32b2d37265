/*
 * Spawns one or two looping particle systems picked by the particles string and keeps them around
 * a camera. Start checks GameSettings.Weather and force, then calls a builder for the kind. Each
 * builder starts from Make, sets its own shape, rates and motion, adds FadeInOut and plays. The
 * emitters are child objects, so when LateUpdate moves this object each frame it carries every box
 * with it. Refresh and SetKind destroy and rebuild through Start, sharing _ps, _ps2 and _started.
 * Emission grows with area squared, so the number of particles per square metre of ground stays
 * the same as the box widens.
 */
using UnityEngine;

namespace MIBENIX.Core
{
    /// <summary>
    /// Track atmosphere: particles in a box round the camera, chosen per track.
    /// 
    /// The emitter follows the camera and sits a little ahead of it, so the box shows wherever the driver is
    /// looking. All effects are built in code, with their materials loaded from Resources/FX.
    /// </summary>
    public class TrackAtmosphere : MonoBehaviour
    {
        /// <summary>none, leaves, embers, snow, rain, dust, fireflies, petals, sprinkles</summary>
        public string particles = "none";
        /// <summary>
        /// Only the builders read this, through Scale and Rate. Changing it after an effect is
        /// built does nothing until SetKind or Refresh rebuilds the effect.
        /// </summary>
        [Tooltip("Width of the box around the camera particles live in (m).")]
        public float area = 70f;
        /// <summary>
        /// Read in every LateUpdate, so changes apply at once, unlike area and density.
        /// </summary>
        [Tooltip("How far ahead of the camera the box is centred (m).")]
        public float ahead = 14f;
        /// <summary>
        /// Only scales Rate. Each effect's maxParticles cap stays fixed whatever this is set to.
        /// </summary>
        [Tooltip("Emission multiplier on top of the area scaling.")]
        public float density = 1f;
        /// <summary>
        /// With this set, Start builds even when GameSettings.Weather is off, and Refresh returns
        /// at once, so the setting can neither remove nor rebuild the effect.
        /// </summary>
        [Tooltip("Gameplay weather (the BAD WEATHER power-up): shown even with Weather FX off.")]
        public bool force;
        /// <summary>
        /// Only read while _follow is null. Once a transform is cached, assigning a different one
        /// here is ignored unless the cached one is destroyed.
        /// </summary>
        [Tooltip("Camera to surround with particles; empty = the main camera.")]
        public Transform follow;

        /// <summary>
        /// Cached target, filled from follow or from Camera.main on the first LateUpdate that has
        /// an effect to move.
        /// </summary>
        Transform _follow;
        /// <summary>
        /// _ps is the main emitter. _ps2 is only set for embers (ash) and fireflies (motes), and
        /// both are always destroyed together.
        /// </summary>
        ParticleSystem _ps, _ps2;
        /// <summary>
        /// Lets Refresh ignore calls made before Unity has run Start; SetKind clears it and calls
        /// Start straight away.
        /// </summary>
        bool _started;

        void Start()
        {
            // Set before the early returns, so a Start that built nothing still counts as run, and
            // a later Refresh can build once the setting is turned on.
            _started = true;
            // Prevents a second build when SetKind or Refresh has already built the effect before
            // Unity calls Start.
            if (_ps != null) return;
            // With weather off and nothing forcing it, no emitter exists, _ps stays null and
            // LateUpdate does nothing.
            if (!GameSettings.Weather && !force) return;
            // Exact, case-sensitive match. "none" and any unknown kind hit no case and leave both
            // fields null.
            switch (particles)
            {
                case "leaves": _ps = Leaves(); break;
                case "embers": _ps = Embers(); _ps2 = Ash(); break;
                case "snow": _ps = Snow(); break;
                case "rain": _ps = Rain(); break;
                case "dust": _ps = Dust(); break;
                case "fireflies": _ps = Fireflies(); _ps2 = Motes(); break;
                case "petals": _ps = Petals(); break;
                case "sprinkles": _ps = Sprinkles(); break;
            }
        }

        // The emitter follows the camera each frame, pushed ahead of it along the camera's horizontal facing,
        // so the box shows wherever the driver is looking.
        void LateUpdate()
        {
            // No emitter means no camera lookup either.
            if (_ps == null) return;
            if (_follow == null) _follow = follow;
            if (_follow == null)
            {
                // If no main camera exists this frame, the method returns and tries again next
                // frame.
                Camera cam = Camera.main;
                if (cam == null) return;
                _follow = cam.transform;
            }
            // Flattening keeps the offset horizontal whatever the camera's pitch. With ahead = 14
            // and the camera tilted down, the box is still centred 14 m forward at camera height.
            // If the camera looks straight up or down, the flattened vector is zero and the box
            // sits on the camera.
            Vector3 flat = Vector3.ProjectOnPlane(_follow.forward, Vector3.up).normalized;
            // Because the children simulate in World space, moving the parent drags only the spawn
            // box and leaves particles already in flight where they are.
            transform.position = _follow.position + flat * ahead;
        }

        /// <summary>
        /// Shared base for every effect: a child object with a looping world-space box emitter and
        /// an unshadowed billboard renderer. The caller still has to set the box scale and
        /// position, the emission rate and the motion, and then call Play, since playOnAwake is
        /// off.
        /// </summary>
        ParticleSystem Make(string name, Material mat, int max)
        {
            GameObject go = new GameObject(name);
            // worldPositionStays false gives the child a zero local pose, so its box is centred on
            // this object and moves with it.
            go.transform.SetParent(transform, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Stop before configuring so no stray particle survives into the first frame.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            // World, not Local: particles stay where they were spawned while the emitter follows the camera.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = max;
            main.playOnAwake = false;
            ParticleSystem.ShapeModule shape = ps.shape;
            // Left at unit size here; every builder sets shape.scale and shape.position relative
            // to this object.
            shape.shapeType = ParticleSystemShapeType.Box;
            ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return ps;
        }

        /// <summary>
        /// A 140 m box gives Scale 2, which also doubles every height and offset that a builder
        /// multiplies by Scale.
        /// </summary>
        float Scale { get { return area / 70f; } }           // box width relative to the default
        /// <summary>
        /// The box's ground area grows as area², so the rate does too. With area 140 and density 1,
        /// Rate is 4 and leaves emit 70 × 4 = 280 per second, against an unchanged cap of 500.
        /// </summary>
        float Rate { get { return (Scale * Scale) * density; } }

        /// <summary>
        /// Applies a change of the Weather FX setting without a scene reload. Cheap when nothing changed.
        /// </summary>
        public void Refresh()
        {
            if (force || !_started) return; // forced weather always shows, or Start is still to run
            // Start rebuilds from the current particles value. Its _ps guard passes because
            // nothing is built here.
            bool have = _ps != null;
            if (GameSettings.Weather && !have) Start();
            else if (!GameSettings.Weather && have)
            {
                // The fields are nulled right away because Destroy only takes effect at the end of
                // the frame, and LateUpdate, Start and SetKind test them.
                Destroy(_ps.gameObject);
                if (_ps2 != null) Destroy(_ps2.gameObject);
                _ps = _ps2 = null;
            }
        }

        public void SetKind(string kind)
        {
            // Asking again for the current kind does nothing when it is already built or is
            // "none". If it is not built (for example weather was off), it falls through and tries
            // to build again.
            if (kind == particles)
            {
                if (_ps != null || kind == "none") return;
            }
            // Any other kind drops both old emitters before building. Start still honours the
            // weather setting and force, so the result may be no effect at all.
            if (_ps != null) Destroy(_ps.gameObject);
            if (_ps2 != null) Destroy(_ps2.gameObject);
            _ps = null;
            _ps2 = null;
            particles = kind;
            _started = false;
            Start();
        }

        // Materials come from Resources/FX; a missing one falls back to Particle_Alpha.
        static Material Load(string name)
        {
            // Paths are relative to a Resources folder. If Particle_Alpha is also missing, the
            // result is null.
            return Resources.Load<Material>("FX/" + name) ?? Resources.Load<Material>("FX/Particle_Alpha");
        }

        // --- effects ---

        ParticleSystem Leaves()
        {
            // Leaves spawn with zero speed in a 2 m thick layer high above the emitter. All their
            // motion comes from velocity over lifetime, noise and a faint gravity pull. Petals and
            // Sprinkles build on this setup.
            ParticleSystem ps = Make("Leaves", Load("Particle_Leaf"), 500);
            ParticleSystem.MainModule main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(5f, 8f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.18f, 0.34f);
            // Random starting angle over a full turn, in radians.
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            // Two colours here make each particle pick a random colour between them.
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.95f, 0.42f, 0.12f), new Color(0.98f, 0.76f, 0.22f));
            main.gravityModifier = 0.02f;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.scale = new Vector3(area, 2f, area);
            // The layer is centred 16·Scale m above the emitter; at area 140 that is 32 m.
            shape.position = new Vector3(0f, 16f * Scale, 0f);
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = 70f * Rate;
            ParticleSystem.VelocityOverLifetimeModule vol = ps.velocityOverLifetime;
            vol.enabled = true;
            vol.space = ParticleSystemSimulationSpace.World;
            vol.x = new ParticleSystem.MinMaxCurve(0.8f, 2.2f); // drift with the wind
            vol.y = new ParticleSystem.MinMaxCurve(-1.8f, -0.9f);
            vol.z = new ParticleSystem.MinMaxCurve(0.3f, 1.2f);
            ParticleSystem.NoiseModule noise = ps.noise;
            noise.enabled = true;
            noise.strength = 1.4f;
            noise.frequency = 0.4f;
            noise.scrollSpeed = 0.3f;
            ParticleSystem.RotationOverLifetimeModule rol = ps.rotationOverLifetime;
            rol.enabled = true;
            rol.z = new ParticleSystem.MinMaxCurve(-3f, 3f);    // tumbling while it falls
            // Fading in and out stops leaves popping into or out of view at the edges of the box
            // and the ends of their lives.
            FadeInOut(ps);
            ps.Play();
            return ps;
        }

        ParticleSystem Embers()
        {
            // Uses the additive material, so the HDR start colours read as glow. Embers rise from
            // just under the emitter while the Ash emitter in _ps2 falls from above.
            ParticleSystem ps = Make("Embers", Load("Particle_Add"), 400);
            ParticleSystem.MainModule main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(3f, 6f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.2f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(3.5f, 1.2f, 0.2f), new Color(4f, 2.2f, 0.5f));    // HDR: they glow
            main.gravityModifier = -0.05f; // drift upward
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.scale = new Vector3(area, 2f, area);
            // Spawned 1·Scale m below the emitter, then lifted by 1.2–3.5 m/s upward velocity plus
            // the negative gravity.
            shape.position = new Vector3(0f, -1f * Scale, 0f);
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = 60f * Rate;
            ParticleSystem.VelocityOverLifetimeModule vol = ps.velocityOverLifetime;
            vol.enabled = true;
            vol.space = ParticleSystemSimulationSpace.World;
            vol.x = new ParticleSystem.MinMaxCurve(-0.5f, 0.8f);
            vol.y = new ParticleSystem.MinMaxCurve(1.2f, 3.5f);
            vol.z = new ParticleSystem.MinMaxCurve(-0.5f, 0.5f);
            ParticleSystem.NoiseModule noise = ps.noise;
            noise.enabled = true;
            noise.strength = 1.8f;
            noise.frequency = 0.6f;
            FadeInOut(ps);
            ps.Play();
            return ps;
        }

        ParticleSystem Ash()
        {
            // Companion to Embers: dark flakes falling from 18·Scale m up, a little above the leaf
            // and snow layers.
            ParticleSystem ps = Make("Ash", Load("Particle_Alpha"), 300);
            ParticleSystem.MainModule main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(6f, 9f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.14f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.25f, 0.22f, 0.22f, 0.8f), new Color(0.5f, 0.46f, 0.44f, 0.7f));
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.scale = new Vector3(area, 2f, area);
            // With lifetimes of 6–9 s and 0.5–1.2 m/s downward, each flake falls only about 3–11 m
            // below the layer.
            shape.position = new Vector3(0f, 18f * Scale, 0f);
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = 40f * Rate;
            ParticleSystem.VelocityOverLifetimeModule vol = ps.velocityOverLifetime;
            vol.enabled = true;
            vol.space = ParticleSystemSimulationSpace.World;
            vol.x = new ParticleSystem.MinMaxCurve(0.5f, 1.5f);
            vol.y = new ParticleSystem.MinMaxCurve(-1.2f, -0.5f);
            vol.z = new ParticleSystem.MinMaxCurve(-0.3f, 0.3f);
            ParticleSystem.NoiseModule noise = ps.noise;
            noise.enabled = true;
            noise.strength = 0.8f;
            noise.frequency = 0.3f;
            FadeInOut(ps);
            ps.Play();
            return ps;
        }

        ParticleSystem Snow()
        {
            // Built like Leaves, but with the plain alpha material, no rotation and slower noise.
            ParticleSystem ps = Make("Snow", Load("Particle_Alpha"), 500);
            ParticleSystem.MainModule main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(5f, 8f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.07f, 0.16f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1f, 1f, 1f, 0.85f), new Color(0.9f, 0.95f, 1f, 0.7f));
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.scale = new Vector3(area, 2f, area);
            shape.position = new Vector3(0f, 16f * Scale, 0f);
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = 55f * Rate;
            ParticleSystem.VelocityOverLifetimeModule vol = ps.velocityOverLifetime;
            vol.enabled = true;
            vol.space = ParticleSystemSimulationSpace.World;
            vol.x = new ParticleSystem.MinMaxCurve(-0.6f, 0.6f);
            vol.y = new ParticleSystem.MinMaxCurve(-2.2f, -1.2f);   // gentle
            vol.z = new ParticleSystem.MinMaxCurve(-0.6f, 0.6f);
            ParticleSystem.NoiseModule noise = ps.noise;
            noise.enabled = true;
            noise.strength = 0.6f;
            noise.frequency = 0.3f;
            FadeInOut(ps);
            ps.Play();
            return ps;
        }

        // Rain is long thin drops, not dots: stretched along their own velocity so they read as falling lines
        // even at a glance.
        ParticleSystem Rain()
        {
            // Rain has the largest cap. At default scale, 900 drops per second living about 0.9 s
            // on average keep roughly 810 alive.
            ParticleSystem ps = Make("Rain", Load("Particle_Alpha"), 1400);
            ParticleSystem.MainModule main = ps.main;
            // Lifetimes of 0.7–1.1 s at 18–22 m/s carry a drop about 13–24 m, around the 16 m from
            // the spawn layer down to the emitter at default scale.
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.7f, 1.1f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.05f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.75f, 0.85f, 1f, 0.55f), new Color(0.95f, 0.8f, 1f, 0.4f));
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.scale = new Vector3(area, 2f, area);
            shape.position = new Vector3(0f, 16f * Scale, 0f);
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = 900f * Rate;
            ParticleSystem.VelocityOverLifetimeModule vol = ps.velocityOverLifetime;
            vol.enabled = true;
            vol.space = ParticleSystemSimulationSpace.World;
            vol.x = new ParticleSystem.MinMaxCurve(1.2f, 1.8f); // a slight slant
            vol.y = new ParticleSystem.MinMaxCurve(-22f, -18f); // fast
            vol.z = new ParticleSystem.MinMaxCurve(-0.3f, 0.3f);
            ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
            // Stretch overrides the Billboard mode set in Make. The length also grows with speed
            // through velocityScale, so faster drops draw longer streaks.
            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.velocityScale = 0.045f;
            r.lengthScale = 1f;
            FadeInOut(ps);
            ps.Play();
            return ps;
        }

        ParticleSystem Dust()
        {
            // Unlike the falling effects, dust fills a tall band from near ground level and moves
            // sideways with little vertical motion.
            ParticleSystem ps = Make("Dust", Load("Particle_Alpha"), 500);
            ParticleSystem.MainModule main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(4f, 7f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.14f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.95f, 0.72f, 0.46f, 0.6f), new Color(1f, 0.86f, 0.64f, 0.45f));
            ParticleSystem.ShapeModule shape = ps.shape;
            // A low band just above the road rather than a flat layer high up.
            shape.scale = new Vector3(area, 6f * Scale, area);
            shape.position = new Vector3(0f, 2.5f * Scale, 0f);
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = 70f * Rate;
            ParticleSystem.VelocityOverLifetimeModule vol = ps.velocityOverLifetime;
            vol.enabled = true;
            vol.space = ParticleSystemSimulationSpace.World;
            // Mostly horizontal: the dust blows across the track.
            vol.x = new ParticleSystem.MinMaxCurve(3f, 6f);
            vol.y = new ParticleSystem.MinMaxCurve(-0.2f, 0.4f);
            vol.z = new ParticleSystem.MinMaxCurve(-0.8f, 0.8f);
            ParticleSystem.NoiseModule noise = ps.noise;
            noise.enabled = true;
            noise.strength = 1.2f;
            noise.frequency = 0.35f;
            noise.scrollSpeed = 0.4f;
            FadeInOut(ps);
            ps.Play();
            return ps;
        }

        ParticleSystem Fireflies()
        {
            // Fireflies use the additive material. Unlike the other effects they have no velocity
            // over lifetime, so noise alone moves them. Motes in _ps2 add fainter specks around
            // them.
            ParticleSystem ps = Make("Fireflies", Load("Particle_Add"), 300);
            ParticleSystem.MainModule main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(4f, 7f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.07f, 0.14f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1.6f, 2.4f, 0.5f), new Color(2.4f, 2.2f, 0.6f)); // HDR: they glow
            ParticleSystem.ShapeModule shape = ps.shape;
            // A 5·Scale m tall band centred 2·Scale m up, so the lowest fireflies start just above
            // the emitter's height.
            shape.scale = new Vector3(area, 5f * Scale, area);
            shape.position = new Vector3(0f, 2f * Scale, 0f);
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = 40f * Rate;
            ParticleSystem.NoiseModule noise = ps.noise;
            noise.enabled = true;
            noise.strength = 1.1f;
            noise.frequency = 0.5f;
            noise.scrollSpeed = 0.25f;
            // Blinking: the size pulses twice over each particle's life, and the random lifetimes keep the
            // swarm out of step.
            ParticleSystem.SizeOverLifetimeModule sz = ps.sizeOverLifetime;
            sz.enabled = true;
            sz.size = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(new Keyframe(0f, 0.2f), new Keyframe(0.25f, 1f),
                    new Keyframe(0.45f, 0.3f), new Keyframe(0.7f, 1f), new Keyframe(1f, 0.2f)));
            FadeInOut(ps);
            ps.Play();
            return ps;
        }

        ParticleSystem Motes()
        {
            // Companion to Fireflies: pale specks in a 10·Scale m tall band centred 7·Scale m up,
            // drifting under 0.3 m/s on each axis.
            ParticleSystem ps = Make("Motes", Load("Particle_Alpha"), 250);
            ParticleSystem.MainModule main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(6f, 9f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.09f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1f, 0.98f, 0.8f, 0.6f), new Color(0.9f, 1f, 0.8f, 0.45f));
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.scale = new Vector3(area, 10f * Scale, area);
            shape.position = new Vector3(0f, 7f * Scale, 0f);
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = 30f * Rate;
            ParticleSystem.VelocityOverLifetimeModule vol = ps.velocityOverLifetime;
            vol.enabled = true;
            vol.space = ParticleSystemSimulationSpace.World;
            vol.x = new ParticleSystem.MinMaxCurve(-0.3f, 0.3f);
            vol.y = new ParticleSystem.MinMaxCurve(-0.25f, 0.1f);
            vol.z = new ParticleSystem.MinMaxCurve(-0.3f, 0.3f);
            ParticleSystem.NoiseModule noise = ps.noise;
            noise.enabled = true;
            noise.strength = 0.4f;
            noise.frequency = 0.25f;
            FadeInOut(ps);
            ps.Play();
            return ps;
        }

        ParticleSystem Petals()
        {
            // Starts from Leaves and keeps its material, motion, tumbling and fade. Only the name,
            // size, colour and a lower rate are changed.
            ParticleSystem ps = Leaves();
            ps.gameObject.name = "Petals";
            ParticleSystem.MainModule main = ps.main;
            main.startSize = new ParticleSystem.MinMaxCurve(0.14f, 0.26f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.92f, 0.22f, 0.16f), new Color(1f, 0.55f, 0.36f));
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = 45f * Rate;
            return ps;
        }

        // Each sprinkle takes a random colour from a five-colour gradient.
        ParticleSystem Sprinkles()
        {
            // Also starts from Leaves, so sprinkles keep the leaf material, drift and spin. Only
            // the name, shape, colours and rate change.
            ParticleSystem ps = Leaves();
            ps.gameObject.name = "Sprinkles";
            ParticleSystem.MainModule main = ps.main;
            // Long and thin.
            main.startSize3D = true;
            main.startSizeX = new ParticleSystem.MinMaxCurve(0.05f, 0.07f);
            main.startSizeY = new ParticleSystem.MinMaxCurve(0.16f, 0.22f);
            main.startSizeZ = 1f;
            Gradient g = new Gradient();
            g.SetKeys(new[]
                {
                    new GradientColorKey(new Color(1f, 0.45f, 0.7f), 0f),
                    new GradientColorKey(new Color(0.45f, 0.95f, 0.75f), 0.25f),
                    new GradientColorKey(new Color(1f, 0.92f, 0.35f), 0.5f),
                    new GradientColorKey(new Color(0.45f, 0.75f, 1f), 0.75f),
                    new GradientColorKey(new Color(0.78f, 0.55f, 1f), 1f),
                },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
            // RandomColor samples a random point on the gradient, so blends between neighbouring
            // keys appear as well as the five key colours.
            main.startColor = new ParticleSystem.MinMaxGradient(g)
            { mode = ParticleSystemGradientMode.RandomColor };
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = 60f * Rate;
            return ps;
        }

        /// <summary>
        /// Overlays an alpha ramp on the start colour. Alpha rises from 0 to full over the first
        /// 12% of life, holds until 80%, then falls to 0. For a 5 s particle that means a 0.6 s
        /// fade in and a 1 s fade out. The white colour keys leave the hue unchanged.
        /// </summary>
        static void FadeInOut(ParticleSystem ps)
        {
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.12f),
                        new GradientAlphaKey(1f, 0.8f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
        }
    }
}
