using System;
using System.Collections.Generic;
using UnityEngine;
using MIBENIX.Vehicle;
using MIBENIX.AudioSystems;
using MIBENIX.Core;
using MIBENIX.Race;

namespace MIBENIX.Powerups
{
    /// <summary>
    /// A car's power-up inventory and the effects riding on it. The player asks for
    /// use through the input; the AI layer is handed a callback hook instead, so the
    /// agent decides when to use what it holds.
    /// </summary>
    [RequireComponent(typeof(ArcadeVehicleController))]
    public class PowerupSystem : MonoBehaviour
    {
        /// <summary>
        /// Only one power-up is held at a time; TryGrant refuses while this is set, ForceHold
        /// replaces it.
        /// </summary>
        public PowerupDefinition Held          { get; private set; }
        public bool              HasPowerup    => Held != null;
        public bool              HudScrambled  { get; private set; }

        public event Action<PowerupDefinition> OnPickedUp;
        public event Action<PowerupDefinition> OnUsed;
        public event Action<PowerupDefinition> OnAffected;

        /// <summary>Lets the AI layer decide when this car uses what it holds.</summary>
        public class RaceAI_Hook { public Func<bool, bool> WantsToUse; } // bool = offensive
        public void SetAiHook(RaceAI_Hook hook) => _aiHook = hook;

        ArcadeVehicleController _car;
        BoostSystem      _boost;
        RacerProgress    _progress;
        RaceAI_Hook      _aiHook;
        /// <summary>
        /// Pickup time read by the AI fallback: past 12 seconds the AI may use the item even when
        /// its situation does not fit.
        /// </summary>
        float            _heldSince;     // for AI fallback so it never hoards forever
        VehicleAudio     _audio;

        // One record per held effect so overlapping power-ups can expire independently.
        class ActiveEffect
        {
            public PowerupDefinition def;
            public float remaining;
            public float drive, grip, topSpeed, shove;
            public bool  boost, disabledNos, infiniteNos, hud;
        }
        /// <summary>
        /// Expiry walks this list backwards so removing an entry does not skip the next one.
        /// </summary>
        readonly List<ActiveEffect> _active = new List<ActiveEffect>();

        void Awake()
        {
            _car      = GetComponent<ArcadeVehicleController>();
            _boost    = GetComponent<BoostSystem>();
            _progress = GetComponent<RacerProgress>();
            _audio    = GetComponent<VehicleAudio>();
        }

        /// <summary>
        /// Each active effect goes through Remove so its car modifier and nitrous suppression are
        /// undone; only emptying the list would leave them on the car.
        /// </summary>
        public void Clear()
        {
            Held = null;
            for (int i = _active.Count - 1; i >= 0; i--) { Remove(_active[i]); _active.RemoveAt(i); }
            _active.Clear();
            HudScrambled = false;
        }

        /// <summary>
        /// Unlike TryGrant, this overwrites any held item, and the replaced one is dropped without
        /// any event.
        /// </summary>
        public void ForceHold(PowerupDefinition def)
        {
            if (def == null) return;
            Held       = def;
            _heldSince = Time.time;
            OnPickedUp?.Invoke(def);
        }

        public bool TryGrant(PowerupDefinition def)
        {
            if (def == null || Held != null) return false;
            Held       = def;
            _heldSince = Time.time;
            OnPickedUp?.Invoke(def);
            return true;
        }

        void Update()
        {
            float dt = Time.deltaTime;

            for (int i = _active.Count - 1; i >= 0; i--)
            {
                _active[i].remaining -= dt;
                if (_active[i].remaining <= 0f) { Remove(_active[i]); _active.RemoveAt(i); }
            }
            // Recomputed every frame after expiry, so the scramble ends as soon as the last HUD
            // effect runs out.
            HudScrambled = _active.Exists(e => e.hud);

            // Expiry above still runs while controls are locked; only use is blocked.
            if (_car.ControlLocked) return;

            // The player's button wins; the AI hook is only asked when the button is not pressed.
            bool use = _car.Input != null && _car.Input.UsePowerupPressed;

            if (!use && _aiHook?.WantsToUse != null && Held != null)
            {
                use = _aiHook.WantsToUse(Held.isOffensive);
                // Don't let the AI fire anything that can't land in its situation.
                // After a while, use it anyway as long as it is usable at all.
                if (use && PowerupSpecials.Handles(Held.kind) &&
                    !PowerupSpecials.AiSituationFits(Held, this) &&
                    !(Time.time - _heldSince > 12f && PowerupSpecials.CanUse(Held, this))) use = false;
            }

            if (use && Held != null) Use();
        }

        /// <summary>Raised when a use is refused because the power-up can't act right now.</summary>
        public event Action<PowerupDefinition> OnUseRefused;

