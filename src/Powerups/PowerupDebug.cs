/*
 * Attach puts this component on a car's power-up system and reads the launch arguments once: key
 * hooks are on in the editor, in a debug build or with -s60dev, and -s60item fills a script of
 * kinds. Update handles F-key grants, and while a script exists it logs an audit every 5 s and
 * steps the script every 7 s. Every grant goes through Give, which looks the kind up in the
 * manager's pool and forces it into a car's held slot, optionally firing it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MIBENIX.Powerups
{
    /// <summary>
    /// Keyboard and launch-argument hooks for exercising power-ups: F5-F10 give the
    /// local car a specific special pickup, F11 cycles through the whole pool, and
    /// -s60item grants a comma-separated list of kinds on a timer, optionally to
    /// every car (-s60itemall). Without the editor, a debug build, -s60dev or a
    /// script the component removes itself.
    /// </summary>
    public class PowerupDebug : MonoBehaviour
    {
        PowerupSystem _player;
        int _cycleIndex;
        int _scriptIndex;
        float _next = 6f;
        float _audit = 5f;
        readonly List<PowerupDefinition> _cycle = new List<PowerupDefinition>();
        List<PowerupKind> _script;
        bool _keys;
        bool _all;

        public static void Attach(PowerupSystem player)
        {
            if (player == null) return;
            var dbg = player.gameObject.AddComponent<PowerupDebug>();
            dbg._player = player;
            var args = Environment.GetCommandLineArgs();
            dbg._keys = Application.isEditor || Debug.isDebugBuild || Array.IndexOf(args, "-s60dev") >= 0;
            dbg._all = Array.IndexOf(args, "-s60itemall") >= 0;
            int i = Array.IndexOf(args, "-s60item");
            // This needs a following argument. For example, "-s60item LowGravity, badweather"
            // yields two kinds because each name is trimmed and parsed ignoring case; unrecognised
            // names are skipped silently.
            if (i >= 0 && i + 1 < args.Length)
            {
                dbg._script = new List<PowerupKind>();
                foreach (var s in args[i + 1].Split(','))
                    if (Enum.TryParse(s.Trim(), true, out PowerupKind k)) dbg._script.Add(k);
            }
            // With no keys and no script the component has nothing to do and removes itself. A
            // script whose names all failed to parse still keeps it alive, running only the audit.
            if (!dbg._keys && dbg._script == null) Destroy(dbg);
        }

        PowerupDefinition Def(PowerupKind k)
        {
            var pool = PowerupManager.Instance != null ? PowerupManager.Instance.pool : null;
            // Returns the first pool entry of that kind. It gives null when there is no manager,
            // no pool or no match, and Give then does nothing.
            return pool?.Find(p => p != null && p.kind == k);
        }

        void Give(PowerupSystem who, PowerupKind k, bool fire)
        {
            var d = Def(k);
            if (who == null || d == null) return;
            // The power-up is held first and fired only on request, so key grants just fill the
            // slot.
            who.ForceHold(d);
            Debug.Log($"[PWDEBUG] {who.name} given {d.displayName}");
            if (fire) who.Use();
        }

        void Update()
        {
            if (_player == null) return;
            if (_keys)
            {
                var kb = UnityEngine.InputSystem.Keyboard.current;
                if (kb != null)
                {
                    if (kb.f5Key.wasPressedThisFrame) Give(_player, PowerupKind.Repulsor, false);
                    if (kb.f6Key.wasPressedThisFrame) Give(_player, PowerupKind.TrafficJam, false);
                    if (kb.f7Key.wasPressedThisFrame) Give(_player, PowerupKind.LowGravity, false);
                    if (kb.f8Key.wasPressedThisFrame) Give(_player, PowerupKind.RoadWorks, false);
                    if (kb.f9Key.wasPressedThisFrame) Give(_player, PowerupKind.TowCable, false);
                    if (kb.f10Key.wasPressedThisFrame) Give(_player, PowerupKind.BadWeather, false);
                    if (kb.f11Key.wasPressedThisFrame && PowerupManager.Instance != null)
                    {
                        var pool = PowerupManager.Instance.pool;
                        if (pool.Count > 0)
                        {
                            // The index advances before use, so the first F11 press gives pool[1].
                            // With three entries, presses go 1, 2, 0, 1.
                            _cycleIndex = (_cycleIndex + 1) % pool.Count;
                            _player.ForceHold(pool[_cycleIndex]);
                        }
                    }
                }
            }
            // The audit runs only in scripted sessions, every 5 s from the 5 s mark after the
            // level loads.
            if (_script != null && Time.timeSinceLevelLoad > _audit)
            {
                _audit = Time.timeSinceLevelLoad + 5f;
                Debug.Log($"[PWAUDIT] t={Time.timeSinceLevelLoad:0} traffic={FindObjectsByType<TrafficCar>(FindObjectsSortMode.None).Length} " +
                    $"roadworks={FindObjectsByType<TimedCleanup>(FindObjectsSortMode.None).Length} tows={FindObjectsByType<TowCable>(FindObjectsSortMode.None).Length} " +
                    $"gravity={MIBENIX.Vehicle.ArcadeVehicleController.GravityScale:0.00} weather={(GlobalChaos.WeatherActive ? GlobalChaos.WeatherName : "-")} " +
                    $"fog={RenderSettings.fogDensity:0.0000}");
            }
            // The first scripted grant comes after 6 s, then one every 7 s. The index wraps, so a
            // script of [A, B] plays A, B, A, B.
            if (_script != null && _script.Count > 0 && Time.timeSinceLevelLoad > _next)
            {
                _next = Time.timeSinceLevelLoad + 7f;
                var k = _script[_scriptIndex++ % _script.Count];
                if (_all)
                {
                    var cars = FindObjectsByType<PowerupSystem>(FindObjectsSortMode.None);
                    // With -s60itemall every power-up system gets the kind. The local player
                    // always fires it; other cars fire on a 35% roll and otherwise just hold it.
                    for (int i = 0; i < cars.Length; i++)
                        Give(cars[i], k, UnityEngine.Random.value < 0.35f
                            || cars[i] == _player);
                }
                else Give(_player, k, true);
            }
        }
    }
}
