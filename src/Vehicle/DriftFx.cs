/*
 * Builds the car's drift, skid, boost and landing effects in code and updates them from the car's
 * state. Awake finds the two wheels with the lowest local anchor z and creates, for each of them,
 * a spark system and a pool of three skid trails. It also creates two exhaust trails and one
 * landing burst, then subscribes to the car's drift-stage, drift-end and landing events, which
 * OnDestroy removes again. Each frame Update sets spark emission, recolours the sparks when the
 * shown stage changes, rotates through the skid pool and sizes the boost trails from
 * BoostSystem.Intensity. The two materials are built once into static fields and reused by later
 * instances.
 */
using UnityEngine;
using MIBENIX.Core;

namespace MIBENIX.Vehicle
{
	///
	/// Procedural drift and boost presentation (spark trails, skid streaks, nitrous trails,
	/// landing burst), responding to the car's state.
	///
	/// Related:
	/// MIBENIX.Vehicle.ArcadeVehicleController - the state it draws.
	/// MIBENIX.Vehicle.BoostSystem - what drives the boost trails.
	///
	[RequireComponent(typeof(ArcadeVehicleController))]
	public class DriftFx : MonoBehaviour
	{
		/// <summary>
		/// Indexed by drift stage through Retint, which clamps the stage to 0..3, so -1 (not
		/// drifting) shows white-gold and any stage above 3 shows purple.
		/// </summary>
		public static readonly Color[] StageColours =
		{
			new Color(1f, 0.92f, 0.70f),   // white-gold
			new Color(0.25f, 0.62f, 1f),   // blue
			new Color(1f, 0.55f, 0.12f),   // orange
			new Color(0.78f, 0.35f, 1f)    // purple
		};

		/// <summary>
		/// A grounded wheel whose absolute lateral slip exceeds this lays a skid even when the car
		/// is not drifting.
		/// </summary>
		[SerializeField] private float skidSlipThreshold = 5.5f;    // m/s lateral
		/// <summary>
		/// Copied into each skid trail's time in CreateSkid, so changing it after Awake does not
		/// affect existing trails.
		/// </summary>
		[SerializeField] private float skidLifetime = 5f;

		ArcadeVehicleController _car;
		ParticleSystem[] _sparks = new ParticleSystem[2];
		const int SkidPool = 3;
		/// <summary>
		/// First index is the rear side (0 or 1, matching _rear), second is the pool slot;
		/// _skidSlot holds each side's active slot.
		/// </summary>
		readonly TrailRenderer[,] _skids = new TrailRenderer[2, SkidPool];
		readonly int[] _skidSlot = new int[2];
		/// <summary>
		/// Whether each side skidded last frame, so Update can spot the frame a new streak starts.
		/// </summary>
		readonly bool[] _skidOn = new bool[2];
		TrailRenderer[] _boostTrails = new TrailRenderer[2];
		ParticleSystem _landing;
		/// <summary>
		/// Indices into _car.wheels; -1 means no wheel was found for that side, and Update then
		/// skips it.
		/// </summary>
		int[] _rear = { -1, -1 };
		/// <summary>
		/// Last stage given to Retint; starting at -1 matches the non-drifting value, so an idle
		/// first frame does not retint.
		/// </summary>
		int _stageShown = -1;

		static Material _skidMat;
		static Material _trailMat;

		void Awake()
		{
			_car = GetComponent<ArcadeVehicleController>();

			// The two rearmost wheels.
			FindRearWheels();

			for (int i = 0; i < 2; i++)
			{
				_sparks[i] = CreateSparks($"DriftSparks_{i}");

				for (int k = 0; k < SkidPool; k++)
					_skids[i, k] = CreateSkid($"Skid_{i}_{k}");
			}
			// Boost trails further back than the sparks: a long plume out of the exhausts,
			// not a cloud at the wheel.
			var cfg = _car.config;
			for (int i = 0; i < 2; i++)
			{
				// Uses the configured exhaust point when the config has one for this side,
				// otherwise a mirrored default offset behind the car.
				var local = cfg != null && cfg.exhaustPoints != null && cfg.exhaustPoints.Length > i
					? cfg.exhaustPoints[i]
					: new Vector3(i == 0 ? -0.42f : 0.42f, 0.30f, -2.28f);
				_boostTrails[i] = CreateBoostTrail($"BoostTrail_{i}", local);
			}

			_landing = CreateLandingBurst();

			// Paired with the removals in OnDestroy so the car does not keep calling into a
			// destroyed component.
			_car.OnDriftStage += OnStage;
			_car.OnDriftEnd += OnDriftEnd;
			_car.OnLanded += OnLanded;
		}

		void OnDestroy()
		{
			if (_car == null) return;
			_car.OnDriftStage -= OnStage;
			_car.OnDriftEnd -= OnDriftEnd;
			_car.OnLanded -= OnLanded;
		}

