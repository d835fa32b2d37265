/*
 * Read-only driving controls, pedals, steering, buttons and air pitch, that a vehicle reads from
 * whatever input source drives it.
 */
using MIBENIX.Core;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MIBENIX.Vehicle
{
    public interface IVehicleInput
    {
        float Throttle { get; }
        float Brake { get; }
        float Steer { get; }
        bool Handbrake { get; }
        bool Nitrous { get; }
        bool UsePowerupPressed { get; }
        bool ResetPressed { get; }
        bool CameraPressed { get; }
        float AirPitch { get; }
    }
}
