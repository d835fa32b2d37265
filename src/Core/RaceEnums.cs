namespace MIBENIX.Core
{
    /// A driver's character: how it picks shortcut forks and how it drives.
    /// One driving model underneath; these only scale its traits.
    public enum AiPersonality
    {
        /// The default middle ground.
        Balanced,
        /// Straight lines, late braking.
        Aggressive,
        /// Clean inside line, holds corners, reads traffic.
        Technical,
        /// Keenest on shortcuts and risky routes.
        RiskTaker
    }

    public enum RacePhase
    {
        PreRace,
        Countdown,
        Racing,
        Finished,
        PostRace
    }

    /// <summary>
    /// RaceAI casts stored per-point surface bytes to this type, so the declared order has to stay
    /// fixed.
    /// </summary>
    public enum SurfaceType
    {
        Asphalt,
        WetAsphalt,
        Concrete,
        Dirt,
        Ice,
        Curb,
        Sand,
        Snow,
        Wood,
        Metal,
        Grass,
        PackedSnow
    }

    public enum DriveLayout
    {
        FrontWheel,
        RearWheel,
        AllWheel
    }

    public enum ControlScheme
    {
        Any,
        Keyboard,
        KeyboardLeft,
        KeyboardRight,
        Gamepad1,
        Gamepad2,
        Phone1,
        Phone2
    }

    public enum CameraMode
    {
        Chase,
        ChaseFar,
        Hood,
        Rear
    }

    public enum Difficulty
    {
        Rookie,
        Normal,
        Pro,
        Insane
    }

    /// Where a boost actually came from.
    public enum BoostSource
    {
        Drift,
        Pad,
        Landing,
        Slipstream,
        Item,
        Start
    }

    /// Coarse time of day for a race.
    public enum TimeOfDay
    {
        Night,
        Dusk,
        Day
    }
}
