using UnityEngine;

namespace MIBENIX.Powerups
{
    /// <summary>
    /// The visible half of the power-up system — HOW the object presents itself:
    /// pops out of the racer when the power activates, the model scaled to a real
    /// size in world space. Uses the power-up's own world model.
    ///
    /// It rides on the racer and clones the model — it never owns the power — so the
    /// power itself stays generic: power code knows nothing about meshes. Colliders
    /// are stripped from the clone so it can't hit anything, and it casts no shadow.
    /// </summary>
    [RequireComponent(typeof(PowerupSystem))]
    public class PowerupFlourish : MonoBehaviour
    {
        /// <summary>
        /// Pop rise in metres above the racer's origin; the model drifts a further 0.8 m up over
        /// the whole pop.
        /// </summary>
        [SerializeField] float popHeight = 2.6f;
        /// <summary>
        /// Example: a model whose longest side is 2.6 m gets k = 1.3 / 2.6 = 0.5.
        /// </summary>
        [SerializeField] float popSize = 1.3f;     // metres — the model's longest side
        [SerializeField] float popSeconds = 1.1f;

        PowerupSystem _pw;

        void Awake()
        {
            _pw = GetComponent<PowerupSystem>();
            // On USE: non-offensive powers only. Offensive powers stay invisible on
            // the thrower. Anything that affects this racer is always shown.
            _pw.OnUsed     += d => { if (!d.isOffensive) Show(d); };
            _pw.OnAffected += Show;
        }

        void Show(PowerupDefinition d)
        {
            // Hazard-spawning powers are shown by the hazard left in the world, so no flourish is
            // spawned for them.
            if (d == null || d.worldModel == null || d.spawnsHazard) return;

            var go = Instantiate(d.worldModel, transform);
            // Colliders are destroyed on inactive children too, so the clone can never hit
            // anything on the track.
            foreach (var c in go.GetComponentsInChildren<Collider>(true)) Destroy(c);
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            // Whole-model scale, which scales every piece identically and keeps the
            // relative sizing inside the model — only the absolute changes.
            float size = ModelSize(go);
            // Models under 1 cm across keep their own scale, so a near-zero size cannot blow the
            // clone up to a huge factor.
            float k = size > 0.01f ? popSize / size : 1f;

            // Swedish Steel orbits for the power's duration, held to at least one second so the
            // fade-in and fade-out both fit.
            if (d.kind == PowerupKind.SwedishSteel)
                StartCoroutine(Orbit(go, k, Mathf.Max(1f, d.duration)));
            else
                StartCoroutine(Pop(go, k));
        }

        // Launch off the racer (a quick pop), hang overhead while spinning, then
        // shrink away over the last part of popSeconds.
        System.Collections.IEnumerator Pop(GameObject go, float k)
        {
            float t = 0f;
            // The null check ends the loop early if the clone was destroyed elsewhere, for example
            // along with the racer.
            while (t < popSeconds && go != null)
            {
                t += Time.deltaTime;
                // n runs from 0 to 1 over popSeconds; all of the pop's timing below is expressed
                // as fractions of it.
                float n = t / popSeconds;
                // Overshoot pop-in, then sink away over the last third.
                float scale = k * (n < 0.2f ? Mathf.SmoothStep(0f, 1.15f, n / 0.2f)
                                            : Mathf.Lerp(1.15f, 0f, Mathf.InverseLerp(0.7f, 1f, n)));
                // Scale is floored at 0.001 so the transform never reaches zero scale, even at the
                // end of the shrink.
                go.transform.localScale    = Vector3.one * Mathf.Max(0.001f, scale);
                go.transform.localPosition = Vector3.up * (popHeight + n * 0.8f);  // drifting up as it fades
                // 540 degrees means one and a half turns over the whole pop.
                go.transform.localRotation = Quaternion.Euler(0f, n * 540f, 0f);
                yield return null;
            }
            if (go != null) Destroy(go);
        }

        // SWEDISH STEEL: the model ORBITS the racer at about bumper height for the
        // whole power-up, facing along its path, fading in and out at the ends.
        System.Collections.IEnumerator Orbit(GameObject go, float k, float seconds)
        {
            float t = 0f;
            while (t < seconds && go != null)
            {
                t += Time.deltaTime;
                // At 3.2 rad/s one lap takes about 2 seconds.
                float a = t * 3.2f;
                // Fades in over the first 0.25 s and out over the last 0.3 s; the product is 1
                // only between those ends.
                float fade = Mathf.Clamp01(t / 0.25f) * Mathf.Clamp01((seconds - t) / 0.3f);
                go.transform.localScale    = Vector3.one * k * 1.1f * Mathf.Max(0.001f, fade);
                // The ellipse is 2.4 m across the sides and 2.8 m along the length, so it clears a
                // car that is longer than it is wide.
                go.transform.localPosition = new Vector3(Mathf.Sin(a) * 2.4f, 0.9f, Mathf.Cos(a) * 2.8f);
                // The look direction is the radial vector, which stays unit length and never zero,
                // so LookRotation always has a valid input.
                go.transform.localRotation = Quaternion.LookRotation(new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)));
                yield return null;
            }
            if (go != null) Destroy(go);
        }

        // Longest side of the model's world bounds, so scale-to-size works for any mesh.
        static float ModelSize(GameObject go)
        {
            var rs = go.GetComponentsInChildren<Renderer>();
            // A model with no renderers counts as 1 m, so k becomes popSize.
            if (rs.Length == 0) return 1f;
            var b = rs[0].bounds;
            foreach (var r in rs) b.Encapsulate(r.bounds);
            // Dividing by the clone's lossy scale converts world size back to unscaled size, so k
            // sets an absolute size. Only the x axis is read, which assumes uniform scale.
            return Mathf.Max(b.size.x, b.size.y, b.size.z) / Mathf.Max(0.001f, go.transform.lossyScale.x);
        }
    }
}
