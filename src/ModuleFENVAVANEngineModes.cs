/*
 * Lights a chosen subset of one ModuleEngines' thrust transforms and resizes that engine to match.
 * OnStart reads a per-nozzle share of the prefab engine's thrust, sorts each nozzle into a ring by
 * its radius, builds the modes and pairs plume meshes with nozzles. SetMode turns a mode into 0/1
 * target weights per nozzle. Apply then sets max/min thrust, fuel flow, thrust-transform
 * multipliers and plume visibility from those weights. In flight, with the engine ignited,
 * FixedUpdate eases the weights over switchTime instead of jumping.
 */
using UnityEngine;

// On-the-fly cluster configuration for the Pterodactyl family (FENVAVAN packs):
// lights a subset of the 33-nozzle cluster and scales thrust, mass flow and the
// lit plumes' visibility with it. The cluster is ONE ModuleEngines; we resize it.
//
//   MODE name      = All33 | Inner13 | Inner5 | Center3
//       rings      = comma-separated ring indices to light fully (0 centre, 1 middle, 2 outer)
//       partial    = "ring,count" — light COUNT nozzles of that ring
//                    (by azimuth, spread evenly).
//   Inner13        = rings 0,1.      Inner5 = ring 0 + 2 of the middle ring.
//   Center3        = ring 0.
//
// Config:
//   MODULE { name = ModuleFENVAVANEngineModes   engineID = Legacy-FENVAVAN-Atlas-Cluster
//            centerMaxRadius = 0.8   middleMaxRadius = 1.8
//            switchTime = 0.2   // in-flight throttle spool, s
//            plumeCenterRing = fenvavanPlumeSmallBell   // model-path mesh names
//            plumeMiddleRing = fenvavanPlumeBell        // ('' / omitted = don't touch)
//            plumeOuterRing = fenvavanPlumeBigBell
//            MODE { name = All33  rings = 0,1,2       title = 33 engines }
//            MODE { name = Inner13  rings = 0,1           title = 13 engines }
//            MODE { name = Inner5   rings = 0   partial = 1,2   title = 5 engines }
//            MODE { name = Center3  rings = 0   title = 3 engines }
//          }

namespace FENVAVAN.StarCraft {
    public class ModuleFENVAVANEngineModes : PartModule {

        /// <summary>
        /// Empty matches the first ModuleEngines on the part; otherwise FindEngine takes the first
        /// one whose engineID equals this.
        /// </summary>
        [KSPField] public string engineID = "";
        /// <summary>
        /// A nozzle with radius below centerMaxRadius is ring 0, below middleMaxRadius ring 1,
        /// otherwise ring 2; with the defaults, r = 1.2 m gives ring 1.
        /// </summary>
        [KSPField] public float centerMaxRadius = 0.8f;      // local-xz radius, m
        [KSPField] public float middleMaxRadius = 1.8f;
        /// <summary>
        /// A spool only happens above 0.01 s; FixedUpdate also divides by this value.
        /// </summary>
        [KSPField] public float switchTime = 0.2f;
        /// <summary>
        /// An empty name skips that ring in FindPlumes, leaving its meshes untouched.
        /// </summary>
        [KSPField] public string plumeCenterRing = "";
        [KSPField] public string plumeMiddleRing = "";
        [KSPField] public string plumeOuterRing = "";

        /// <summary>
        /// These option and display lists are replaced in OnStart by the modes actually built.
        /// </summary>
        [UI_ChooseOption(options = new string[] {"All33","Inner13","Inner5","Center3"},
                         display = new string[] {"33 engines","13 engines","5 engines","3 engines"},
                         scene = UI_Scene.All)]
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Engine mode", groupName = GRP, groupDisplayName = GRP_NAME)]
        public string engineMode = "All33";

        /// <summary>
        /// Display only: enginesInMode counts the lit nozzles, and modeThrust = nozzleMax × that
        /// count (e.g. 100 kN × 13 = 1300 kN).
        /// </summary>
        [KSPField(guiActive = true, guiActiveEditor = true, guiName = "Engines in mode", groupName = GRP, groupDisplayName = GRP_NAME)]
        public int enginesInMode;
        [KSPField(guiActive = true, guiActiveEditor = true, guiName = "Mode thrust (vac)", guiUnits = " kN", guiFormat = "F0", groupName = GRP, groupDisplayName = GRP_NAME)]
        public float modeThrust;