        // ------------------------------------------------------------------
        public void Use()
        {
            if (Held == null) return;
            var def = Held;

            // e.g. Towing with nobody ahead. The button "does nothing" — so give a
            // small refusal blip instead, and above all do not eat the item.
            if (PowerupSpecials.Handles(def.kind) && !PowerupSpecials.CanUse(def, this))
            {
                OnUseRefused?.Invoke(def);
                _audio?.PlayOneShot(ProceduralAudio.CreateBlip("pw_no", 180f, 0.16f, false), 0.6f * Core.GameSettings.Effects);
                return;
            }

            // Cleared before any effect runs, so an effect that grants a new item is not wiped out
            // afterwards.
            Held = null;
            OnUsed?.Invoke(def);

            if (_progress != null && _progress.isPlayer)
                CameraRig.ChaseCamera.For(_car)?.AddShake(def.isOffensive ? 0.35f : 0.5f);
            _audio?.PlayOneShot(ProceduralAudio.CreateBlip("pw", def.isOffensive ? 320f : 680f, 0.22f), 0.75f * Core.GameSettings.Effects);

            // Bespoke powerups act in the world rather than on the car.
            if (PowerupSpecials.Handles(def.kind))
            {
                PowerupSpecials.Use(def, this);
                return;
            }

            if (def.spawnsHazard) PowerupManager.Instance?.SpawnHazard(def, _car);

            if (def.isOffensive)
            {
                var target = PowerupManager.Instance?.FindTargetAhead(_progress, def.targetRange);
                // With no target in range the offensive item is still spent.
                if (target != null) target.ReceiveEffect(def, this);
            }
            else ReceiveEffect(def, this);
        }

        public void ReceiveEffect(PowerupDefinition def, PowerupSystem source)
        {
            // Cleansing happens before the new effect is added, so a cleanse that is itself
            // offensive is not removed by its own sweep.
            if (def.cleansesDebuffs)
                for (int i = _active.Count - 1; i >= 0; i--)
                    if (_active[i].def.isOffensive) { Remove(_active[i]); _active.RemoveAt(i); }

            var e = new ActiveEffect
            {
                def = def,
                remaining = Mathf.Max(0.05f, def.duration),
                drive = def.driveForceMultiplier, grip = def.gripMultiplier,
                topSpeed = def.topSpeedMultiplier, shove = def.shoveMultiplier,
                boost = def.forceBoost, disabledNos = def.disableNitrous,
                infiniteNos = def.infiniteNitrous, hud = def.scrambleHud
            };

            // The modifier is keyed by the effect record and outlives it by half a second; Remove
            // clears it by the same key when the effect ends.
            _car.SetModifier(e, e.grip, e.drive, e.topSpeed, e.shove, e.remaining + 0.5f);

            if (_boost != null)
            {
                if (e.disabledNos) _boost.Suppressed = true;
                if (e.boost || e.infiniteNos) _boost.Add(BoostSource.Item, 1f, e.remaining, ignoreStackCap: true);
                else if (def.instantNitrous > 0f) _boost.Add(BoostSource.Item, 0.8f, def.instantNitrous / 100f * 2f);
            }

            _active.Add(e);

            // Self-applied offensive effects skip the hit feedback.
            if (def.isOffensive && source != this)
            {
                OnAffected?.Invoke(def);
                if (_progress != null && _progress.isPlayer)
                    CameraRig.ChaseCamera.For(_car)?.AddShake(0.6f);
                _audio?.PlayOneShot(ProceduralAudio.CreateImpact("hit", 0.4f, 90f), 0.8f * Core.GameSettings.Effects);
            }
        }

        void Remove(ActiveEffect e)
        {
            if (_car  != null) _car.ClearModifier(e);
            if (_boost != null && e.disabledNos)
                _boost.Suppressed = _active.Exists(x => x != e && x.disabledNos);
        }

        public IReadOnlyList<string> ActiveLabels()
        {
            var list = new List<string>();
            foreach (var e in _active) list.Add(e.def.displayName);
            return list;
        }

        /// <summary>The effect with the most time left — for HUD timers.</summary>
        public bool TryGetActiveEffect(out PowerupDefinition def, out float remaining, out float total)
        {
            // Total defaults to 1 so a caller dividing remaining by total never divides by zero.
            def = null; remaining = 0f; total = 1f;
            ActiveEffect best = null;
            foreach (var e in _active)
            {
                // Ignore instant effects that only live briefly — the HUD timer is for
                // effects that last.
                if (e.def.duration <= 0.5f) continue;
                if (best == null || e.remaining > best.remaining) best = e;
            }
            if (best == null) return false;
            def       = best.def;
            remaining = best.remaining;
            // Floored so a HUD fill of remaining/total never divides by zero.
            total     = Mathf.Max(0.01f, best.def.duration);
            return true;
        }
    }
}
