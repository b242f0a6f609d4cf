/*
 * Pins a part to a fixed point on the surface of the vessel's main body, using a fully locked
 * ConfigurableJoint with no connected body. The first time the joint is made, the part's position
 * is stored as persisted latitude, longitude and altitude. Every later rebuild reuses those
 * values, and each physics step turns them back into a world position for the joint's connected
 * anchor. Packing, going on rails or switching Anchored off drops the joint, and FixedUpdate
 * rebuilds it once the vessel is unpacked and anchored again. ReAnchor clears the stored point so
 * the next build takes the part's current position.
 */
using UnityEngine;

namespace FENVAVAN.StarCraft
{
    /// <summary>
    /// Holds the whole tower stack to the ground where it stands, as if a launch clamp were there
    /// forever: one unbreakable joint from the bottom part to the ground point under it.
    /// Survives revert and scene reloads (the ground point is saved as lat/lon/alt), and goes before
    /// physics packing so the joint is never torn off.
    /// </summary>
    public class ModuleFENVAVANGroundAnchor : PartModule
    {
        private const string GRP = "fenvavanAnchor";
        private const string GRP_NAME = "Ground anchor";

        /// <summary>
        /// True once anchorLat/Lon/Alt hold a captured point; only ReAnchor clears it.
        /// </summary>
        [KSPField(isPersistant = true)] public bool havePoint;
        [KSPField(isPersistant = true)] public double anchorLat;
        [KSPField(isPersistant = true)] public double anchorLon;
        [KSPField(isPersistant = true)] public double anchorAlt;
        [KSPField(isPersistant = true, guiActive = true, guiName = "Anchored", groupName = GRP, groupDisplayName = GRP_NAME)]
        [UI_Toggle(enabledText = "Yes", disabledText = "No", scene = UI_Scene.Flight)]
        public bool anchored = true;
        [KSPField(guiActive = true, guiName = "Anchor", groupName = GRP, groupDisplayName = GRP_NAME)]
        public string status = "-";

        private ConfigurableJoint joint;

        public override void OnStart(StartState state)
        {
            if (!HighLogic.LoadedSceneIsFlight) return;
            GameEvents.onVesselGoOnRails.Add(OnRails);
            GameEvents.onVesselGoOffRails.Add(OffRails);
        }

        public void OnDestroy()
        {
            GameEvents.onVesselGoOnRails.Remove(OnRails);
            GameEvents.onVesselGoOffRails.Remove(OffRails);
            Drop();
        }

        private void OnRails(Vessel v) { if (v == vessel) Drop(); }
        /// <summary>
        /// Nothing happens here; FixedUpdate's joint == null branch rebuilds the joint on the next
        /// unpacked step.
        /// </summary>
        private void OffRails(Vessel v) { if (v == vessel) { /* rebuilt in FixedUpdate */ } }

        private bool OnGround()
        {
            if (vessel == null) return false;
            // PRELAUNCH counts as grounded, so a vessel still on the launch site can capture its
            // point.
            return vessel.situation == Vessel.Situations.LANDED
                || vessel.situation == Vessel.Situations.SPLASHED
                || vessel.situation == Vessel.Situations.PRELAUNCH;
        }

        private Vector3d AnchorWorld()
        {
            return vessel.mainBody.GetWorldSurfacePosition(anchorLat, anchorLon, anchorAlt);
        }

        private void Make()
        {
            if (part.Rigidbody == null) return;
            if (!havePoint)
            {
                Vector3d p = part.transform.position;
                anchorLat = vessel.mainBody.GetLatitude(p);
                anchorLon = vessel.mainBody.GetLongitude(p);
                anchorAlt = vessel.mainBody.GetAltitude(p);
                havePoint = true;
            }
            joint = part.gameObject.AddComponent<ConfigurableJoint>();
            // With no connected body, Unity ties the joint to world space and reads
            // connectedAnchor as a world position.
            joint.connectedBody = null;
            joint.autoConfigureConnectedAnchor = false;
            joint.anchor = Vector3.zero;
            joint.connectedAnchor = AnchorWorld();
            joint.xMotion = joint.yMotion = joint.zMotion = ConfigurableJointMotion.Locked;
            joint.angularXMotion = joint.angularYMotion = joint.angularZMotion = ConfigurableJointMotion.Locked;
            // Projection moves the part straight back whenever it drifts more than 1 cm or 0.1°
            // from the joint target.
            joint.projectionMode = JointProjectionMode.PositionAndRotation;
            joint.projectionDistance = 0.01f;
            joint.projectionAngle = 0.1f;
            joint.breakForce = Mathf.Infinity;
            joint.breakTorque = Mathf.Infinity;
        }

        private void Drop()
        {
            if (joint != null) { Destroy(joint); joint = null; }
        }

        public void FixedUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight || vessel == null) return;
            // Dropping runs on every step while packed or switched off; the status tells the two
            // cases apart.
            if (vessel.packed || !anchored) { Drop(); status = anchored ? "on rails" : "free"; return; }
            if (joint == null)
            {
                // Without a stored point, a point is only captured while on the ground. Once one
                // exists, the joint is rebuilt whatever the vessel's situation.
                if (!OnGround() && !havePoint) { status = "not on the ground"; return; }
                Make();
            }
            if (joint != null)
            {
                // Keep pulling back to the anchor point (really stiff joint but solver still
                // gives a little on big forces, e.g. violent staging or wind gusts).
                joint.connectedAnchor = AnchorWorld();
                status = "holding";
            }
        }

        [KSPEvent(guiActive = true, guiName = "Anchor here", groupName = GRP, groupDisplayName = GRP_NAME)]
        public void ReAnchor()
        {
            Drop();
            // Setting anchored forces the joint to be rebuilt; with havePoint cleared, Make
            // captures the part's current position.
            havePoint = false;
            anchored = true;
        }

        public override string GetModuleDisplayName() { return "Ground Anchor"; }

        public override string GetInfo()
        {
            return "Holds the tower to the ground where it stands (like a launch clamp that never lets go). Launch it attached to the booster; staging separates it and it stays planted.";
        }
    }
}
