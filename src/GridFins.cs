/*
 * Computes the aerodynamic force on a grid fin from the airflow vector and three fin axes, using a
 * small double-precision vector type. Force projects the normalised airflow onto the axes to get
 * the flow angle, takes normal and axial coefficients each scaled by Mach through Interp's
 * piecewise-linear tables, and multiplies by dynamic pressure and area.
 */
using System;
using UnityEngine;

namespace FENVAVAN.StarCraft
{
    /// <summary>Plain double-precision 3-vector.</summary>
    public struct GV
    {
        public double x;
        public double y;
        public double z;

        public GV(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static GV operator +(GV a, GV b) => new GV(a.x + b.x, a.y + b.y, a.z + b.z);
        public static GV operator -(GV a, GV b) => new GV(a.x - b.x, a.y - b.y, a.z - b.z);
        public static GV operator -(GV a) => new GV(-a.x, -a.y, -a.z);
        public static GV operator *(GV a, double k) => new GV(a.x * k, a.y * k, a.z * k);
        public static GV operator *(double k, GV a) => new GV(a.x * k, a.y * k, a.z * k);

        public static double Dot(GV a, GV b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static GV Cross(GV a, GV b) =>
            new GV(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        public double Length => Math.Sqrt(x * x + y * y + z * z);

        public static readonly GV Zero = new GV(0.0, 0.0, 0.0);
    }

    // =================================================================
    // Grid fin aero law: normal and axial coefficients keyed by Mach.
    // =================================================================
    public sealed class GridFinAero
    {
        /// <summary>
        /// Piecewise-linear lookup clamped at both ends: below xs[0] gives ys[0], and past the last
        /// key gives the last value. A null or empty table gives 1.0, so the multiplier has no
        /// effect. With the default Mach keys, x = 0.7 lies between 0.6 and 0.85, so u = 0.4 and
        /// the slope table gives 1.0 + (0.8 − 1.0)·0.4 = 0.92.
        /// </summary>
        public static double Interp(double[] xs, double[] ys, double x)
        {
            if (xs == null || ys == null || xs.Length == 0) return 1.0;
            if (x <= xs[0]) return ys[0];
            for (int i = 1; i < xs.Length; i++)
            {
                if (x <= xs[i])
                {
                    double u = (x - xs[i - 1]) / (xs[i] - xs[i - 1]);
                    return ys[i - 1] + (ys[i] - ys[i - 1]) * u;
                }
            }
            return ys[ys.Length - 1];
        }

        /// <summary>
        /// Normal coefficient for flow angle a in radians: zero at a = 0, and at 90° the sin·cos
        /// term vanishes, leaving crossflowCd.
        /// </summary>
        public double NormalCoeff(double a, double mach)
        {
            double s = Math.Sin(a), c = Math.Cos(a);
            double cnSlope = slope * Interp(machKeys, slopeKeys, mach);
            return cnSlope * s * c + crossflowCd * s * Math.Abs(s);   // linear term plus crossflow drag
        }

        public GridFinFlow Force(GV air, GV s, GV d, GV c, double rho, double soundSpeed)
        {
            var o = new GridFinFlow();
            double speed = air.Length;
            o.speed = speed;
            // Below 0.5 m/s or with no air density, only speed is filled in and the force is left
            // unset.
            if (speed < 0.5 || rho <= 0.0) return o;

            GV f = air * (1.0 / speed);
            double fd = GV.Dot(f, d), fc = GV.Dot(f, c), fs = GV.Dot(f, s);
            double ccrf = Math.Sqrt(fc * fc + fs * fs);
            double a = Math.Atan2(ccrf, Math.Abs(fd));                 // angle between fin axis and airflow
            o.flowAngle = a;
            o.mach = soundSpeed > 1.0 ? speed / soundSpeed : 0.0;
            o.q = 0.5 * rho * speed * speed;

            o.cn = NormalCoeff(a, o.mach);
            // The axial coefficient falls with cos a; at Mach 1.0 the table makes it 0.45·2.4 =
            // 1.08 along the axis.
            o.ca = axialCd * Interp(machKeys, axialKeys, o.mach) * Math.Cos(a);

            // The normal force points along the normalised crossflow part of the airflow in the
            // c–s plane; with flow exactly along d it is zero.
            GV crossflow = ccrf > 1e-9 ? (c * fc + s * fs) * (1.0 / ccrf) : GV.Zero;
            // Because a uses |fd|, only the sign of fd decides which way along d the axial force
            // points.
            GV dragAxis = fd >= 0.0 ? d : -d;
            o.force = (crossflow * o.cn + dragAxis * o.ca) * (o.q * area);
            return o;
        }

        public double area = 3.0;
        public double slope = 2.4;
        public double crossflowCd = 1.1;
        public double axialCd = 0.45;
        public double[] machKeys = { 0.0, 0.6, 0.85, 1.0, 1.3, 2.0, 3.0, 5.0 };
        public double[] slopeKeys = { 1.0, 1.0, 0.8, 0.6, 0.72, 0.85, 0.75, 0.6 };
        public double[] axialKeys = { 1.0, 1.05, 1.7, 2.4, 1.9, 1.4, 1.1, 0.9 };
    }
}
