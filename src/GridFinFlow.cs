using UnityEngine;

namespace FENVAVAN.StarCraft {
	/// <summary>
	/// A plain value record of one fin module's airflow; angles here are radians, unlike the arms'
	/// degrees.
	/// </summary>
	public struct GridFinFlow {
		/// <summary>Body-relative velocity scalar, in metres per second.</summary>
		public double speed;
		/// <summary>Freestream Mach number.</summary>
		public double mach;
		/// <summary>Dynamic pressure, in pascals.</summary>
		public double q;
		/// <summary>Angle between the freestream and the lattice's lift axis, in radians.</summary>
		public double flowAngle;
		/// <summary>Normal force coefficient.</summary>
		public double cn;
		/// <summary>Axial force coefficient.</summary>
		public double ca;
		/// <summary>Aerodynamic force on this fin module.</summary>
		public GV force;
	}
}