        private const string GRP = "fenvavanEngines";
        private const string GRP_NAME = "Pterodactyl cluster";
        private ModuleEngines engine;
        /// <summary>
        /// lit has one entry per thrust transform, in the same order as the engine's
        /// thrustTransforms.
        /// </summary>
        private class Mode { public string name, title; public bool[] lit; }
        private readonly System.Collections.Generic.List<Mode> modes = new System.Collections.Generic.List<Mode>();

        private int[] ringOf;                 // per nozzle: 0 centre, 1 middle, 2 outer
        private float[] azOf;                 // atan2(z,x), degrees
        /// <summary>
        /// Sums of these weights scale the engine in Apply; each starts at 0 until the first
        /// SetMode.
        /// </summary>
        private float[] weight;               // current 0..1 per nozzle (what gets applied)
        private float[] fromW, toW;           // switch animation endpoints
        private float switchLeft;              // s of switch animation left
        /// <summary>
        /// ispVac falls back to 1 so that Apply never divides by zero.
        /// </summary>
        private float nozzleMax, nozzleMin, ispVac = 1f, g0 = 9.80665f;   // per-nozzle share at 100%
        /// <summary>
        /// Stays null until the first SetMode, so the load-time apply can never spool.
        /// </summary>
        private string appliedMode = null;

        /// <summary>
        /// Parallel lists: plumes[p] follows the weight of nozzle plumeNozzle[p].
        /// </summary>
        private readonly System.Collections.Generic.List<Transform> plumes = new System.Collections.Generic.List<Transform>();
        private readonly System.Collections.Generic.List<int> plumeNozzle = new System.Collections.Generic.List<int>();

        public override void OnStart(StartState state) {
            engine = FindEngine(part);
            // On this early return ringOf stays null, and SetMode and FixedUpdate then do nothing.
            if (engine == null || engine.thrustTransforms == null || engine.thrustTransforms.Count == 0) {
                Debug.LogWarning("[FENVAVAN] ModuleFENVAVANEngineModes: no engine '" + engineID + "' with thrust transforms on " + part.partInfo.name);
                return;
            }

            // Order matters: AddMode and FindPlumes index ringOf and azOf, which SortRings fills.
            ReadNozzleShare();
            SortRings();
            ReadModes();
            FindPlumes();

            // The option list and its display titles come from the configured modes.
            var ed = Fields["engineMode"].uiControlEditor as UI_ChooseOption;
            var fl = Fields["engineMode"].uiControlFlight as UI_ChooseOption;
            string[] opts = new string[modes.Count], disp = new string[modes.Count];
            for (int i = 0; i < modes.Count; i++) { opts[i] = modes[i].name; disp[i] = modes[i].title; }
            if (ed != null) { ed.options = opts; ed.display = disp; }
            if (fl != null) { fl.options = opts; fl.display = disp; }
            Fields["engineMode"].OnValueModified += OnModeField;

            // modes is never empty here: the default All33 lights every nozzle, so it always
            // survives AddMode's zero-count check.
            if (ModeByName(engineMode) == null) engineMode = modes[0].name;
            // Instant, so a loaded craft starts with its saved mode fully applied.
            SetMode(engineMode, instant: true);
        }

        public void OnDestroy() {
            // Removes the handler added in OnStart.
            if (Fields != null && Fields["engineMode"] != null)
                Fields["engineMode"].OnValueModified -= OnModeField;
        }

        private ModuleEngines FindEngine(Part p) {
            if (p == null) return null;
            for (int i = 0; i < p.Modules.Count; i++) {
                if (p.Modules[i] is ModuleEngines e && (string.IsNullOrEmpty(engineID) || e.engineID == engineID)) return e;
            }
            return null;
        }