		void FindRearWheels()
		{
			if (_car.wheels == null) return;

			// One pass keeps the two smallest z values. Example with z = 1.4, 1.4, -1.3, -1.3:
			// after all four wheels, best is -1.3 at index 2 and second is -1.3 at index 3, so
			// _rear = {2, 3}. A tie goes to the later wheel as second, and null wheels are
			// skipped.
			float best = float.MaxValue, second = float.MaxValue;
			for (int i = 0; i < _car.wheels.Length; i++)
			{
				var w = _car.wheels[i];
				if (w == null) continue;
				float z = w.localAnchor.z;
				if (z < best)
				{
					second = best;
					_rear[1] = _rear[0];
					best = z;
					_rear[0] = i;
				}
				else if (z < second)
				{
					second = z;
					_rear[1] = i;
				}
			}
		}

		void Update()
		{
			if (_car == null || _car.wheels == null) return;

			bool drifting = _car.IsDrifting;
			// -1 when not drifting; it drives both the retint check and the spark rate.
			int stage = drifting ? _car.DriftStage : -1;

			if (stage != _stageShown)
			{
				_stageShown = stage;
				Retint(stage);
			}

			for (int i = 0; i < 2; i++)
			{
				int wi = _rear[i];
				if (wi < 0) continue;
				var w = _car.wheels[wi];

				var ps = _sparks[i];
				bool allowedSurface = !SurfaceProfiles.Get(w.surface).loose;
				bool emit = drifting && w.grounded && allowedSurface && _car.SpeedKph > 40f;

				var emission = ps.emission;
				// Example: stage 1 with progress 0.5 gives t = 0.8 and a rate of 18 + 52 × 0.8 =
				// 59.6 per second. Lerp clamps t, so the rate tops out at 70.
				emission.rateOverTime = emit
					? Mathf.Lerp(18f, 70f, _car.DriftStageProgress + stage * 0.3f)
					: 0f;

				// Only moved while grounded, so in the air the emitter stays at the last contact
				// point.
				if (w.grounded)
					ps.transform.position = w.contactPoint + Vector3.up * 0.05f;

				// Black rubber streaks: lay them when the tyre is actually scrubbing.
				bool skid = w.grounded && allowedSurface
					&& (drifting || Mathf.Abs(w.lateralSlip) > skidSlipThreshold)
					&& _car.SpeedKph > 25f;

				// On the first skidding frame, the old slot stops emitting and its marks fade over
				// skidLifetime. The next slot is moved under the tyre and cleared, so it draws no
				// line from where it was. The fourth streak reuses and wipes the first.
				if (skid && !_skidOn[i])
				{
					// New streak: retire the current one and move to a fresh piece of floor.
					_skids[i, _skidSlot[i]].emitting = false;
					_skidSlot[i] = (_skidSlot[i] + 1) % SkidPool;

					var fresh = _skids[i, _skidSlot[i]];
					fresh.transform.position = w.contactPoint + w.contactNormal * 0.03f;
					fresh.Clear();
				}
				_skidOn[i] = skid;

				// Keep the active streak on the tyre's contact point while it is laid.
				var t = _skids[i, _skidSlot[i]];
				if (w.grounded && skid)
					t.transform.position = w.contactPoint + w.contactNormal * 0.03f;

				// Ending a skid only stops emission; the slot stays current until the next streak
				// begins.
				t.emitting = skid;
			}

			// Nitrous trail: stream behind the car, width varying with boost intensity.
			bool boosting = _car.Boost != null && _car.Boost.IsBoosting;
			for (int i = 0; i < 2; i++)
			{
				// Width is only updated while boosting, so after a boost ends the trail keeps its
				// last width.
				_boostTrails[i].emitting = boosting && _car.SpeedKph > 30f;
				if (boosting)
				{
					// Eased value rather than the raw state: the plume swells and thins instead
					// of appearing and vanishing.
					float intensity = _car.Boost.Intensity;
					// Example: Intensity 0.5 gives a width multiplier of 0.12.
					_boostTrails[i].widthMultiplier = Mathf.Lerp(0.08f, 0.16f, intensity);
				}
			}
		}

		void Retint(int stage)
		{
			Color c = StageColours[Mathf.Clamp(stage, 0, 3)];
			foreach (var ps in _sparks)
			{
				var main = ps.main;
				// Each spark starts at a random colour between the stage colour and halfway to
				// white.
				main.startColor = new ParticleSystem.MinMaxGradient(
					c, Color.Lerp(c, Color.white, 0.5f));
			}
		}

		void OnStage(int stage)
		{
			// Stage 0 or below adds no burst; stage 2 emits 30 sparks per side.
			if (stage <= 0) return;
			foreach (var ps in _sparks)
				ps.Emit(14 + stage * 8);
		}

