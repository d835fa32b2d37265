using System;
using UnityEngine;
using MIBENIX.Core;

namespace MIBENIX.Vehicle
{
	/// <summary>
	/// A pool of boost time shared by every boost source in the game.
	///
	/// Boost is a budget rather than a switch: every source adds its length, scaled by the
	/// car's setup, and the stack is capped at `maxStackedSeconds`. While it runs, the drive
	/// model reads the acceleration and top-speed bonuses below.
	///
	/// Related:
	/// MIBENIX.Vehicle.ArcadeVehicleController
	/// </summary>
	[RequireComponent(typeof(ArcadeVehicleController))]
	public class BoostSystem : MonoBehaviour
	{
		[Tooltip("Longest a stacked boost can run, seconds.")]
		public float maxStackedSeconds = 3.2f;

		[Tooltip("How fast Intensity eases in and out, 1/s. Presentation only.")]
		public float intensityResponse = 7f;

		ArcadeVehicleController _car;
		/// <summary>
		/// Indexed by the BoostSource value; sources whose value falls outside the array are not
		/// counted.
		/// </summary>
		public readonly int[] CountBySource = new int[6];

		float _remaining;
		float _strength;
		float _intensity;
		bool _suppressed;

		public bool IsBoosting => _remaining > 0f;

		/// <summary>0 when idle.</summary>
		public float Strength => IsBoosting ? _strength : 0f;

		public BoostSource LastSource { get; private set; }

		/// <summary>
		/// Smoothed 0..1 presentation value for the trails and the speed feeling. Eased rather
		/// than binary so the VFX do not pop, and separate from Strength so presentation
		/// choices never leak into the simulation.
		/// </summary>
		public float Intensity => _intensity;

		public float Remaining => _remaining;

		/// <summary>
		/// Refuse new boosts (while eliminated). Turning it on also clears a running one.
		/// </summary>
		public bool Suppressed
		{
			get => _suppressed;
			set
			{
				_suppressed = value;
				if (value)
					Cancel();
			}
		}

		public event Action<BoostSource, float> OnBoost;

		void Awake()
		{
			_car = GetComponent<ArcadeVehicleController>();
		}

		/// <summary>
		/// Add boost. Other code must always call this rather than grabbing a duration.
		///
		/// <paramref name="ignoreStackCap"/> lets a grant longer than the cap run for its full
		/// length instead of being cut to `maxStackedSeconds`.
		/// </summary>
		public void Add(BoostSource source, float strength, float seconds, bool ignoreStackCap = false)
		{
			// Rejected grants change nothing and raise no OnBoost event.
			if (seconds <= 0f || strength <= 0f || _suppressed)
				return;

			// Duration is the setup's decision, not the pickup's. Scale it here rather than
			// making every call site know about it.
			float durationScale = _car != null && _car.config != null ? _car.config.boostDurationScale : 1f;
			// Zero or negative scaling is not checked, so a zero scale adds no time while strength
			// is still raised and the event still fires.
			seconds *= durationScale;

			// Strength: while a boost is running, keep the stronger.
			_strength = IsBoosting ? Mathf.Max(_strength, strength) : strength;

			// When the cap is lifted, the grant itself becomes the ceiling, so an existing stack
			// still cannot push past it.
			float cap = ignoreStackCap ? Mathf.Max(maxStackedSeconds, seconds) : maxStackedSeconds;
			// Negative time left over is treated as zero before stacking. Example: 2.5 s left plus
			// 1.5 s, capped at 3.2, gives 3.2; an uncapped 5 s grant on an empty pool gives 5. A
			// grant never shortens a running boost that an uncapped grant left above the cap.
			_remaining = Mathf.Max(_remaining, Mathf.Min(cap, Mathf.Max(_remaining, 0f) + seconds));

			int idx = (int)source;
			if (idx >= 0 && idx < CountBySource.Length)
				CountBySource[idx]++;

			LastSource = source;
			OnBoost?.Invoke(source, strength);
		}

		/// <summary>
		/// A shove along the nose: raise forward speed to at least <paramref name="speedMs"/>
		/// without ever cutting it.
		/// </summary>
		public void KickTo(float speedMs)
		{
			if (_car == null || _car.Body == null) return;
			Vector3 v = _car.Body.linearVelocity;
			Vector3 fwd = transform.forward;
			// Only the component along the nose is raised; sideways and vertical velocity are kept
			// as they are.
			float forward = Vector3.Dot(v, fwd);
			if (forward < speedMs)
				_car.Body.linearVelocity = v + fwd * (speedMs - forward);
		}

		public void Cancel()
		{
			_remaining = 0f;
			_strength = 0f;
		}

		// ---- what the drive model reads --------------------------------------------------
		//
		// The drive model reads these every fixed step. They are plain values and cost nothing
		// to read, so there is no per-frame allocation or event traffic on the hot path.

		public float AccelerationBonus => IsBoosting && _car != null && _car.config != null
			? _car.config.boostAcceleration * _strength
			: 0f;

		public float TopSpeedBonusMs => IsBoosting && _car != null && _car.config != null
			? _car.config.boostTopSpeedBonusKph * VehicleConfig.KphToMs * _strength
			: 0f;

		void FixedUpdate()
		{
			if (_remaining > 0f)
			{
				_remaining -= Time.fixedDeltaTime;
				// Strength is reset along with the time, so the next grant starts fresh instead of
				// inheriting the old maximum.
				if (_remaining <= 0f)
				{
					_remaining = 0f;
					_strength = 0f;
				}
			}
		}

		void Update()
		{
			// A running boost never shows below 0.55, so even a weak one reads clearly; for
			// example, strength 0.5 targets 0.775.
			float target = IsBoosting ? Mathf.Lerp(0.55f, 1f, _strength) : 0f;
			// This is eased in frame time rather than fixed time, because it only feeds
			// presentation.
			_intensity = Mathf.MoveTowards(_intensity, target, Time.deltaTime * intensityResponse);
		}
	}
}
