/*
 * Shows or hides the model objects named in a comma-separated list, keeping the on/off state in a
 * persisted flag. OnStart puts the toggle button into the configured part-menu group and applies
 * the saved state. The button and the three actions each set or flip the flag, then Apply relabels
 * the button and activates or deactivates every matching transform.
 */
using UnityEngine;

// Toggles visibility of named model objects — part-menu button and action groups.
//
// Config:
//   MODULE
//   {
//       name            = ModuleFENVAVANToggleObjects
//       objectNames     = FENVAVAN_TractorBeam           // comma-separated Unity object names
//       onGuiName       = Laser: on                   // label of the click that turns ON
//       offGuiName      = Laser: off
//       groupName       = fenvavanLaser                  // part-menu group
//       groupDisplayName = Laser
//   }
namespace FENVAVAN.StarCraft {
    public class ModuleFENVAVANToggleObjects : PartModule {
        [KSPField] public string objectNames = "";
        [KSPField] public string onGuiName = "Laser: on";
        [KSPField] public string offGuiName = "Laser: off";
        [KSPField] public string groupName = "fenvavanLaser";
        [KSPField] public string groupDisplayName = "Laser";

        [KSPField(isPersistant = true)] public bool isOn = false;

        public override void OnStart(PartModule.StartState state) {
            base.OnStart(state);
            var ev = Events["EventToggle"];
            // The group is assigned here because it comes from configurable fields rather than
            // fixed attribute values.
            if (ev != null) ev.group = new BasePAWGroup(groupName, groupDisplayName, false);
            Apply();
        }

        /// <summary>
        /// Apply replaces this label each time, so it always names what the next click does.
        /// </summary>
        [KSPEvent(guiActive = true, guiActiveEditor = true, guiName = "Laser: on")]
        public void EventToggle() { isOn = !isOn; Apply(); }

        [KSPAction("Laser: on/off")] public void ActionToggle(KSPActionParam p) { isOn = !isOn; Apply(); }
        [KSPAction("Laser: on")] public void ActionOn(KSPActionParam p) { isOn = true; Apply(); }
        [KSPAction("Laser: off")] public void ActionOff(KSPActionParam p) { isOn = false; Apply(); }

        private void Apply() {
            // While on, the button offers offGuiName; while off, onGuiName.
            Events["EventToggle"].guiName = isOn ? offGuiName : onGuiName;
            if (string.IsNullOrEmpty(objectNames) || part == null) return;
            // Names are trimmed; empty entries from stray commas are skipped.
            foreach (string name in objectNames.Split(',')) {
                string n = name.Trim();
                if (n.Length == 0) continue;
                Transform[] ts = part.FindModelTransforms(n);
                for (int i = 0; i < ts.Length; i++) {
                    // switching on restores the unit scale
                    if (isOn) ts[i].localScale = Vector3.one;
                    // SetActive is called only when the state actually differs.
                    if (ts[i].gameObject.activeSelf != isOn) ts[i].gameObject.SetActive(isOn);
                }
            }
        }

        public override string GetInfo() {
            return "Laser links: turn the beams on or off from the part menu or an action group.";
        }
    }
}