		void OnDriftEnd(int stage, bool boosted)
		{
			// Only a drift that ended with a boost bursts; stage 3 gives 38 sparks per side.
			if (!boosted) return;
			foreach (var ps in _sparks)
				ps.Emit(20 + stage * 6);
		}

		void OnLanded(float airTime, bool clean)
		{
			// Jumps shorter than half a second, and landings while control is locked, raise no
			// dust.
			if (airTime < 0.5f || _car.ControlLocked) return;

			// Puff of whatever you landed on.
			var surf = _car.DominantSurface;
			Color dust = surf == SurfaceType.Sand ? new Color(0.86f, 0.77f, 0.56f, 0.4f)
				: surf == SurfaceType.Dirt ? new Color(0.62f, 0.50f, 0.36f, 0.4f)
				: (surf == SurfaceType.Snow || surf == SurfaceType.PackedSnow) ? new Color(0.92f, 0.95f, 1f, 0.35f)
				: surf == SurfaceType.Ice ? new Color(0.80f, 0.92f, 1f, 0.25f)
				: new Color(0.70f, 0.70f, 0.72f, 0.25f);

			var main = _landing.main;
			main.startColor = dust;
			_landing.transform.position = transform.position - transform.up * 0.3f;
			// Example: 0.8 s of air time gives t = 0.5 and 12 particles; 1.6 s or more gives the
			// maximum of 18.
			_landing.Emit(Mathf.RoundToInt(Mathf.Lerp(6f, 18f, Mathf.Clamp01(airTime / 1.6f))));
		}

		ParticleSystem CreateSparks(string name)
		{
			var go = new GameObject(name);
			go.transform.SetParent(transform, false);

			var ps = go.AddComponent<ParticleSystem>();
			// Stopped and cleared while its modules are configured, then started by Play at the
			// end.
			ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

			// Trails ride on the particles themselves through the trail module, inside the
			// one system.
			var main = ps.main;
			main.loop = true;
			main.startLifetime = new ParticleSystem.MinMaxCurve(0.18f, 0.42f);
			main.startSpeed = new ParticleSystem.MinMaxCurve(3f, 9f);
			main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.12f);
			main.gravityModifier = 1.4f;
			// World space leaves sparks behind the moving car instead of dragging them along with
			// it.
			main.simulationSpace = ParticleSystemSimulationSpace.World;
			main.maxParticles = 160;

			var emission = ps.emission;
			// Starts silent; Update sets the rate each frame.
			emission.rateOverTime = 0f;

			var shape = ps.shape;
			shape.shapeType = ParticleSystemShapeType.Cone;
			shape.angle = 35f;
			shape.radius = 0.08f;
			shape.rotation = new Vector3(-150f, 0f, 0f);

			var trails = ps.trails;
			trails.enabled = true;
			trails.ratio = 1f;
			trails.lifetime = new ParticleSystem.MinMaxCurve(0.06f);
			trails.widthOverTrail = new ParticleSystem.MinMaxCurve(0.5f);

			VehicleVfx.SetParticleMaterial(ps, Color.white, additive: true);
			// Trails use the same material as the particles.
			go.GetComponent<ParticleSystemRenderer>().trailMaterial
				= go.GetComponent<ParticleSystemRenderer>().sharedMaterial;
			ps.Play();
			return ps;
		}

		TrailRenderer CreateSkid(string name)
		{
			var go = new GameObject(name);
			// Left unparented so laid marks stay where they were drawn while the car moves on;
			// DontSave keeps them out of saved scenes.
			go.transform.SetParent(null, false);
			go.hideFlags = HideFlags.DontSave;

			var t = go.AddComponent<TrailRenderer>();
			t.time = skidLifetime;
			t.minVertexDistance = 0.4f;
			t.widthMultiplier = 0.26f;
			// With the object's Z axis pointing down, the ribbon faces along Z and lies flat on
			// the ground.
			t.alignment = LineAlignment.TransformZ;
			go.transform.rotation = Quaternion.LookRotation(Vector3.down);

			t.textureMode = LineTextureMode.Stretch;
			t.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			t.receiveShadows = false;
			t.colorGradient = Fade(new Color(0.05f, 0.05f, 0.06f), 0.55f);

			t.sharedMaterial = SkidMaterial();
			t.emitting = false;

			// Since the streak has no parent, this removes it once the car's object is destroyed.
			var lifetime = go.AddComponent<FollowLifetime>();
			lifetime.owner = gameObject;

			return t;
		}

