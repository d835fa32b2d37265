using UnityEngine;

namespace MIBENIX.Powerups
{
    /// <summary>
    /// One spent oil slick on the road.
    ///
    /// A procedural disc mesh with a wobbly, lobed rim that hugs the ground and stops
    /// short of walls, plus a short burst of spray when it lands. There is no smoke.
    /// </summary>
    public class SlickPuddle : MonoBehaviour
    {
        const int Rings = 7;
        const int Spokes = 40;
        float _radius, _life, _age;
        Mesh _mesh;
        Material _mat;
        /// <summary>
        /// Shape is stored at unit radius and scaled each frame, so the growth animation needs no
        /// new geometry.
        /// </summary>
        Vector3[] _flat;       // unit shape at full size, (0,0) at centre
        float[] _ground;
        Vector3[] _verts;
        float[] _lobe;

        public void Init(float radius, float lifetime)
        {
            _radius = radius; _life = lifetime;
            Build();
            Splash();
        }

        void Build()
        {
            var template = Resources.Load<Material>("FX/Slick");
            _mat = template != null ? new Material(template) : null;

            // One lobe shape for the whole puddle, so a spin doesn't reveal straight
            // edges. The sines are slow relative to 40 spokes, so it stays round — but
            // it is round *differently* every time.
            _lobe = new float[Spokes];
            // Random phases of about 0 to 2π give each puddle a different outline.
            float ph1 = Random.Range(0f, 6.28f), ph2 = Random.Range(0f, 6.28f), ph3 = Random.Range(0f, 6.28f);
            for (int s = 0; s < Spokes; s++)
            {
                float a = s * Mathf.PI * 2f / Spokes;
                // With amplitudes summing to 0.28 around 0.82, the rim factor stays between 0.54
                // and 1.10.
                _lobe[s] = 0.82f + 0.14f * Mathf.Sin(a * 2f + ph1) + 0.09f * Mathf.Sin(a * 3f + ph2) + 0.05f * Mathf.Sin(a * 5f + ph3);
            }

            // The rim will not cross a wall: pull each spoke in short of any barrier.
            int wallMask = LayerMask.GetMask("Barrier");
            // Raised 0.6 above the origin so the wall probes clear bumps in the road.
            Vector3 c = transform.position + Vector3.up * 0.6f;
            for (int s = 0; s < Spokes; s++)
            {
                float a = s * Mathf.PI * 2f / Spokes;
                var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                float r = _radius * _lobe[s];
                if (Physics.Raycast(c, dir, out var hit, r, wallMask, QueryTriggerInteraction.Ignore))
                    _lobe[s] *= Mathf.Max(0.15f, (hit.distance - 0.35f) / r);
            }

            // One centre vertex plus 7 rings of 40 spokes: 281 vertices.
            int n = 1 + Rings * Spokes;
            _flat = new Vector3[n];
            var uv = new Vector2[n];
            _flat[0] = Vector3.zero; uv[0] = Vector2.zero;
            for (int ring = 1; ring <= Rings; ring++)
                for (int s = 0; s < Spokes; s++)
                {
                    float t = ring / (float)Rings;
                    float a = s * Mathf.PI * 2f / Spokes;
                    // Lobes wobble the outer rim; the inner rings blend towards round
                    // and are clamped inside it, so two rings never cross.
                    float lob = Mathf.Min(Mathf.Lerp(1f, _lobe[s], t), _lobe[s]);
                    // Ring 1 starts at index 1; index 0 is the centre.
                    int i = 1 + (ring - 1) * Spokes + s;
                    _flat[i] = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * t * lob;
                    uv[i] = new Vector2(t, 0f);
                }

            var tris = new System.Collections.Generic.List<int>();
            for (int s = 0; s < Spokes; s++)
            {
                // The % Spokes wraps the last spoke back to the first so the fan closes.
                tris.Add(0); tris.Add(1 + (s + 1) % Spokes); tris.Add(1 + s);
            }
            for (int ring = 1; ring < Rings; ring++)
                for (int s = 0; s < Spokes; s++)
                {
                    int a = 1 + (ring - 1) * Spokes + s, b = 1 + (ring - 1) * Spokes + (s + 1) % Spokes;
                    int c2 = 1 + ring * Spokes + s, d = 1 + ring * Spokes + (s + 1) % Spokes;
                    tris.AddRange(new[] { a, b, c2, b, d, c2 });
                }

            // The road is not flat. Raycast it once, here, rather than every Update.
            _ground = new float[n];
            int mask = LayerMask.GetMask("Ground");
            for (int i = 0; i < n; i++)
            {
                // Probes from 3 above each vertex at full radius, reaching 8 down, so ground just
                // above or below the puddle is found.
                var p = transform.TransformPoint(_flat[i] * _radius) + Vector3.up * 3f;
                _ground[i] = Physics.Raycast(p, Vector3.down, out var hit, 8f, mask, QueryTriggerInteraction.Ignore)
                    ? transform.InverseTransformPoint(hit.point).y : 0f;
            }

            _verts = new Vector3[n];
            _mesh = new Mesh { name = "SlickPuddle" };
            // Vertices are rewritten every frame by Shape.
            _mesh.MarkDynamic();
            _mesh.vertices = _verts;
            _mesh.uv = uv;
            _mesh.SetTriangles(tris, 0);
            var normals = new Vector3[n];
            // All normals point up, since the puddle is lit as flat whatever the ground under it.
            for (int i = 0; i < n; i++) normals[i] = Vector3.up;
            _mesh.normals = normals;

            var mf = gameObject.AddComponent<MeshFilter>();
            mf.sharedMesh = _mesh;
            var mr = gameObject.AddComponent<MeshRenderer>();
            mr.sharedMaterial = _mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            // Starts at 5% size so the first frame already matches the growth curve.
            Shape(0.05f);
            float ymin = float.MaxValue, ymax = float.MinValue;
            foreach (var g in _ground) { if (g < ymin) ymin = g; if (g > ymax) ymax = g; }
            Debug.Log($"[SLICK] puddle at {transform.position} r={_radius} mat={(_mat != null ? _mat.shader.name : "NULL")} " +
                      $"ground {ymin:0.00}..{ymax:0.00} layer={LayerMask.LayerToName(gameObject.layer)}");
        }

