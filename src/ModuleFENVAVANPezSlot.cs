/*
 * Every 0.3 s in the editor or in flight, finds the rack holding this part through
 * ModuleFENVAVANPezDispenser.FindRack and locates the part in the rack's Stack() list. It shows
 * the part's place counted from the end of that list, and whether its misalignment against the
 * rack part is within the rack's misalignLimit.
 */
using UnityEngine;

namespace FENVAVAN.StarCraft
{
    /// <summary>
    /// Goes on a Globelink (FENVAVAN-0022). Shows where this one sits in its PEZ rack's loading
    /// stack: number from the front, count, and "next out" / "out last" markers.
    /// </summary>
    public class ModuleFENVAVANPezSlot : PartModule
    {
        private const string G = "fenvavanPezSlot";
        private const string GN = "PEZ";

        [KSPField(guiActive = true, guiActiveEditor = true, guiName = "Place in the PEZ", groupName = G, groupDisplayName = GN)]
        public string slotText = "-";

        [KSPField(guiActive = true, guiActiveEditor = true, guiName = "Lined up with the door", groupName = G, groupDisplayName = GN)]
        public string alignText = "-";

        private float timer;

        public void Update()
        {
            if (!HighLogic.LoadedSceneIsEditor && !HighLogic.LoadedSceneIsFlight) return;
            timer -= Time.deltaTime;
            if (timer > 0f) return;
            // A 0.3 s throttle keeps the rack lookup and stack scan from running every frame.
            timer = 0.3f;
            ModuleFENVAVANPezDispenser rack = ModuleFENVAVANPezDispenser.FindRack(part);
            if (rack == null) { slotText = "not in a rack"; alignText = "-"; return; }
            var stack = rack.Stack();
            int from0 = stack.IndexOf(part);
            // A rack found but not listing this part is shown the same as having no rack.
            if (from0 < 0) { slotText = "not in a rack"; alignText = "-"; return; }
            // Counted from the list's end: in a 4-part stack, index 0 gives "4 of 4 (goes out
            // last)" and index 3 gives "1 of 4 (goes out first)". A single-part stack shows "goes
            // out first", because n == 1 is checked first.
            int n = stack.Count - from0;
            int total = stack.Count;
            slotText = n + " of " + total + (n == 1 ? " (goes out first)" : n == total ? " (goes out last)" : "");
            float mis = ModuleFENVAVANPezDispenser.MisalignDeg(part, rack.part);
            // Within the limit the text is "Yes". Otherwise the upside-down test picks the
            // message, or else the angle is shown rounded to whole degrees.
            alignText = mis <= rack.misalignLimit ? "Yes"
                      : (ModuleFENVAVANPezDispenser.UpsideDown(part, rack.part) ? "NO, upside down"
                      : "NO, turned " + mis.ToString("0") + "°");
        }

        public override string GetInfo()
        {
            return "Shows this Globelink's place in the PEZ rack stack and whether it faces the PEZ door the right way.";
        }
    }
}
