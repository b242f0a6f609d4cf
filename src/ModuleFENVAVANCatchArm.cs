using UnityEngine;

namespace FENVAVAN.StarCraft
{
    /// <summary>
    /// A catch arm of the Robotic Tower tally-arm. Registers the arm's rail transform
    /// (railTransformName, an invisible marker) so a booster catch pin can tell whether it
    /// has come down on the rail, which is railLength long.
    /// </summary>
    public class ModuleFENVAVANCatchArm : PartModule
    {
        [KSPField] public string railTransformName = "CatchRail";
        /// <summary>
        /// A pin counts as on the rail within half this length plus 0.2 m along the rail's z axis.
        /// For 6 m that is ±3.2 m.
        /// </summary>
        [KSPField] public float railLength = 6f;

        public Transform Rail { get; private set; }

        public override void OnStart(StartState state)
        {
            Rail = part.FindModelTransform(railTransformName);
            // With no rail transform, Rail stays null and the pins skip this arm.
            if (Rail == null)
                Debug.LogWarning("[FENVAVAN] ModuleFENVAVANCatchArm: no transform '" + railTransformName + "' in " + part.partInfo.name);
        }

        public override string GetModuleDisplayName() { return "Catch Rail"; }

        public override string GetInfo()
        {
            return "A rail the booster's catch pins can rest on (" + railLength.ToString("F1") + " m).";
        }
    }
}