        // Per-nozzle share of the prefab engine's max and min thrust, split evenly
        // over the thrust transforms.
        private void ReadNozzleShare() {
            // The prefab holds the configured thrust, while Apply rewrites this instance's
            // maxThrust and minThrust; the live engine is used only when no prefab engine is
            // found.
            ModuleEngines baseEng = part.partInfo != null ? FindEngine(part.partInfo.partPrefab) : null;
            if (baseEng == null) baseEng = engine;
            int n = engine.thrustTransforms.Count;
            // E.g. 3300 kN over 33 transforms gives nozzleMax = 100 kN.
            nozzleMax = baseEng.maxThrust / n;
            nozzleMin = baseEng.minThrust / n;
            g0 = engine.g > 0f ? engine.g : 9.80665f;
            // The curve evaluated at zero pressure gives vacuum Isp, which Apply uses for fuel
            // flow.
            ispVac = engine.atmosphereCurve != null ? engine.atmosphereCurve.Evaluate(0f) : 0f;
            if (ispVac <= 0f) ispVac = 1f;
        }

        private void SortRings() {
            int n = engine.thrustTransforms.Count;
            ringOf = new int[n]; azOf = new float[n]; weight = new float[n]; fromW = new float[n]; toW = new float[n];
            for (int i = 0; i < n; i++) {
                // Positions are taken in part space, so the radius uses only x and z and ignores
                // height along y.
                Vector3 lp = part.transform.InverseTransformPoint(engine.thrustTransforms[i].position);
                float r = new Vector2(lp.x, lp.z).magnitude;
                ringOf[i] = r < centerMaxRadius ? 0 : (r < middleMaxRadius ? 1 : 2);
                // Atan2 returns −180..180; adding 360 and taking % 360 maps it to 0..360, so −90°
                // becomes 270°.
                azOf[i] = (Mathf.Atan2(lp.z, lp.x) * Mathf.Rad2Deg + 360f) % 360f;
            }
            while (engine.thrustTransformMultipliers.Count < n) engine.thrustTransformMultipliers.Add(1f / n);
        }

