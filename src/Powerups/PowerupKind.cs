/*
 * Lists the power-up kinds as integer enum values.
 */
using UnityEngine;

namespace MIBENIX.Powerups
{
    public enum PowerupKind
    {
        TurboBrick = 0,
        BlackIce = 1,
        /// <summary>
        /// Skips 2; later members count on from 3, SwedishSteel being 4.
        /// </summary>
        CheckEngine = 3,
        SwedishSteel,
        AllWheelDrive,
        ZipTie,
        Moose,
        FiveCylinder,
        Repulsor,
        TrafficJam,
        LowGravity,
        RoadWorks,
        TowCable,
        BadWeather
    }
}
