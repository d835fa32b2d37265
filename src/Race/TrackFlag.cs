/*
 * Bit flags for track points, stored in a byte; points combine several, tested by bitwise AND.
 */
using System;

namespace MIBENIX.Race
{
    [Flags]
    public enum TrackFlag : byte
    {
        None = 0,
        Gap = 1 << 0,
        Boost = 1 << 1,       // boost pad
        Takeoff = 1 << 2,
        Landing = 1 << 3,
        Tunnel = 1 << 4,
        Merged = 1 << 5,
        NoWallLeft = 1 << 6,
        NoWallRight = 1 << 7
    }
}