        private void ReadModes() {
            modes.Clear();
            ConfigNode cfg = OwnConfig();
            ConfigNode[] ms = cfg != null ? cfg.GetNodes("MODE") : new ConfigNode[0];
            for (int i = 0; i < ms.Length; i++) {
                string name = ms[i].GetValue("name");
                // A MODE without a name is skipped entirely.
                if (string.IsNullOrEmpty(name)) continue;
                bool[] rings = new bool[3];
                // Tokens split on comma, space or tab; anything that is not 0, 1 or 2 is ignored.
                foreach (string t in (ms[i].GetValue("rings") ?? "").Split(new char[] { ',', ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries)) {
                    int k; if (int.TryParse(t, out k) && k >= 0 && k < 3) rings[k] = true;
                }
                int pRing = -1, pCount = 0;
                string[] pt = (ms[i].GetValue("partial") ?? "").Split(new char[] { ',', ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
                // With fewer than two tokens pRing stays −1, which AddMode treats as "no partial".
                if (pt.Length >= 2) { int.TryParse(pt[0], out pRing); int.TryParse(pt[1], out pCount); }
                AddMode(name, ms[i].GetValue("title"), rings[0], rings[1], rings[2], pRing, pCount);
            }
            // Also reached when every configured MODE lit no nozzle and was dropped.
            if (modes.Count == 0) {          // no config (or no good config): the standard four
                AddMode("All33", null, true, true, true, -1, 0);
                AddMode("Inner13", null, true, true, false, -1, 0);
                AddMode("Inner5", null, true, false, false, 1, 2);
                AddMode("Center3", null, true, false, false, -1, 0);
            }
        }

        private void AddMode(string name, string title, bool c, bool m, bool o, int pRing, int pCount) {
            bool[] full = new bool[] { c, m, o };
            var mode = new Mode { name = name, lit = new bool[ringOf.Length] };
            // Lights every nozzle whose ring is listed as fully on.
            for (int i = 0; i < ringOf.Length; i++) mode.lit[i] = full[ringOf[i]];
            // A partial is ignored when its ring is out of range, already fully lit, or the count
            // is not positive.
            if (pRing >= 0 && pRing < 3 && !full[pRing] && pCount > 0) {          // partial: N of this ring, by azimuth
                var idx = new System.Collections.Generic.List<int>();
                for (int i = 0; i < ringOf.Length; i++) if (ringOf[i] == pRing) idx.Add(i);
                idx.Sort((a, b) => azOf[a].CompareTo(azOf[b]));
                int k = Mathf.Min(pCount, idx.Count);
                // Picks evenly spaced entries by integer division: 10 nozzles and k = 2 light
                // idx[0] and idx[5]; a count larger than the ring lights the whole ring.
                for (int j = 0; j < k; j++) mode.lit[idx[j * idx.Count / k]] = true;
            }
            int count = Count(mode);
            // Modes that light nothing are dropped, so every selectable mode has at least one
            // nozzle.
            if (count == 0) return;
            mode.title = string.IsNullOrEmpty(title) ? (count + " engines") : title;
            modes.Add(mode);
        }

        private ConfigNode OwnConfig() {
            if (part.partInfo == null || part.partInfo.partConfig == null) return null;
            ConfigNode[] ms = part.partInfo.partConfig.GetNodes("MODULE");
            // Returns the first MODULE node named like this module, which is where the MODE nodes
            // are read from.
            for (int i = 0; i < ms.Length; i++) if (ms[i].GetValue("name") == moduleName) return ms[i];
            return null;
        }

        /// <summary>
        /// Pairs each plume mesh with the closest nozzle of its own ring, measuring distance only
        /// in the part's x–z plane.
        /// </summary>
        private void FindPlumes() {
            string[] ringNames = { plumeCenterRing, plumeMiddleRing, plumeOuterRing };
            plumes.Clear(); plumeNozzle.Clear();
            for (int r = 0; r < 3; r++) {
                if (string.IsNullOrEmpty(ringNames[r])) continue;
                foreach (Transform t in part.FindModelTransforms(ringNames[r])) {
                    int best = -1; float bestD = float.MaxValue;
                    for (int i = 0; i < ringOf.Length; i++) {
                        if (ringOf[i] != r) continue;
                        Vector3 d = t.position - engine.thrustTransforms[i].position;      // same part: rotation+translation only
                        Vector3 ld = part.transform.InverseTransformDirection(d);
                        float dist = new Vector2(ld.x, ld.z).sqrMagnitude;
                        if (dist < bestD) { bestD = dist; best = i; }
                    }
                    // A plume in a ring with no nozzles is not tracked and is never toggled.
                    if (best >= 0) { plumes.Add(t); plumeNozzle.Add(best); }
                }
            }
        }

        private static int Count(Mode m) { int n = 0; for (int i = 0; i < m.lit.Length; i++) if (m.lit[i]) n++; return n; }

        private Mode ModeByName(string name) {
            for (int i = 0; i < modes.Count; i++) if (modes[i].name == name) return modes[i];
            return null;
        }

        // ---------------------------------------------------------- switching

        private void OnModeField(object value) { SetMode(engineMode, instant: false); }

        /// <summary>
        /// Unknown names are ignored; otherwise the stored name and the display fields are
        /// refreshed before the weights change.
        /// </summary>
        private void SetMode(string name, bool instant) {
            if (engine == null || ringOf == null) return;
            Mode m = ModeByName(name);
            if (m == null) return;
            engineMode = m.name;
            enginesInMode = Count(m);
            modeThrust = nozzleMax * enginesInMode;

            // fromW takes the current weights, so a switch during a spool starts from the partial
            // blend.
            for (int i = 0; i < weight.Length; i++) { fromW[i] = weight[i]; toW[i] = m.lit[i] ? 1f : 0f; }
            // Spools only in flight, with the engine ignited, after a first apply and with a
            // usable switchTime; every other case jumps straight to the target.
            bool spool = !instant && HighLogic.LoadedSceneIsFlight && switchTime > 0.01f && engine.EngineIgnited && appliedMode != null;
            if (spool) {
                switchLeft = switchTime;
            } else {
                switchLeft = 0f;
                System.Array.Copy(toW, weight, weight.Length);
                Apply();
            }
            appliedMode = m.name;
            // Tells the editor that the ship changed, since thrust and fuel flow were rewritten.
            if (HighLogic.LoadedSceneIsEditor && EditorLogic.fetch != null && EditorLogic.fetch.ship != null)
                GameEvents.onEditorShipModified.Fire(EditorLogic.fetch.ship);
        }

        public void FixedUpdate() {
            if (engine == null || switchLeft <= 0f) return;
            switchLeft = Mathf.Max(0f, switchLeft - TimeWarp.fixedDeltaTime);
            // Smoothstep of the elapsed fraction: with switchTime 0.2 and a 0.02 s step, f = 0.1
            // eases to 0.028.
            float f = 1f - switchLeft / switchTime;
            f = f * f * (3f - 2f * f);
            for (int i = 0; i < weight.Length; i++) weight[i] = Mathf.Lerp(fromW[i], toW[i], f);
            Apply();
        }

        private void Apply() {
            float sum = 0f;
            for (int i = 0; i < weight.Length; i++) sum += weight[i];
            // Keeps the divisions below finite even if all weights are zero.
            sum = Mathf.Max(sum, 0.001f);
            engine.maxThrust = nozzleMax * sum;
            engine.minThrust = nozzleMin * sum;
            // Flow = thrust / (Isp × g0), so fuel use drops in step with the lit share.
            engine.maxFuelFlow = engine.maxThrust / (ispVac * g0);
            engine.minFuelFlow = engine.minThrust / (ispVac * g0);
            // Multipliers sum to 1 across lit nozzles; with 13 fully lit, each gets 1/13 and the
            // rest 0.
            for (int i = 0; i < weight.Length; i++) engine.thrustTransformMultipliers[i] = weight[i] / sum;
            for (int p = 0; p < plumes.Count; p++) {
                // A plume hides once its nozzle's weight falls to 0.01 or below, early in a
                // fade-out.
                bool lit = weight[plumeNozzle[p]] > 0.01f;
                if (plumes[p] != null && plumes[p].gameObject.activeSelf != lit) plumes[p].gameObject.SetActive(lit);
            }
        }

        private string NextMode() {
            for (int i = 0; i < modes.Count; i++) if (modes[i].name == engineMode) return modes[(i + 1) % modes.Count].name;
            // Reached only if the current name is not among the modes.
            return modes.Count > 0 ? modes[0].name : engineMode;
        }

        private string ModeWithCount(int n) {
            // Returns the first mode with exactly n nozzles; with none, the current mode is
            // re-applied unchanged.
            for (int i = 0; i < modes.Count; i++) if (Count(modes[i]) == n) return modes[i].name;
            return engineMode;
        }

        [KSPEvent(guiActive = true, guiActiveEditor = true, guiName = "Next engine mode", groupName = GRP, groupDisplayName = GRP_NAME)]
        public void EventNextMode() { SetMode(NextMode(), false); }

        [KSPAction("Engines: 33")] public void Action33(KSPActionParam p) { SetMode(ModeWithCount(33), false); }
        [KSPAction("Engines: 13")] public void Action13(KSPActionParam p) { SetMode(ModeWithCount(13), false); }
        [KSPAction("Engines: 5")] public void Action5(KSPActionParam p) { SetMode(ModeWithCount(5), false); }
        [KSPAction("Engines: 3")] public void Action3(KSPActionParam p) { SetMode(ModeWithCount(3), false); }
        [KSPAction("Engines: next mode")] public void ActionNext(KSPActionParam p) { SetMode(NextMode(), false); }

        public override string GetModuleDisplayName() { return "Engine Modes"; }
        public override string GetInfo() {
            return "Lights a set of the cluster's nozzles: 33 (all), 13 (centre + middle ring), 5 (centre + 2 middle) or 3 (centre).\n"
                 + "Thrust and fuel flow follow the lit nozzles; in flight a switch spools over " + switchTime.ToString("F1") + " s.\n"
                 + "Part menu, action groups or kOS.";
        }
    }
}