        void Shape(float k)
        {
            for (int i = 0; i < _flat.Length; i++)
            {
                var xz = _flat[i] * _radius * k;
                // The centre sits 2 cm above the rim, giving a slight dome; the 3 cm lift above
                // that keeps it off the road surface.
                float rise = (1f - _flat[i].magnitude) * 0.02f;
                _verts[i] = new Vector3(xz.x, _ground[i] + 0.03f + rise, xz.z);
            }
            _mesh.vertices = _verts;
            _mesh.RecalculateBounds();
        }

        // "Noticeable" without hiding the road: a quick pop of spray, emitted in one
        // burst and gone within a fraction of a second.
        void Splash()
        {
            var go = new GameObject("SlickSplash");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = Vector3.up * 0.3f;
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared before configuring, since main settings can't all change while a
            // system plays.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false; main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.7f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(3f, 7f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.25f, 0.6f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.08f, 0.14f, 0.24f, 0.95f), new Color(0.3f, 0.5f, 0.7f, 0.9f));
            main.gravityModifier = 2.2f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Hemisphere; shape.radius = 0.4f;
            // No continuous emission; the single Emit(28) burst is the whole splash.
            var emit = ps.emission; emit.rateOverTime = 0f;
            var r = ps.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = Resources.Load<Material>("FX/Particle_Alpha");
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ps.Emit(28);
        }

        void Update()
        {
            _age += Time.deltaTime;
            // A fast out-slow in: it lands, it does not appear.
            float grow = 1f - Mathf.Pow(1f - Mathf.Clamp01(_age / 0.45f), 3f);
            // It lands ~8% proud of its rim, then settles. A pancake that barely
            // overshoots; it does not bounce.
            float settle = 1f + 0.08f * Mathf.Sin(Mathf.Clamp01(_age / 0.7f) * Mathf.PI);
            // Fades over the last 2 seconds of life; the puddle only shrinks to 60% as it fades.
            float fade = Mathf.Clamp01((_life - _age) / 2f);
            Shape(Mathf.Max(0.05f, grow * settle * Mathf.Lerp(0.6f, 1f, fade)));   // never fully zero — it's an indexed mesh
            if (_mat != null) _mat.SetFloat("_Fade", fade);
        }

        void OnDestroy()
        {
            if (_mesh != null) Destroy(_mesh);
            if (_mat  != null) Destroy(_mat);
        }
    }
}
