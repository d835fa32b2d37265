using UnityEngine;

namespace MIBENIX.Powerups
{
    /// <summary>
    /// A pickup crate in the world — drive into it and, if the racer holds nothing,
    /// it draws a random power for them and goes dark for a while.
    ///
    ///  - The draw happens ON GRANT (PowerupManager.Draw), and may hand out
    ///    nothing, in which case the crate stays live.
    ///  - The crate's visual and light are separate children, so the visual can
    ///    spin and bob on its own. Bind() hands over visual + light; Update()
    ///    drives the animation and the respawn cooldown.
    /// </summary>
    [RequireComponent(typeof(SphereCollider))]
    public class PowerupPickup : MonoBehaviour
    {
        [SerializeField] float respawnSeconds = 6f;
        [SerializeField] float spinSpeed      = 110f;     // deg/s
        [SerializeField] float bobHeight      = 0.45f;    // m
        [SerializeField] float bobSpeed       = 1.9f;     // rad/s

        Transform _visual;
        Light     _glow;
        float     _cooldown;
        float     _baseY;
        float     _phase;

        // The crate art and its light live on child objects; the pickup grants
        // when a car enters its SPHERE TRIGGER.
        public void Bind(Transform visual, Light glow)
        {
            _visual = visual;
            _glow   = glow;
            _baseY  = visual != null ? visual.localPosition.y : 1f;
            // The phase is in seconds added to Time.time, so each crate starts at a different
            // point on its bob.
            _phase  = Random.value * 10f;      // de-sync a row of crates bobbing in step
        }

        void Awake()
        {
            var s = GetComponent<SphereCollider>();
            s.isTrigger = true;
            // A radius under 0.1 is treated as unset and replaced with a generous 3.2 m trigger.
            if (s.radius < 0.1f) s.radius = 3.2f;

            // Discover the visual + its light when not handed over via Bind (e.g. a
            // crate placed in the scene by hand with children already built).
            if (_visual == null && transform.childCount > 0)
            {
                _visual = transform.GetChild(0);
                // Taking the base height from the child keeps the bob centred on where the art was
                // placed.
                _baseY  = _visual.localPosition.y;
            }
            if (_glow == null) _glow = GetComponentInChildren<Light>();
        }

        void Update()
        {
            if (_cooldown > 0f)
            {
                _cooldown -= Time.deltaTime;
                // The visual and light come back on the frame the cooldown crosses zero.
                if (_cooldown <= 0f) SetActive(true);
            }
            if (_visual == null) return;            // nothing to animate without a visual

            // Spin and bob.
            _visual.Rotate(Vector3.up, spinSpeed * Time.deltaTime, Space.Self);
            var p = _visual.localPosition;
            p.y = _baseY + Mathf.Sin((Time.time + _phase) * bobSpeed) * bobHeight;
            _visual.localPosition = p;
        }

        void OnTriggerEnter(Collider other)
        {
            // While the crate is dark it grants nothing, even though its trigger stays on.
            if (_cooldown > 0f) return;
            var target = other.GetComponentInParent<PowerupSystem>();
            // Racers already holding a power drive through without using up the crate.
            if (target == null || target.HasPowerup) return;
            if (PowerupManager.Instance == null || !PowerupManager.Instance.enabledForRace) return;

            var def = PowerupManager.Instance.Draw(target.GetComponent<MIBENIX.Race.RacerProgress>());
            if (def == null) return;                    // the draw handed out nothing
            // The cooldown starts only after a successful grant; a failed draw or grant leaves the
            // crate live.
            if (!target.TryGrant(def)) return;          // the racer could not take it

            _cooldown = respawnSeconds;
            SetActive(false);
        }

        void SetActive(bool on)
        {
            if (_visual != null) _visual.gameObject.SetActive(on);
            if (_glow   != null) _glow.enabled = on;
        }
    }
}
