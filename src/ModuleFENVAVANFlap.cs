/*
 * Steers a vessel's stabilizer flaps and any other IKAESAControl modules on it as one array. Each
 * tick every flap collects the array and asks each member for the torque a full command gives
 * about the centre of mass. The allocator then solves a regularised least-squares problem for each
 * member's share of a pitch, roll or yaw demand. The flap turns its share of the pilot's input
 * into a fold target and slews toward it. A Harmony prefix makes
 * ModuleControlSurface.GetPotentialTorque report the array's estimate for these modules.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace FENVAVAN.StarCraft
{
    /// <summary>Allocates a ModuleControlSurface-contract control (body pitch/roll/yaw) across N FENVAVAN actuators.</summary>
    public static class FENVAVANControlAllocator
    {
        /// <summary>
        /// The list is cleared first, so a reused list holds only modules on the vessel's current
        /// parts, in part then module order.
        /// </summary>
        public static void Collect(Vessel vessel, List<IKAESAControl> list)
        {
            list.Clear();
            for (int p = 0; p < vessel.parts.Count; p++)
            {
                Part part = vessel.parts[p];
                for (int m = 0; m < part.Modules.Count; m++)
                    if (part.Modules[m] is IKAESAControl c) list.Add(c);
            }
        }

        /// <summary>How many actuators are steering this tick.</summary>
        public static int ActiveCount(List<IKAESAControl> list)
        {
            int n = 0;
            for (int i = 0; i < list.Count; i++) if (list[i].FenvavanActive) n++;
            return n;
        }

        /// <summary>Per-unit gains (gp,gr,gy) that spread commanded (pitch,roll,yaw) across the whole FENVAVAN array.</summary>
        public static bool Allocate(Vessel vessel, List<IKAESAControl> list, IKAESAControl self, out float gp, out float gr, out float gy, out Vector3 full)
        {
            // All outputs are zeroed first, so every false return leaves zero gains and zero
            // authority.
            gp = gr = gy = 0f;
            full = Vector3.zero;
            if (vessel == null || vessel.ReferenceTransform == null) return false;
            int n = list.Count;
            int idx = list.IndexOf(self);
            if (n == 0 || idx < 0) return false;
            Vector3 com = vessel.CurrentCoM;
            Transform rt = vessel.ReferenceTransform;
            Vector3[] unit = new Vector3[n];
            // a00 through a22 accumulate the symmetric matrix A = Σ u uᵀ of the unit torques;
            // inactive members give zero vectors and add nothing.
            float a00 = 0f, a01 = 0f, a02 = 0f, a11 = 0f, a12 = 0f, a22 = 0f;
            for (int i = 0; i < n; i++)
            {
                unit[i] = list[i].UnitTorque(com, rt);
                Vector3 u = unit[i];
                a00 += u.x * u.x; a01 += u.x * u.y; a02 += u.x * u.z;
                a11 += u.y * u.y; a12 += u.y * u.z; a22 += u.z * u.z;
            }
            float scale = a00 + a11 + a22;
            if (scale < 1e-9f) return false;                           // no authority in the active modes
            // A small multiple of the mean diagonal is added, so an array whose torques all lie in
            // one plane still gives an invertible matrix instead of failing the determinant check.
            float reg = 1e-3f * scale / 3f + 1e-9f;
            a00 += reg; a11 += reg; a22 += reg;
            // These are the cofactors of A; since A is symmetric they form its adjugate, and
            // dividing by the first-row determinant gives the rows of A⁻¹.
            float c00 = a11 * a22 - a12 * a12, c01 = a02 * a12 - a01 * a22, c02 = a01 * a12 - a02 * a11;
            float c11 = a00 * a22 - a02 * a02, c12 = a01 * a02 - a00 * a12, c22 = a00 * a11 - a01 * a01;
            float det = a00 * c00 + a01 * c01 + a02 * c02;
            if (Mathf.Abs(det) < 1e-20f) return false;
            Vector3[] cinv = { new Vector3(c00, c01, c02) / det,
                               new Vector3(c01, c11, c12) / det,
                               new Vector3(c02, c12, c22) / det };
            float[] g = new float[3];
            for (int k = 0; k < 3; k++)
            {
                float largestShare = 0f, dot = 0f;
                Vector3 total = Vector3.zero;
                for (int j = 0; j < n; j++)
                {
                    // dp is flap j's least-squares share of a unit torque on axis k.
                    float dp = Vector3.Dot(unit[j], cinv[k]);
                    largestShare = Mathf.Max(largestShare, Mathf.Abs(dp));
                    if (j == idx) dot = dp;
                    total += unit[j] * dp;
                }
                if (largestShare < 1e-12f) continue;                   // channel without torque authority
                // Dividing by the busiest member puts that member at ±1 and the others in
                // proportion, so gains stay within ±1. With negligible regularisation and two
                // flaps with pitch torques 2 and 1, A = 5, the shares are 0.4 and 0.2, the gains
                // are 1 and 0.5, and full comes to 2·1 + 1·0.5 = 2.5.
                g[k] = dot / largestShare;
                // The sum of u·(A⁻¹u)_k over all flaps lies close to the k axis, so full[k] comes
                // to about 1/largestShare: the torque on that axis when the busiest flap is at
                // full command.
                total /= largestShare;
                full[k] = Mathf.Abs(total[k]);                         // |axis| actually achieved on this axis
            }
            gp = g[0]; gr = g[1]; gy = g[2];
            return true;
        }
        /// <summary>
        /// Turns pitch, roll and yaw input into this member's command by subtracting each channel
        /// times its gain, then clamping to ±1. Ignored channels add nothing. Each call re-runs the
        /// whole allocation over the array.
        /// </summary>
        public static float Command(Vessel vessel, List<IKAESAControl> list, IKAESAControl self,
            bool ignorePitch, bool ignoreRoll, bool ignoreYaw)
        {
            if (!Allocate(vessel, list, self, out float gp, out float gr, out float gy, out _)) return 0f;
            FlightCtrlState cs = vessel.ctrlState;
            float raw = 0f;
            if (!ignorePitch) raw -= cs.pitch * gp;
            if (!ignoreRoll) raw -= cs.roll * gr;
            if (!ignoreYaw) raw -= cs.yaw * gy;
            return Mathf.Clamp(raw, -1f, 1f);
        }

        /// <summary>Torque the array can deliver at dynamic pressure q, shared out over its active members.</summary>
        public static void PotentialTorque(Vessel vessel, List<IKAESAControl> list, IKAESAControl self, double qkPa,
            float plateCn, float authorityLimiter, bool ignorePitch, bool ignoreRoll, bool ignoreYaw,
            out Vector3 pos, out Vector3 neg)
        {
            pos = neg = Vector3.zero;
            if (qkPa <= 0d) return;
            if (!Allocate(vessel, list, self, out float gp, out float gr, out float gy, out Vector3 full)) return;
            int n = ActiveCount(list);
            if (n == 0) return;
            // Half of q times the plate coefficient, scaled by the limiter percentage and split
            // evenly over the active members. For q = 10 kPa, plateCn 1.2, limiter 100 and 4
            // members this gives 10·1.2·0.5·1/4 = 1.5.
            float peak = (float)(qkPa * plateCn) * 0.5f * Mathf.Abs(authorityLimiter) * 0.01f / n;
            Vector3 torque = new Vector3(ignorePitch ? 0f : full.x * peak, ignoreRoll ? 0f : full.y * peak, ignoreYaw ? 0f : full.z * peak);
            pos = neg = torque;
        }
    }

    /// <summary>
    /// Routes the stock ModuleControlSurface.GetPotentialTorque to the FENVAVAN controls' own implementation.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class FENVAVANFlapTorquePatch : MonoBehaviour
    {
        /// <summary>
        /// Runs once at startup. The stock method is found by its exact signature with two by-ref
        /// Vector3 parameters. Any failure in the lookup or the patching is caught and logged, so
        /// loading continues with the stock method.
        /// </summary>
        void Awake()
        {
            try
            {
                var orig = typeof(ModuleControlSurface).GetMethod("GetPotentialTorque",
                    BindingFlags.Public | BindingFlags.Instance,
                    null, new[] { typeof(Vector3).MakeByRefType(), typeof(Vector3).MakeByRefType() }, null);
                var pre = typeof(FENVAVANFlapTorquePatch).GetMethod(nameof(Prefix), BindingFlags.Static | BindingFlags.Public);
                new Harmony("fenvavan.starcraft.flaptorque").Patch(orig, prefix: new HarmonyMethod(pre));
            }
            catch (Exception e) { Debug.LogError("[FENVAVAN] flap torque patch not applied (MechJeb will see the stock value): " + e.Message); }
        }
        public static bool Prefix(ModuleControlSurface __instance, ref Vector3 pos, ref Vector3 neg)
        {
            if (!(__instance is IKAESAControl a)) return true;            // every other part keeps stock behaviour
            a.GetPotentialTorque(out pos, out neg);
            // Returning false skips the stock method, so pos and neg keep the values the module
            // set.
            return false;
        }
    }

    /// <summary>
    /// FENVAVAN stabilizer flap: a hinged plate that is a ModuleControlSurface, steered as part of the
    /// array through FENVAVANControlAllocator.
    /// </summary>
    public class ModuleFENVAVANFlap : ModuleControlSurface, ITorqueProvider, IKAESAControl
    {
        const string GRP = "fenvavanFlap", GRP_NAME = "Starship flap";
        const float M2_PER_LIFT_UNIT = 3.52f;
        /// <summary>
        /// Model transform used as the hinge; without it the flap never counts as active.
        /// </summary>
        [KSPField] public string pivotTransformName = "flapPivot";
        [KSPField] public float maxFold = 90f;
        [KSPField] public float foldSign = -1f;
        /// <summary>
        /// Point in the control surface's local space where the plate force is taken to act when
        /// computing torque.
        /// </summary>
        [KSPField] public Vector3 copOffset = new Vector3(0f, 0.93f, 0f);
        [KSPField] public float plateCn = 1.2f;
        [KSPField(guiActive = true, guiName = "Flap angle", guiUnits = "°", guiFormat = "F0", groupName = GRP, groupDisplayName = GRP_NAME)] public float currentFold;
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Rest angle", guiUnits = "°",
            groupName = GRP, groupDisplayName = GRP_NAME), UI_FloatRange(minValue = 0f, maxValue = 90f, stepIncrement = 1f, scene = UI_Scene.All)]
        public float restFold = 39f;
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Flap mode", groupName = GRP, groupDisplayName = GRP_NAME),
         UI_ChooseOption(options = new[] { "Control", "Retracted", "Extended" }, scene = UI_Scene.All)]
        public string flapMode = "Control";
        [KSPField(guiActive = true, guiName = "Flap command", guiFormat = "F2", groupName = GRP, groupDisplayName = GRP_NAME)]
        public float flapCommand;
        Transform pivot;
        float fold = -1f;                         // plate angle now; KSP's deflection follows each tick
        readonly List<IKAESAControl> controls = new List<IKAESAControl>();   // array members, rebuilt when the vessel or its part count changes
        int controlsPartCount = -1;
        Vessel controlsVessel;

        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            pivot = part.FindModelTransform(pivotTransformName);
            if (pivot != null) baseTransform = pivot;                            // borrowed hinge
            else Debug.LogWarning("[FENVAVAN] ModuleFENVAVANFlap: no '" + pivotTransformName + "' in " + part.partInfo.name);
            // The rest-angle sliders in both scenes are capped at maxFold, and the saved value is
            // clamped to match the range Target uses.
            if (Fields[nameof(restFold)].uiControlEditor is UI_FloatRange er) er.maxValue = maxFold;
            if (Fields[nameof(restFold)].uiControlFlight is UI_FloatRange fr) fr.maxValue = maxFold;
            restFold = Mathf.Clamp(restFold, 0f, maxFold);
            // The plate starts at its uncommanded target: the rest angle in Control mode, fully
            // folded when retracted, flat when extended.
            fold = Target(0f);
            Show();
        }

        /// <summary>
        /// Fold angle for a command in [−1, 1]. The two override modes give fixed ends. Otherwise
        /// the result is the rest angle minus the command times the usable range, clamped to [0,
        /// maxFold]. With restFold 39, a 20° range and limiter 100, a command of 1 gives 19° and −1
        /// gives 59°.
        /// </summary>
        float Target(float cmd)
        {
            if (flapMode == "Retracted") return maxFold;
            if (flapMode == "Extended") return 0f;
            return Mathf.Clamp(restFold - cmd * Mathf.Abs(ctrlSurfaceRange) * authorityLimiter * 0.01f, 0f, maxFold);
        }

        void Show()
        {
            deflection = foldSign * fold;                              // signed, in this class's convention
            currentFold = fold;                                        // the unsigned angle, for the HUD
            if (ctrlSurface != null)
            {
                ctrlSurface.localRotation = Quaternion.AngleAxis(deflection, Vector3.right) * neutral;
            }
        }

        /// <summary>
        /// Each physics tick the array command is recomputed and fold is seeded if it still holds
        /// its −1 sentinel. The plate then slews toward the target at no less than 1°/s; with
        /// actuatorSpeed 30 and a 0.02 s step it moves 0.6° per tick.
        /// </summary>
        protected override void CtrlSurfaceUpdate(Vector3 vel)
        {
            flapCommand = FenvavanActive && vessel != null ? FENVAVANControlAllocator.Command(vessel, Controls(), this, ignorePitch, ignoreRoll, ignoreYaw) : 0f;
            action = flapCommand * ctrlSurfaceRange * authorityLimiter * 0.01f;
            if (fold < 0f) fold = Target(0f);
            fold = Mathf.MoveTowards(fold, Target(flapCommand), Mathf.Max(actuatorSpeed, 1f) * TimeWarp.fixedDeltaTime);
            Show();
        }

        protected override void CtrlSurfaceEditorUpdate(Vector3 CoM)
        {
            flapCommand = 0f;
            action = 0f;
            // The editor has no command, so the plate eases back to its uncommanded target using
            // frame time rather than the physics step.
            fold = Mathf.MoveTowards(fold < 0f ? Target(0f) : fold, Target(0f), Mathf.Max(actuatorSpeed, 1f) * Time.deltaTime);
            Show();
        }

        /// <summary>
        /// Only flaps in Control mode, with both transforms found and exposed to the airstream, are
        /// counted. Any other flap gives zero unit torque.
        /// </summary>
        public bool FenvavanActive => flapMode == "Control" && pivot != null && ctrlSurface != null && part != null && !part.ShieldedFromAirstream;

        List<IKAESAControl> Controls()
        {
            // An empty list also forces a collection, so an empty array is re-collected on every
            // call.
            if (vessel != controlsVessel || vessel.parts.Count != controlsPartCount || controls.Count == 0)
            {
                FENVAVANControlAllocator.Collect(vessel, controls);
                controlsPartCount = vessel.parts.Count; controlsVessel = vessel;
            }
            return controls;
        }

        /// <summary>
        /// Push on the plate at a given fold: the normal rotated by the fold in the n0–o plane,
        /// scaled by cos of the fold. It is −n0 at 0° and zero at 90°.
        /// </summary>
        static Vector3 PlatePush(float foldDeg, Vector3 n0, Vector3 o)
        {
            float t = foldDeg * Mathf.Deg2Rad;
            float c = Mathf.Cos(t);
            return -(n0 * c + o * Mathf.Sin(t)) * c;
        }

        public Vector3 UnitTorque(Vector3 com, Transform rt)
        {
            if (!FenvavanActive) return Vector3.zero;
            Vector3 hinge = pivot.forward, o = pivot.up;
            float flowSign = 1f;                                      // flips with the airflow direction along the hinge axis
            if (part.Rigidbody != null)
            {
                // Airflow sense uses the plate's point velocity plus Krakensbane's frame velocity.
                // Below 1 m/s, or with flow within 0.05 of perpendicular to the hinge, the sign
                // stays +1.
                Vector3 vRel = part.Rigidbody.GetPointVelocity(ctrlSurface.position) + Krakensbane.GetFrameVelocityV3f();
                if (vRel.sqrMagnitude > 1f)
                {
                    float v = Vector3.Dot(vRel.normalized, hinge);
                    if (Mathf.Abs(v) > 0.05f) flowSign = Mathf.Sign(v);
                }
            }
            float range = Mathf.Abs(ctrlSurfaceRange) * authorityLimiter * 0.01f;
            // lo and hi are the fold angles at full command each way, clamped like Target; with
            // restFold 80 and a 20° range, hi clamps to 90.
            float lo = Mathf.Clamp(restFold - range, 0f, maxFold);
            float hi = Mathf.Clamp(restFold + range, 0f, maxFold);
            // Force change across the whole swing, so a zero range gives zero force.
            Vector3 force = flowSign * (PlatePush(lo, hinge, o) - PlatePush(hi, hinge, o)) * (deflectionLiftCoeff * M2_PER_LIFT_UNIT * plateCn);
            Vector3 r = ctrlSurface.TransformPoint(copOffset) - com;
            // Torque is the lever arm from the centre of mass to the offset point crossed with
            // that force, expressed in the reference transform's axes. Its x, y and z feed the
            // allocator's pitch, roll and yaw channels.
            return rt.InverseTransformDirection(Vector3.Cross(r, force));
        }

        /// <summary>
        /// Reached through the Harmony prefix: q·0.5 split over the active members, times each
        /// axis's full, with ignored axes zeroed and nothing reported outside flight.
        /// </summary>
        public void GetPotentialTorque(out Vector3 pos, out Vector3 neg)
        {
            pos = neg = Vector3.zero;
            if (!HighLogic.LoadedSceneIsFlight || vessel == null || !FenvavanActive) return;
            var list = Controls();
            if (!FENVAVANControlAllocator.Allocate(vessel, list, this, out float gp, out float gr, out float gy, out Vector3 full)) return;
            int n = FENVAVANControlAllocator.ActiveCount(list);
            if (n == 0) return;                                       // no array authority in these modes
            float peak = (float)part.dynamicPressurekPa * 0.5f / n;
            pos = neg = new Vector3(ignorePitch ? 0f : full.x * peak, ignoreRoll ? 0f : full.y * peak, ignoreYaw ? 0f : full.z * peak);
        }

        [KSPAction("Flaps: retract")] public void FenvavanRetract(KSPActionParam p) => flapMode = "Retracted";
        [KSPAction("Flaps: extend")] public void FenvavanExtend(KSPActionParam p) => flapMode = "Extended";
        [KSPAction("Flaps: control")] public void FenvavanControl(KSPActionParam p) => flapMode = "Control";
        /// <summary>
        /// Toggling from Retracted returns to Control; toggling from either other mode retracts.
        /// </summary>
        [KSPAction("Flaps: toggle retract")] public void FenvavanToggleRetract(KSPActionParam p) => flapMode = flapMode == "Retracted" ? "Control" : "Retracted";
        public override string GetModuleDisplayName() => "Starship Flap";
        public override string GetInfo() =>
            "Starship flap: 0° (out) to " + maxFold.ToString("F0") + "° (folded), rest angle " + restFold.ToString("F0")
            + "°, ±" + Mathf.Abs(ctrlSurfaceRange).ToString("F0")
            + "° of steering around it, shared with the other flaps and the grid fins.\n\n"
            + base.GetInfo();
    }
}