		TrailRenderer CreateBoostTrail(string name, Vector3 local)
		{
			var go = new GameObject(name);
			go.transform.SetParent(transform, false);
			go.transform.localPosition = local;

			var t = go.AddComponent<TrailRenderer>();
			t.time = 0.12f;
			t.minVertexDistance = 0.3f;
			t.widthMultiplier = 0.12f;
			// Full width at the exhaust, narrowing to nothing at the tail.
			t.widthCurve = AnimationCurve.EaseInOut(0f, 1f, 1f, 0f);
			t.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			t.receiveShadows = false;
			t.colorGradient = Fade(new Color(0.45f, 0.85f, 1f), 0.8f);

			t.sharedMaterial = TrailMaterial();
			t.emitting = false;
			return t;
		}

		ParticleSystem CreateLandingBurst()
		{
			var go = new GameObject("LandingBurst");
			go.transform.SetParent(transform, false);

			var ps = go.AddComponent<ParticleSystem>();
			ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

			var main = ps.main;
			// Does not loop or play by itself; particles come only from Emit in OnLanded.
			main.loop = false;
			main.playOnAwake = false;
			main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.7f);
			main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 4f);
			main.startSize = new ParticleSystem.MinMaxCurve(0.35f, 0.8f);
			main.gravityModifier = 0.25f;
			main.simulationSpace = ParticleSystemSimulationSpace.World;
			main.maxParticles = 120;

			var emission = ps.emission;
			emission.rateOverTime = 0f;

			var shape = ps.shape;
			shape.shapeType = ParticleSystemShapeType.Circle;
			shape.radius = 1.1f;
			shape.rotation = new Vector3(-90f, 0f, 0f);

			var sol = ps.sizeOverLifetime;
			sol.enabled = true;
			sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 1.6f));

			var col = ps.colorOverLifetime;
			col.enabled = true;
			col.color = Fade(Color.white, 1f);

			VehicleVfx.SetParticleMaterial(ps, Color.white, additive: false);
			return ps;
		}

		/// <summary>
		/// Keeps the colour constant while alpha fades from alpha to 80% of it at 60% of the way
		/// along, then to zero. Example: 0.55 drops to 0.44, then to 0.
		/// </summary>
		static Gradient Fade(Color c, float alpha)
		{
			var g = new Gradient();
			g.SetKeys(
				new[] { new GradientColorKey(c, 0f), new GradientColorKey(c, 1f) },
				new[] { new GradientAlphaKey(alpha, 0f), new GradientAlphaKey(alpha * 0.8f, 0.6f), new GradientAlphaKey(0f, 1f) });
			return g;
		}

		static Material SkidMaterial()
		{
			// A material loaded from Resources takes priority; otherwise a transparent one is
			// built and cached.
			if (_skidMat != null) return _skidMat;
			var m = Resources.Load<Material>("FX/Skid_Alpha");
			if (m != null) return _skidMat = m;

			_skidMat = new Material(
				Shader.Find("Universal Render Pipeline/Particles/Unlit") ?? Shader.Find("Sprites/Default"))
			{ name = "SkidMark" };
			_skidMat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
			_skidMat.SetFloat("_Surface", 1f);
			_skidMat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
			_skidMat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
			_skidMat.SetFloat("_ZWrite", 0f);
			_skidMat.SetColor("_BaseColor", Color.white);
			// Queued 50 ahead of the Transparent queue, so skid marks draw before transparent
			// effects in that queue, such as the boost trails.
			_skidMat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent - 50;
			return _skidMat;
		}

		static Material TrailMaterial()
		{
			if (_trailMat != null) return _trailMat;
			var m = Resources.Load<Material>("FX/Trail_Add");
			if (m != null) return _trailMat = m;

			// When URP is absent Shader.Find returns null and assigning that corrupts the
			// renderer. Fall back to the built-in sprite shader, which does exist in that case.
			_trailMat = new Material(
				Shader.Find("Universal Render Pipeline/Particles/Unlit") ?? Shader.Find("Sprites/Default"))
			{ name = "BoostTrail" };
			_trailMat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
			_trailMat.SetFloat("_Surface", 1f);
			_trailMat.SetFloat("_Blend", 1f);
			_trailMat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
			// Additive (One) destination blend makes the plume brighten what is behind it, unlike
			// the alpha-blended skids.
			_trailMat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
			_trailMat.SetFloat("_ZWrite", 0f);
			_trailMat.SetTexture("_BaseMap", VehicleVfx.SoftDot());
			_trailMat.SetColor("_BaseColor", Color.white);
			_trailMat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
			return _trailMat;
		}
	}

	/// <summary>Destroys itself when its owner goes, so an unparented streak does not outlive its source.</summary>
	public class FollowLifetime : MonoBehaviour
	{
		public GameObject owner;

		void Update()
		{
			// A destroyed owner compares equal to null in Unity, so the streak goes on the first
			// frame after its car is gone.
			if (owner == null) Destroy(gameObject);
		}
	}
}
