/*
 * Locks a booster part to a tower arm's rail with a rigid ConfigurableJoint, and lets the player
 * command the nearest chopsticks tower. Each physics step FixedUpdate refreshes the tower status
 * twice a second and runs down the collision-restore timer. It then does one of three things:
 * watches the force on an existing joint, rebuilds the joint to the arm remembered by flight id
 * after an unpack, or, when armed, searches loaded vessels for a rail under the pin. MakeJoint
 * records the arm, adds the joint and stops the booster and arm colliders from colliding. Release
 * drops the joint, forgets the arm, disarms, and restores collisions two seconds later. Going on
 * rails drops the joint but keeps caughtArmId, so the joint can be rebuilt afterwards.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FENVAVAN.StarCraft
{
    /// <summary>
    /// Catch pin on the booster launch mount (StarShipLaunchMount-Sea-KAESAswing). The tower
    /// arms (tally-arm part) have nothing for the booster to latch onto, so this gives the
    /// mount a claw: when armed and a pin comes down on an arm's rail (ModuleFENVAVANCatchArm
    /// registered by transform name) moving slower than maxCatchSpeed, it locks on with a
    /// fixed joint. Latched it holds to breakForce; "Release" lets go.
    /// </summary>
    public class ModuleFENVAVANCatchPin : PartModule
    {
        private const string GRP = "fenvavanCatchPin";
        private const string GRP_NAME = "Catch pin";

        [KSPField] public string pinTransformName = "CatchPoint";  // invisible marker the pin catches from
        [KSPField] public bool pinFitted = true;           // false: no pin fitted, module disables itself
        [KSPField] public float catchRadius = 0.6f;        // m, sideways tolerance onto the arm marker
        [KSPField] public float catchAbove = 0.8f;         // m over the CatchPoint still count (the
                                                           //   swung-out pin's marker rides above the rail)
        [KSPField] public float catchBelow = 0.4f;         // m under it
        [KSPField] public float maxCatchSpeed = 3f;        // m/s booster-relative, bigger and it bounces
        [KSPField] public float breakForce = 6000f;        // kN
        [KSPField] public float searchRange = 60f;         // m
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Armed", groupName = GRP, groupDisplayName = GRP_NAME)]
        [UI_Toggle(enabledText = "Yes", disabledText = "No", scene = UI_Scene.All)]
        public bool armed;
        [KSPField(guiActive = true, guiName = "Pin", groupName = GRP, groupDisplayName = GRP_NAME)]
        public string status = "-";

        // Tower status (nearest ModuleFENVAVANChopsticks within towerRange).
        [KSPField] public float towerRange = 2500f;
        [KSPField(guiActive = true, guiName = "Tower arms", groupName = GRP, groupDisplayName = GRP_NAME)]
        public string towerStatus = "-";

        /// <summary>
        /// Persisted flight id of the caught arm part; zero means nothing is caught. While it is
        /// nonzero, FixedUpdate only tries to reattach to that part and never searches for a new
        /// rail. Only Release clears it.
        /// </summary>
        [KSPField(isPersistant = true)] public uint caughtArmId;

        /// <summary>
        /// Seconds until the next tower status refresh. It starts at zero, so the first flight step
        /// refreshes at once.
        /// </summary>
        private float towerCheck;

        private Transform pin;
        private ConfigurableJoint joint;
        private Part armPart;
        /// <summary>
        /// Every collider pair switched off by IgnoreCollisions, kept so RestoreCollisions
        /// re-enables exactly those pairs.
        /// </summary>
        private readonly List<KeyValuePair<Collider, Collider>> ignored =
            new List<KeyValuePair<Collider, Collider>>();
        /// <summary>
        /// Seconds left before the ignored collider pairs are restored; zero or below means no
        /// restore is pending.
        /// </summary>
        private float restoreTimer;

        public override void OnStart(StartState state)
        {
            pin = part.FindModelTransform(pinTransformName);
            // The transform is looked up before this check so an unfitted pin's model can be
            // hidden as well.
            if (!pinFitted)
            {
                // No pin on this fin: module becomes inert, and the right-click menu is gone entirely.
                if (pin != null) pin.gameObject.SetActive(false);
                pin = null;
                armed = false;
                isEnabled = false;
                foreach (BaseField field in Fields) { field.guiActive = false; field.guiActiveEditor = false; }
                foreach (BaseEvent ev in Events) { ev.guiActive = false; ev.guiActiveEditor = false; }
                foreach (BaseAction act in Actions) act.active = false;
                return;
            }
            // The on-rails handler is only subscribed in flight; in the editor the module just
            // shows its fields.
            if (!HighLogic.LoadedSceneIsFlight) return;
            GameEvents.onVesselGoOnRails.Add(OnRails);
        }

        public void OnDestroy()
        {
            GameEvents.onVesselGoOnRails.Remove(OnRails);
            // forget: false leaves caughtArmId untouched; the ignored collider pairs are restored
            // right away instead of waiting for the timer.
            DropJoint(forget: false);
            RestoreCollisions();
        }

        private void OnRails(Vessel v)
        {
            // Fires when either the booster's vessel or the arm's vessel packs. caughtArmId
            // survives, so the reattach branch in FixedUpdate rebuilds the joint once both sides
            // are unpacked.
            if (armPart != null && (v == vessel || v == armPart.vessel)) DropJoint(forget: false);
        }

        private bool PinActive { get { return pin != null && pin.gameObject.activeInHierarchy; } }

        public void FixedUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight || vessel == null) return;
            // The pin counts as inactive when it isn't fitted, its transform wasn't found, or its
            // GameObject is hidden in the hierarchy.
            if (!PinActive) { status = "no pin fitted"; return; }
            towerCheck -= TimeWarp.fixedDeltaTime;
            if (towerCheck <= 0f)
            {
                // Refresh every 0.5 s of fixed time; the tower search covers towerRange, 2500 m by
                // default.
                towerCheck = 0.5f;
                float td;
                ModuleFENVAVANChopsticks tw = ModuleFENVAVANChopsticks.Nearest(part.transform.position, towerRange, out td);
                towerStatus = tw == null ? "no tower in range" : tw.StateText + ", " + td.ToString("F0") + " m";
            }
            if (restoreTimer > 0f)
            {
                restoreTimer -= TimeWarp.fixedDeltaTime;
                // Once the timer drops to zero or below it stays there, so the restore runs only
                // once for each Release.
                if (restoreTimer <= 0f) RestoreCollisions();
            }
            if (vessel.packed || part.Rigidbody == null) return;  // unpacking rebuilds the joint

            if (joint != null)
            {
                // If the arm part is gone, has lost its rigidbody or has no vessel, the catch is
                // ended through Release, which also clears caughtArmId and disarms.
                if (armPart == null || armPart.Rigidbody == null || armPart.vessel == null) { Release(); return; }
                // The joint's own break limits are infinite, so this comparison is the only
                // overload check. With breakForce 6000, a force of 6200 posts the message and
                // releases.
                float mag = joint.currentForce.magnitude;
                status = "caught (" + mag.ToString("F0") + " kN)";
                if (mag > breakForce)
                {
                    ScreenMessages.PostScreenMessage("Catch pin overloaded: let go", 4f);
                    Release();
                }
                return;
            }

            // Reattach after an unpack: find the remembered arm by flight id.
            if (caughtArmId != 0u)
            {
                Part arm = FindArmPart(caughtArmId);
                // If the arm is found but packed or has no rigidbody, the code retries every step
                // until it can attach.
                if (arm != null && !arm.vessel.packed && arm.Rigidbody != null) MakeJoint(arm);
                else status = "waiting for the arm";
                return;
            }

            if (!armed) { status = "disarmed"; return; }
            status = "armed";
            // status is set to "armed" first; a too-fast rail found during the search overwrites
            // it for this step.
            ModuleFENVAVANCatchArm rail = FindRailUnderPin();
            if (rail != null) MakeJoint(rail.part);
        }

        private Part FindArmPart(uint id)
        {
            // Linear scan of every part of every loaded vessel except this one; the first part
            // whose flightID matches is returned.
            List<Vessel> vessels = FlightGlobals.VesselsLoaded;
            for (int i = 0; i < vessels.Count; i++)
            {
                if (vessels[i] == vessel) continue;
                List<Part> ps = vessels[i].parts;
                for (int j = 0; j < ps.Count; j++)
                    if (ps[j].flightID == id) return ps[j];
            }
            return null;
        }

        private ModuleFENVAVANCatchArm FindRailUnderPin()
        {
            // For each rail, the pin's position is moved into the rail transform's local space. It
            // must satisfy three conditions: |z| no more than half of railLength plus 0.2 m, |x|
            // no more than catchRadius, and y between -catchBelow and catchAbove. With the
            // defaults and a 6 m rail, the local point (0.3, 0.5, 2.9) passes, while (0.3, 0.9,
            // 2.9) fails because it is above catchAbove.
            Vector3 at = pin.position;
            List<Vessel> vessels = FlightGlobals.VesselsLoaded;
            for (int v = 0; v < vessels.Count; v++)
            {
                Vessel other = vessels[v];
                if (other == vessel || other.packed) continue;
                // Cheap cull on the vessel's root position, using squared distance: 60 m becomes
                // 3600 m² with no square root.
                if ((other.transform.position - at).sqrMagnitude > searchRange * searchRange) continue;
                for (int p = 0; p < other.parts.Count; p++)
                {
                    if (other.parts[p].Rigidbody == null) continue;
                    List<ModuleFENVAVANCatchArm> rails = other.parts[p].FindModulesImplementing<ModuleFENVAVANCatchArm>();
                    for (int i = 0; i < rails.Count; i++)
                    {
                        ModuleFENVAVANCatchArm r = rails[i];
                        if (r.Rail == null) continue;
                        Vector3 local = r.Rail.InverseTransformPoint(at);
                        if (Mathf.Abs(local.z) > r.railLength * 0.5f + 0.2f) continue;
                        if (Mathf.Abs(local.x) > catchRadius) continue;
                        if (local.y < -catchBelow || local.y > catchAbove) continue;
                        // Relative velocity of the booster part and the arm part, both sampled at
                        // the pin's point. A rail that fits but is moving too fast is skipped, and
                        // other rails are still tried.
                        Vector3 rel = part.Rigidbody.GetPointVelocity(at) -
                                      other.parts[p].Rigidbody.GetPointVelocity(at);
                        if (rel.magnitude > maxCatchSpeed)
                        {
                            status = "too fast (" + rel.magnitude.ToString("F1") + " m/s)";
                            continue;
                        }
                        // The first rail that passes all checks is taken; there is no preference
                        // for the closest one.
                        return r;
                    }
                }
            }
            return null;
        }

        private void MakeJoint(Part arm)
        {
            armPart = arm;
            caughtArmId = arm.flightID;
            // The joint sits on the booster part with its anchor at the pin. Because
            // autoConfigureConnectedAnchor is on, the arm-side anchor matches where the pin is
            // now, so the pair locks in its current relative pose.
            joint = part.gameObject.AddComponent<ConfigurableJoint>();
            joint.connectedBody = arm.Rigidbody;
            joint.autoConfigureConnectedAnchor = true;
            joint.anchor = part.transform.InverseTransformPoint(pin.position);
            joint.xMotion = joint.yMotion = joint.zMotion = ConfigurableJointMotion.Locked;
            joint.angularXMotion = joint.angularYMotion = joint.angularZMotion = ConfigurableJointMotion.Locked;
            joint.breakForce = Mathf.Infinity;   // break only via Release()/own check, never unexpectedly
            joint.breakTorque = Mathf.Infinity;
            // enableCollision only covers the two jointed bodies; IgnoreCollisions extends this to
            // the whole booster vessel.
            joint.enableCollision = false;
            IgnoreCollisions(arm);
            status = "caught";
            ScreenMessages.PostScreenMessage("Caught by the tower", 3f);
        }

        // A jointed pair still fights its own colliders for several frames even with
        // enableCollision=false (one part gets kicked by the other's box). So while caught,
        // the booster's colliders and the arm's don't collide with each other at all.
        private void IgnoreCollisions(Part arm)
        {
            // Every non-trigger collider of the whole booster vessel is paired with every collider
            // of the arm part. For example, 50 booster colliders and 4 arm colliders make 200
            // ignored pairs.
            Collider[] mine = vessel.GetComponentsInChildren<Collider>();
            Collider[] theirs = arm.GetComponentsInChildren<Collider>();
            for (int i = 0; i < mine.Length; i++)
                for (int j = 0; j < theirs.Length; j++)
                    if (mine[i] != null && theirs[j] != null && !mine[i].isTrigger && !theirs[j].isTrigger)
                    {
                        Physics.IgnoreCollision(mine[i], theirs[j], true);
                        ignored.Add(new KeyValuePair<Collider, Collider>(mine[i], theirs[j]));
                    }
        }

        private void RestoreCollisions()
        {
            // A collider may have been destroyed since it was recorded; those pairs are skipped,
            // but the list is cleared either way.
            for (int i = 0; i < ignored.Count; i++)
                if (ignored[i].Key != null && ignored[i].Value != null)
                    Physics.IgnoreCollision(ignored[i].Key, ignored[i].Value, false);
            ignored.Clear();
        }

        private void DropJoint(bool forget)
        {
            // Collisions are left ignored here; Release and OnDestroy handle restoring them.
            if (joint != null) { Destroy(joint); joint = null; }
            armPart = null;
            if (forget) caughtArmId = 0u;
        }

        [KSPEvent(guiActive = true, guiName = "Release from the tower", groupName = GRP, groupDisplayName = GRP_NAME)]
        public void Release()
        {
            // had only decides whether the message is shown; the rest of Release runs even when
            // nothing was caught.
            bool had = joint != null || caughtArmId != 0u;
            DropJoint(forget: true);
            armed = false;
            // The restore fires from FixedUpdate when this timer reaches zero.
            restoreTimer = 2f;   // keep the two colliders apart a couple s so the boosters don't shove
            if (had) ScreenMessages.PostScreenMessage("Released from the tower", 3f);
        }

        // Tower arm commands from here, sent to the nearest chopsticks in range.
        private static float lastTowerCmd = -1f;
        /// <summary>
        /// lastTowerCmd is static, so a 0.25 s unscaled-time debounce is shared by every catch pin.
        /// One action-group press fired through several pins therefore sends a single command.
        /// </summary>
        private void TowerArms(int cmd)
        {
            if (Time.unscaledTime - lastTowerCmd < 0.25f) return;
            lastTowerCmd = Time.unscaledTime;
            float td;
            ModuleFENVAVANChopsticks tw = ModuleFENVAVANChopsticks.Nearest(part.transform.position, towerRange, out td);
            if (tw == null) { ScreenMessages.PostScreenMessage("No Gigazilla chopsticks within " + towerRange.ToString("F0") + " m", 3f); return; }
            // Command 3 toggles: if the tower's targetOpen is above 0.5 it becomes close (1),
            // otherwise open (2). Any value other than 1 opens the arms.
            if (cmd == 3) cmd = tw.targetOpen > 0.5f ? 1 : 2;
            if (cmd == 1) tw.CloseArms();
            else tw.OpenArms();
            ScreenMessages.PostScreenMessage((cmd == 1 ? "Closing" : "Opening") + " the tower arms (" + td.ToString("F0") + " m)", 3f);
        }

        [KSPEvent(guiActive = true, guiName = "Close tower arms", groupName = GRP, groupDisplayName = GRP_NAME)]
        public void CloseTowerArms() { TowerArms(1); }

        [KSPEvent(guiActive = true, guiName = "Open tower arms", groupName = GRP, groupDisplayName = GRP_NAME)]
        public void OpenTowerArms() { TowerArms(2); }

        [KSPAction("Tower arms: close")]
        public void ActTowerClose(KSPActionParam p) { TowerArms(1); }

        [KSPAction("Tower arms: open")]
        public void ActTowerOpen(KSPActionParam p) { TowerArms(2); }

        [KSPAction("Tower arms: open/close")]
        public void ActTowerToggle(KSPActionParam p) { TowerArms(3); }

        // Action group hooks (also saved with the craft).
        [KSPAction("Catch pins: arm")]
        public void ActArm(KSPActionParam p) { armed = true; }

        /// <summary>
        /// Disarms as well as letting go, so a later catch needs the pins armed again.
        /// </summary>
        [KSPAction("Catch pins: release")]
        public void ActRelease(KSPActionParam p) { Release(); }

        public override string GetModuleDisplayName() { return "Catch Pin"; }

        public override string GetInfo()
        {
            // With no pin fitted, the part info says so instead of giving catch figures.
            if (!pinFitted) return "No catch pin on this fin.";
            return "Lets the Gigazilla's arms catch the booster: when armed, it locks onto an arm's rail it comes down on at under " +
                   maxCatchSpeed.ToString("F0") + " m/s. Holds up to " + breakForce.ToString("F0") + " kN.";
        }
    }
}
