using System;
using System.Collections.Generic;
using MIBENIX.Vehicle;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MIBENIX.UI
{
    /// <summary>
    /// DRIFT MODE's scoring and car controls, shown by <see cref="DriftHud"/>.
    ///
    /// A chain opens when the car starts a drift and earns points while it drifts. A drift that
    /// starts within <see cref="linkGrace"/> of the last one ending links to the chain and raises
    /// its multiplier. A chain with no drift for that long is banked into <see cref="Total"/>; a
    /// hard wall hit loses it. [Q/E] swap the car for the previous or next prefab in place, and
    /// [R] (the car's reset input) puts it back where the session began.
    /// </summary>
    public class DriftSession : MonoBehaviour
    {
        public static DriftSession Instance { get; private set; }

        [Tooltip("Seconds after a drift ends in which the next drift links to the chain. A chain with no drift for this long is banked.")]
        public float linkGrace = 1.5f;
        [Tooltip("Impact speed into a wall, m/s, that counts as a crash and loses the chain.")]
        public float crashSpeed = 8f;

        public ArcadeVehicleController Car { get; private set; }
        public string CarName { get; private set; }
        public float Total { get; private set; }
        /// <summary>The largest chain banked.</summary>
        public float Best { get; private set; }

        public bool Chaining { get; private set; }
        /// <summary>Points of the open chain, the multiplier already applied.</summary>
        public float Chain { get; private set; }
        public int Multiplier { get; private set; } = 1;

        // The HUD flashes and toasts for a moment after these times; "never" shows nothing.
        public float BankedAt { get; private set; } = float.NegativeInfinity;
        public bool LastWasCrash { get; private set; }
        public float LastBanked { get; private set; }
        public float CarChangedAt { get; private set; } = float.NegativeInfinity;

        IList<GameObject> _carPrefabs;
        int _carIndex;
        Func<GameObject, ArcadeVehicleController> _spawn;
        Vector3 _startPos;
        Quaternion _startRot;
        float _driftEndedAt;
        float _charge;

        /// <summary>
        /// Starts scoring <paramref name="car"/>, the player's car made from
        /// carPrefabs[<paramref name="carIndex"/>]. <paramref name="spawn"/> makes a player's car
        /// from a prefab as the race set-up does (input, camera...); on a car change the session
        /// puts the new car where the old one was and destroys the old one.
        /// </summary>
        public void Begin(ArcadeVehicleController car, IList<GameObject> carPrefabs, int carIndex,
            Func<GameObject, ArcadeVehicleController> spawn)
        {
            _carPrefabs = carPrefabs;
            _carIndex = carIndex;
            _spawn = spawn;
            _startPos = car.transform.position;
            _startRot = car.transform.rotation;
            Bind(car);
            Instance = this;
        }

        void Bind(ArcadeVehicleController car)
        {
            if (Car != null)
            {
                Car.OnDriftStart -= DriftStarted;
                Car.OnDriftEnd -= DriftEnded;
                Car.OnWallHit -= WallHit;
            }
            Car = car;
            CarName = car.config.displayName;
            car.OnDriftStart += DriftStarted;
            car.OnDriftEnd += DriftEnded;
            car.OnWallHit += WallHit;
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            if (Car == null) return;
            Car.OnDriftStart -= DriftStarted;
            Car.OnDriftEnd -= DriftEnded;
            Car.OnWallHit -= WallHit;
        }

        void DriftStarted(int direction)
        {
            if (Chaining) Multiplier++;
            else
            {
                Chaining = true;
                Chain = 0f;
                Multiplier = 1;
            }
            _charge = 0f;
        }

        void DriftEnded(int stage, bool completed) => _driftEndedAt = Time.time;

        void WallHit(float into, Vector3 point, Vector3 normal)
        {
            if (!Chaining || into < crashSpeed) return;
            Chaining = false;
            LastWasCrash = true;
            BankedAt = Time.time;
        }

        void Bank()
        {
            Chaining = false;
            Total += Chain;
            Best = Mathf.Max(Best, Chain);
            LastBanked = Chain;
            LastWasCrash = false;
            BankedAt = Time.time;
        }

        void Update()
        {
            if (Chaining)
            {
                if (Car.IsDrifting)
                {
                    // Points follow the drift charge the car builds for its boost (faster when
                    // tight, on throttle, on firm ground), times speed.
                    Chain += (Car.DriftCharge - _charge) * Car.SpeedKph * Multiplier;
                    _charge = Car.DriftCharge;
                }
                else if (Time.time - _driftEndedAt > linkGrace) Bank();
            }

            // The pause menu owns the keys while it is open, as R already respects.
            if (PauseMenu.IsPaused) return;
            Keyboard kb = Keyboard.current;
            if (kb != null && kb.qKey.wasPressedThisFrame) ChangeCar(-1);
            else if (kb != null && kb.eKey.wasPressedThisFrame) ChangeCar(1);
            if (Car.Input.ResetPressed) Car.Teleport(_startPos, _startRot);
        }

        void ChangeCar(int dir)
        {
            // Adding Count before the modulo steps back from the first prefab to the last.
            _carIndex = (_carIndex + dir + _carPrefabs.Count) % _carPrefabs.Count;
            ArcadeVehicleController old = Car;
            // Ending the drift here starts the link grace, as any other drift end does.
            old.CancelDrift();
            ArcadeVehicleController next = _spawn(_carPrefabs[_carIndex]);
            next.Teleport(old.transform.position, old.transform.rotation, old.ForwardSpeedMs);
            Destroy(old.gameObject);
            Bind(next);
            CarChangedAt = Time.time;
        }
    }
}
