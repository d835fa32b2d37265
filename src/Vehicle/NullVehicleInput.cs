using UnityEngine;

namespace MIBENIX.Vehicle
{
	///
	/// A do-nothing input: every axis reads zero and no button is ever pressed.
	///
	/// Related:
	/// MIBENIX.Vehicle.IVehicleInput - the contract it implements.
	///
	public sealed class NullVehicleInput : IVehicleInput
	{
		/// <summary>
		/// This type holds no state, so a single shared instance serves every caller.
		/// </summary>
		public static readonly NullVehicleInput Instance = new NullVehicleInput();

		/// <summary>
		/// Reports no input at all, so a car using it does not drive itself and never fires a
		/// button.
		/// </summary>
		public float Throttle => 0f;
		public float Brake => 0f;
		public float Steer => 0f;
		public bool Handbrake => false;
		public bool Nitrous => false;
		public bool UsePowerupPressed => false;
		public bool ResetPressed => false;
		public bool CameraPressed => false;
		public float AirPitch => 0f;
	}
}
