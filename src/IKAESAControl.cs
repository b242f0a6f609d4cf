using UnityEngine;

namespace FENVAVAN.StarCraft {
	/// <summary>
	/// Common surface for parts in the mod that can be commanded.
	/// </summary>
	public interface IKAESAControl {
		/// <summary>Whether the command input actually moves the part right now.</summary>
		bool FenvavanActive { get; }

		/// <summary>
		/// The torque this part can produce, given the centre of mass and a
		/// reference transform.
		/// </summary>
		Vector3 UnitTorque(Vector3 com, Transform rt);

		/// <summary>
		/// The positive and negative torques separately.
		/// </summary>
		void GetPotentialTorque(out Vector3 pos, out Vector3 neg);
	}
}
