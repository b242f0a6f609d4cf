using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace FENVAVAN.StarCraft
{
    // Lattice fin - models the grid as a plate carried on a pivot, with the lattice
    // aerodynamics of GridFinAero. Because the cells pass air both ways, the fin keeps biting
    // when the craft falls engines first.
    //
    // Control goes through FENVAVANControlAllocator: the fleet of control surfaces on the craft
    // shares the command, and the fin turns its share into a deflection whose force is applied
    // at the lattice's CoP, scaled by the flow through the cells and the chosen authority.
    public class ModuleFENVAVANGridFin : PartModule, ITorqueProvider, ILiftProvider, IKAESAControl
    {
        const string GRP = "fenvavanGridFin";
        const string GRP_NAME = "Grid fin";

        // ---- shape: all in part units --------------------------------------------------------

        // Transform names; override them in the part config for a model with different ones
        [KSPField] public string pivotTransformName = "finPivot";
        [KSPField] public string finTransformName = "fin";
        [KSPField] public Vector3 copOffset = new Vector3(1.21f, -0.05f, 0f);  // lattice CoP, fin space

        // Deflection limit in degrees and how fast the actuator turns the lattice, deg/s
        [KSPField] public float maxDeflection = 30f;
        [KSPField] public float servoRate = 30f;
        [KSPField] public float servoLag = 0.08f;          // s

        // Lattice aerodynamics inputs (see GridFinAero).
        [KSPField] public float refArea = 3f;              // reference area, m²
        [KSPField] public float normalSlope = 2.4f;
        [KSPField] public float crossflowCd = 1.1f;
        [KSPField] public float axialCd = 0.45f;

        // ---- control: set on the fly, saved with the vessel -----------------------------------

        // "Control" moves with the craft's control logic, "Locked" holds at 0°.
        // How much of MaxDeflection the command maps to, %.
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Fin mode", groupName = GRP, groupDisplayName = GRP_NAME), UI_ChooseOption(options = new[] { "Control", "Locked" }, scene = UI_Scene.All)]
        public string finMode = "Control";
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Fin authority", guiUnits = "%", groupName = GRP, groupDisplayName = GRP_NAME), UI_FloatRange(minValue = 0f, maxValue = 100f, stepIncrement = 5.0f, scene = UI_Scene.All)]
        public float finAuthority = 100f;
        // Which axes this fin answers; off leaves that axis to the rest of the craft's controls
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Fin pitch", groupName = GRP, groupDisplayName = GRP_NAME), UI_Toggle(enabledText = "On", disabledText = "Off", scene = UI_Scene.All)]
        public bool usePitch = true;
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Fin yaw", groupName = GRP, groupDisplayName = GRP_NAME), UI_Toggle(enabledText = "On", disabledText = "Off", scene = UI_Scene.All)]
        public bool useYaw = true;
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Fin roll", groupName = GRP, groupDisplayName = GRP_NAME), UI_Toggle(enabledText = "On", disabledText = "Off", scene = UI_Scene.All)]
        public bool useRoll = true;

        // Angle for checking it in the editor and readouts while flying
        [KSPField(guiActive = false, guiActiveEditor = true, guiName = "Test deflection", guiUnits = "°", groupName = GRP, groupDisplayName = GRP_NAME), UI_FloatRange(minValue = -30f, maxValue = 30f, stepIncrement = 1f, scene = UI_Scene.Editor)]
        public float editorTest;
        [KSPField(guiActive = true, guiName = "Fin angle", guiUnits = "°", guiFormat = "F1", groupName = GRP, groupDisplayName = GRP_NAME)]
        public float shownAngle;
        [KSPField(guiActive = true, guiName = "Fin command", guiFormat = "F2", groupName = GRP, groupDisplayName = GRP_NAME)]
        public float shownCommand;
        [KSPField(guiActive = true, guiName = "Flow through cells", guiUnits = "°", guiFormat = "F1", groupName = GRP, groupDisplayName = GRP_NAME)]
        public float shownFlow;
        [KSPField(guiActive = true, guiName = "Fin force", guiUnits = " kN", guiFormat = "F1", groupName = GRP, groupDisplayName = GRP_NAME)]
        public float shownForce;

        // ---- state ----------------------------------------------------------------------------

        Transform pivot;                   // rotates about its local X (radial axis)
        Transform fin;
        GridFinAero aero;
        Quaternion finRest = Quaternion.identity;
        Vector3 finRestPos = Vector3.zero;
        float angle, lagged;

        // Control surfaces and fins on the craft, rebuilt when the part count changes
        // (see FENVAVANControlAllocator)
        readonly List<IKAESAControl> controls = new List<IKAESAControl>();
        /// <summary>
        /// -1 never equals a real part count, so the first Controls() call always collects.
        /// </summary>
        int controlsPartCount = -1;

        public override void OnStart(StartState state)
        {
            pivot = part.FindModelTransform(pivotTransformName);
            fin   = part.FindModelTransform(finTransformName);
            if (pivot == null || fin == null) Debug.LogWarning($"[FENVAVAN] ModuleFENVAVANGridFin: transforms '{pivotTransformName}' / '{finTransformName}' missing in {part.partInfo.name}");
            else
            {
                // Rest pose recorded once. Turn and CopAt build every deflection on it.
                finRest    = fin.localRotation;
                finRestPos = fin.localPosition;
            }
            BuildAero();
            var f = Fields["editorTest"].uiControlEditor as UI_FloatRange;
            if (f != null)
            {
                // The editor slider follows the configured travel rather than the fixed ±30 in the
                // attribute.
                f.minValue = -maxDeflection;
                f.maxValue = maxDeflection;
            }
            angle = lagged = 0f;
            Turn(0f);
        }

        // The aero model is built from this module's fields; an optional MACH_EFFECTS table in
        // the module's own config node gives {key = Mach slope axial} points
        void BuildAero()
        {
            aero = new GridFinAero
            {
                area = refArea, slope = normalSlope, crossflowCd = crossflowCd, axialCd = axialCd,
            };
            var ownConfig = OwnConfig();
            var machEffects = ownConfig != null ? ownConfig.GetNode("MACH_EFFECTS") : null;
            if (machEffects == null) return;
            var rows = machEffects.GetValues("key");
            var m = new List<double>();
            var n = new List<double>();
            var a = new List<double>();
            for (int i = 0; i < rows.Length; i++)
            {
                var parts = rows[i].Split(new[] { ' ', '\t', ',' }, System.StringSplitOptions.RemoveEmptyEntries);
                // Rows need at least three numbers. Rows that are short or fail to parse are
                // skipped without a message.
                if (parts.Length < 3) continue;
                // Invariant culture keeps '.' as the decimal point whatever the system locale is.
                if (!double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double mach)) continue;
                if (!double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double slope)) continue;
                if (!double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double axial)) continue;
                m.Add(mach);
                n.Add(slope);
                a.Add(axial);
            }
            // With fewer than two good rows the Mach keys stay unset.
            if (m.Count >= 2)
            {
                aero.machKeys  = m.ToArray();
                aero.slopeKeys = n.ToArray();
                aero.axialKeys = a.ToArray();
            }
        }

        // This module's own MODULE node out of the part's config
        ConfigNode OwnConfig()
        {
            if (part.partInfo == null || part.partInfo.partConfig == null) return null;
            var nodes = part.partInfo.partConfig.GetNodes("MODULE");
            // Returns the first MODULE node whose name is this module's name.
            for (int i = 0; i < nodes.Length; i++) if (nodes[i].GetValue("name") == moduleName) return nodes[i];
            return null;
        }

        // ---- geometry -----------------------------------------------------------------------

        void Turn(float deg)
        {
            // The deflection is applied on top of the rest rotation, so 0° gives back the pose
            // read in OnStart.
            if (fin != null) fin.localRotation = Quaternion.AngleAxis(deg, Vector3.right) * finRest;
        }

        // Hinge axis, the fin's normal and the cell direction, all in world space
        void Axes(float deg, out Vector3 spin, out Vector3 normal, out Vector3 dir)
        {
            spin = pivot.right;
            var rot = Quaternion.AngleAxis(deg, spin);
            normal = rot * pivot.up;
            dir = rot * pivot.forward;
        }

        /// <summary>
        /// The offset is put into the fin's rest orientation, turned by the deflection about X, and
        /// placed at the fin's rest position. It is then carried to world space through the pivot.
        /// This is the same rotation Turn applies, so the force point follows the drawn lattice.
        /// </summary>
        Vector3 CopAt(float deg) => pivot.TransformPoint(finRestPos + Quaternion.AngleAxis(deg, Vector3.right) * (finRest * copOffset));
        /// <summary>
        /// Krakensbane's frame velocity is added back, so the airspeed stays the true one while the
        /// floating origin is moving.
        /// </summary>
        Vector3 AirAt(Vector3 pos) => -(part.Rigidbody.GetPointVelocity(pos) + Krakensbane.GetFrameVelocityV3f());

        static GV G(Vector3 v) => new GV(v.x, v.y, v.z);
        static Vector3 U(GV v) => new Vector3((float)v.x, (float)v.y, (float)v.z);

        GridFinFlow FlowAt(float deg, Vector3 air, double rho)
        {
            Axes(deg, out var spin, out var normal, out var dir);
            // Falls back to 340 m/s when there is no vessel.
            double speedOfSound = vessel != null ? vessel.speedOfSound : 340d;
            return aero.Force(G(air), G(spin), G(normal), G(dir), rho, speedOfSound);
        }

        // ---- the craft's control logic -----------------------------------------------------

        public bool FenvavanActive => finMode == "Control"
            && pivot != null && fin != null && part != null && !part.ShieldedFromAirstream;

        // Every control surface and grid fin on the craft - rebuilt when the vessel's part count
        // changes so joints and decouplers get noticed (see FENVAVANControlAllocator)
        List<IKAESAControl> Controls()
        {
            // Collects again when the part count changes. An empty list is also retried on every
            // call, so a failed first collect does not stick.
            if (vessel.parts.Count != controlsPartCount || controls.Count == 0)
            {
                FENVAVANControlAllocator.Collect(vessel, controls);
                controlsPartCount = vessel.parts.Count;
            }
            return controls;
        }

        // Torque between full positive and full negative deflection, in the frame of rt
        public Vector3 UnitTorque(Vector3 com, Transform rt)
        {
            if (!FenvavanActive || part.Rigidbody == null || vessel == null) return Vector3.zero;
            var air = AirAt(CopAt(angle));
            float speed = air.magnitude;
            if (speed < 1f) return Vector3.zero;              // at a standstill the lattice produces nothing
            // Density that makes the dynamic pressure 1 at this airspeed, so the result is the
            // torque per unit q.
            double unitQDensity = 2d / ((double)speed * speed);
            var fPos = FlowAt(maxDeflection, air, unitQDensity).force;
            var fNeg = FlowAt(-maxDeflection, air, unitQDensity).force;
            var tPos = Vector3.Cross(CopAt(maxDeflection) - com, U(fPos));
            var tNeg = Vector3.Cross(CopAt(-maxDeflection) - com, U(fNeg));
            // Difference between the two extremes, so this is the full swing from -maxDeflection
            // to +maxDeflection, expressed in rt's frame.
            return rt.InverseTransformDirection(tPos - tNeg);
        }

        // Steering potential (see ITorqueProvider): the allocator's direction scaled by the
        // dynamic pressure at the CoP, the authority and this fin's share of the active controls
        public void GetPotentialTorque(out Vector3 pos, out Vector3 neg)
        {
            pos = neg = Vector3.zero;
            if (!HighLogic.LoadedSceneIsFlight || vessel == null || part.Rigidbody == null) return;
            if (!FenvavanActive) return;

            var set = Controls();
            float gp, gr, gy;
            Vector3 direction;
            if (!FENVAVANControlAllocator.Allocate(vessel, set, this, out gp, out gr, out gy, out direction)) return;
            int n = FENVAVANControlAllocator.ActiveCount(set);
            // Also keeps the division by n in the scale step off zero.
            if (n == 0) return;

            double q = 0.5 * part.atmDensity * AirAt(CopAt(angle)).sqrMagnitude;
            // This is full dynamic pressure in Pa. It is taken to kN, halved, scaled by the
            // authority % and split over the n active controls. Example: 10000 Pa, 100 %, n = 4
            // gives 10 · 0.5 · 1 / 4 = 1.25.
            float scale = (float)(q * 0.001) * 0.5f * finAuthority * 0.01f / n;
            // x is pitch, y is roll and z is yaw. An axis switched off reports no potential, so
            // other controls are counted on for it.
            var potential = new Vector3(usePitch ? direction.x * scale : 0f, useRoll ? direction.y * scale : 0f, useYaw ? direction.z * scale : 0f);
            // Reported the same both ways because the travel runs symmetrically from
            // -maxDeflection to +maxDeflection.
            pos = potential;
            neg = potential;
        }

        // ---- per-frame physics --------------------------------------------------------------

        public void FixedUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight || vessel == null || pivot == null || fin == null || aero == null) return;
            float dt = TimeWarp.fixedDeltaTime;

            float command = 0f;
            // A packed vessel, or one without a rigidbody, gets a zero command. Locked mode then
            // still eases the fin back to 0°.
            if (FenvavanActive && !vessel.packed && part.Rigidbody != null)
                command = FENVAVANControlAllocator.Command(vessel, Controls(), this, !usePitch, !useRoll, !useYaw);

            // Angle = command scaled by the limit and the fin's authority, through the lag and
            // the actuator's slew; Locked pulls it back to 0°
            float target = finMode == "Locked" ? 0f : Mathf.Clamp(command * maxDeflection * finAuthority * 0.01f, -maxDeflection, maxDeflection);
            // First-order lag with a tick factor of 1 - exp(-dt/servoLag). With dt 0.02 s and lag
            // 0.08 s that is 1 - e^-0.25 ≈ 0.22 of the remaining gap per tick. A lag of 0.001 s or
            // less snaps straight to the target.
            lagged = servoLag > 0.001f ? Mathf.Lerp(lagged, target, 1f - Mathf.Exp(-dt / servoLag)) : target;
            // Slew limit. The Max keeps a zero or negative servoRate from freezing the fin. At
            // 30°/s and 0.02 s the fin moves at most 0.6° per tick.
            angle = Mathf.MoveTowards(angle, lagged, Mathf.Max(servoRate, 1f) * dt);
            Turn(angle);
            shownAngle = angle;
            shownCommand = command;

            // The angle above is still animated. Only force and readouts stop while packed or
            // shielded.
            if (vessel.packed || part.Rigidbody == null || part.ShieldedFromAirstream)
            {
                shownFlow = 0f;
                shownForce = 0f;
                return;
            }

            // Hand the lattice's whole force to the body at its centre of pressure
            var pos = CopAt(angle);
            var air = AirAt(pos);
            var flow = FlowAt(angle, air, part.atmDensity);
            // Force is applied only with positive dynamic pressure. The flow angle is shown either
            // way.
            if (flow.q > 0d)
            {
                var f = U(flow.force) * 0.001f;   // N → kN
                part.AddForceAtPosition(f, pos);
                shownForce = f.magnitude;
            }
            else
            {
                shownForce = 0f;
            }
            shownFlow = (float)flow.flowAngle * Mathf.Rad2Deg;
        }

        public void Update()
        {
            // The editor preview is clamped to the travel, as the flight target is.
            if (HighLogic.LoadedSceneIsEditor && fin != null) Turn(Mathf.Clamp(editorTest, -maxDeflection, maxDeflection));
        }

        // ---- stock aerodynamics -------------------------------------------------------------

        // The lattice is reported to the game as a lift provider
        public bool DisableBodyLift => false;
        public bool IsLifting => true;

        // Part of the lattice's force lateral to the oncoming airstream, reported as lift
        public void OnCenterOfLiftQuery(CenterOfLiftQuery qry)
        {
            // The early returns below leave these values: the part's origin, no direction and a
            // very small lift.
            qry.pos = part.transform.position;
            qry.dir = Vector3.zero;
            qry.lift = 1e-05f;
            if (pivot == null || aero == null || part.ShieldedFromAirstream) return;
            if (qry.refVector.sqrMagnitude < 1e-6f) return;
            float deg = HighLogic.LoadedSceneIsEditor ? Mathf.Clamp(editorTest, -maxDeflection, maxDeflection) : angle;
            Axes(deg, out var spin, out var normal, out var dir);
            var home = FlightGlobals.GetHomeBody();
            // Uses the home body's speed of sound for the query's reference pressure and density.
            // Falls back to 340 m/s when there is no home body.
            double speedOfSound = home != null ? home.GetSpeedOfSound(qry.refStaticPressure, qry.refAirDensity) : 340d;
            var rel = qry.refVector;                      // oncoming airstream of the reference frame
            var flow = aero.Force(G(-rel), G(spin), G(normal), G(dir), qry.refAirDensity, speedOfSound);
            var f = U(flow.force) * 0.001f;               // N → kN
            var airDir = rel.normalized;
            // The component along the airstream is removed and what remains counts as lift.
            // Example: f = (3,4,0) with the air along X leaves (0,4,0), a lift of 4.
            var lateral = f - Vector3.Dot(f, airDir) * airDir;
            qry.pos = CopAt(deg);
            // Below this size no direction is taken, so the division by lift never sees a
            // near-zero value.
            if (lateral.sqrMagnitude > 1e-12f)
            {
                qry.lift = lateral.magnitude;
                qry.dir = lateral / qry.lift;
            }
        }

        // ---- actions -----------------------------------------------------------------------

        [KSPAction("Grid fins: control")] public void ActControl(KSPActionParam p) => finMode = "Control";
        [KSPAction("Grid fins: lock")] public void ActLock(KSPActionParam p) => finMode = "Locked";
        /// <summary>
        /// Any mode other than Locked switches to Locked.
        /// </summary>
        [KSPAction("Grid fins: toggle lock")] public void ActToggle(KSPActionParam p) => finMode = finMode == "Locked" ? "Control" : "Locked";

        public override string GetModuleDisplayName() => "Grid Fin";
        public override string GetInfo() => "Lattice fin with its own aerodynamics: works through the cells in both directions (also falling engines first), loses some bite around Mach 1 and gets it back above." +
                                            $"\n<b>Travel:</b> ±{maxDeflection:F0}° at {servoRate:F0}°/s" +
                                            $"\n<b>Lattice area:</b> {refArea:F2} m²" +
                                            "\nSteers pitch, yaw and roll together with the StarCraft flaps; Locked holds it at 0°.";
    }
}
