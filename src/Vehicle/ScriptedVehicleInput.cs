namespace MIBENIX.Vehicle
{
	///
	/// A driver that is told what to do instead of reading a device. The "Pressed" buttons
	/// report true once and then reset themselves.
	///
	public sealed class ScriptedVehicleInput : IVehicleInput
	{
		public float throttle;
		public float brake;
		public float steer;
		public float airPitch;
		public bool handbrake;
		public bool nitrous;

		public float Throttle => throttle;
		public float Brake => brake;
		public float Steer => steer;
		public bool Handbrake => handbrake;
		public bool Nitrous => nitrous;
		public float AirPitch => airPitch;

		public bool usePowerup;
		public bool reset;
		public bool camera;

		/// <summary>
		/// Reading clears the flag, so anything that reads it, including a debugger or a second
		/// caller, consumes the press.
		/// </summary>
		public bool UsePowerupPressed { get { bool r = usePowerup; usePowerup = false; return r; } }
		public bool ResetPressed { get { bool r = reset; reset = false; return r; } }
		public bool CameraPressed { get { bool r = camera; camera = false; return r; } }

		/// <summary>
		/// Drops held axes and any press that has not yet been read.
		/// </summary>
		public void Clear()
		{
			throttle = brake = steer = airPitch = 0f;
			handbrake = nitrous = usePowerup = reset = camera = false;
		}
	}
}
