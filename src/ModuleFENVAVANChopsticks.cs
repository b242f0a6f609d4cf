using UnityEngine;

namespace FENVAVAN.StarCraft {
	/// <summary>
	/// Pinch arms for the launch tower. Both arms turn together, mirrored.
	///
	/// 0° is fully closed, the catch pose. Positive opens them, limited to
	/// maxOpen.
	///
	/// While a booster is held by catch pins linked to this part, the arms
	/// hold still and any new target is reset to the current angle.
	/// </summary>
	public class ModuleFENVAVANChopsticks : PartModule {
		const string GRP = "fenvavanChopsticks";
		const string GRP_NAME = "Chopsticks";

		#region KSP fields
		/// <summary>0 = closed (catch pose), positive = open</summary>
		[KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true,
			guiName = "Arms open", guiUnits = "°", groupName = GRP, groupDisplayName = GRP_NAME),
			UI_FloatRange(minValue = 0f, maxValue = 70f, stepIncrement = 1f, scene = UI_Scene.All)]
		public float targetOpen;

		[KSPField] public string leftArmName = "ArmL";
		[KSPField] public string rightArmName = "ArmR";

		/// <summary>which way each arm goes for positive openAngle</summary>
		[KSPField] public float leftOpenSign = -1f;
		[KSPField] public float rightOpenSign = 1f;

		/// <summary>open limit</summary>
		[KSPField] public float maxOpen = 70f;

		[UI_FloatRange(minValue = 1f, maxValue = 20f, stepIncrement = 1f, scene = UI_Scene.All)]
		[KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true,
			guiName = "Arm speed", guiUnits = "°/s", groupName = GRP, groupDisplayName = GRP_NAME)]
		public float speed = 8f;

		[KSPField(isPersistant = true)] public float currentOpen;
		[KSPField(guiActive = true, guiName = "Arms", groupName = GRP, groupDisplayName = GRP_NAME)]
		public string status = "Closed";
		#endregion

		Transform armL;
		Transform armR;
		Quaternion restL;   // local rotation of the arm at closed
		Quaternion restR;
		float caughtCheck;
		bool caught;        // something is held - don't move out from under it
		bool warned;
		#region PartModule
		public override void OnStart(StartState state) {
			armL = part.FindModelTransform(leftArmName);
			armR = part.FindModelTransform(rightArmName);
			// Rest rotations are read once, before any Apply, and Apply always works from them, so
			// angles never accumulate.
			if (armL != null) restL = armL.localRotation;
			if (armR != null) restR = armR.localRotation;
			if (armL == null || armR == null)
				Debug.LogWarning("[FENVAVAN] ModuleFENVAVANChopsticks: arm transforms not found in " + part.partInfo.name);

			// The slider limit follows maxOpen from the part config, so the attribute's 70 is only
			// a default.
			foreach (var c in new UI_Control[] { Fields["targetOpen"].uiControlEditor, Fields["targetOpen"].uiControlFlight }) {
				var range = c as UI_FloatRange;
				if (range != null) range.maxValue = maxOpen;
			}
			// A saved target can exceed a smaller maxOpen, so it is pulled back into range.
			targetOpen = Mathf.Clamp(targetOpen, 0f, maxOpen);
			// Outside flight the arms start at the target pose; in flight the saved currentOpen
			// stands and the arms move from there.
			if (!HighLogic.LoadedSceneIsFlight) currentOpen = targetOpen;
			Apply();
		}

		public void Update() {
			// editor: snap straight to the target
			if (HighLogic.LoadedSceneIsEditor) { currentOpen = targetOpen; Apply(); }
		}

		public void FixedUpdate() {
			if (!HighLogic.LoadedSceneIsFlight) return;

			// The vessel scan runs every 0.5 s of game time; between scans the last result stands.
			caughtCheck -= TimeWarp.fixedDeltaTime;
			if (caughtCheck <= 0f) {
				caughtCheck = 0.5f;
				caught = BoosterCaught();
			}

			// a held booster means the arms stay where they are until the pins let go
			if (caught) {
				// While held, any new target is pulled back to the current angle, so the arms stay
				// put after the pins release.
				if (Mathf.Abs(targetOpen - currentOpen) > 0.01f) {
					targetOpen = currentOpen;
					// The message shows once per hold; it re-arms when the booster is no longer
					// caught.
					if (!warned) {
						ScreenMessages.PostScreenMessage(
							"Chopsticks: a booster is held on the rails - release its catch pins first", 4f);
						warned = true;
					}
				}
				status = "Holding a booster";
				return;
			}
			warned = false;

			// At 8°/s and a 0.02 s step that is 0.16° per step, so 0 to 70° takes about 8.75 s.
			float step = speed * TimeWarp.fixedDeltaTime;
			if (Mathf.Abs(targetOpen - currentOpen) > 0.001f) {
				currentOpen = Mathf.MoveTowards(currentOpen, targetOpen, step);
				Apply();
				status = targetOpen > currentOpen ? "Opening" : "Closing";
			} else {
				// Under 0.5° reads as closed.
				status = currentOpen < 0.5f ? "Closed" : "Open " + currentOpen.ToString("F0") + "°";
			}
		}

		/// <summary>
		/// Both arms turn about their own local up axis from their rest
		/// rotation, each in the direction of its open sign.
		/// </summary>
		void Apply() {
			if (armL != null) armL.localRotation = restL * Quaternion.AngleAxis(leftOpenSign * currentOpen, Vector3.up);
			if (armR != null) armR.localRotation = restR * Quaternion.AngleAxis(rightOpenSign * currentOpen, Vector3.up);
		}

		/// <summary>
		/// Whether a catch pin on another loaded vessel reports this part
		/// as the arm it is caught on.
		/// </summary>
		bool BoosterCaught() {
			var vessels = FlightGlobals.VesselsLoaded;
			for (int v = 0; v < vessels.Count; v++) {
				// Pins on the tower's own vessel are ignored.
				if (vessels[v] == vessel) continue;
				var parts = vessels[v].parts;
				for (int i = 0; i < parts.Count; i++) {
					var pins = parts[i].FindModulesImplementing<ModuleFENVAVANCatchPin>();
					// caughtArmId 0 means no catch, so it never matches a part.
					for (int p = 0; p < pins.Count; p++)
						if (pins[p].caughtArmId != 0 && pins[p].caughtArmId == part.flightID) return true;
				}
			}
			return false;
		}

		public string StateText { get { return status; } }
		public float OpenAngle { get { return currentOpen; } }
		#endregion

		#region Static

		/// <summary>Nearest chopsticks within range, for whatever needs it.</summary>
		public static ModuleFENVAVANChopsticks Nearest(Vector3 from, float range, out float dist) {
			ModuleFENVAVANChopsticks best = null;
			dist = range;
			var vessels = FlightGlobals.VesselsLoaded;
			for (int v = 0; v < vessels.Count; v++) {
				// This skips vessels whose root is more than twice the range away (range*range*4
				// is (2*range) squared).
				if ((vessels[v].transform.position - from).sqrMagnitude > range * range * 4f) continue;
				var parts = vessels[v].parts;
				for (int i = 0; i < parts.Count; i++) {
					var m = parts[i].FindModuleImplementing<ModuleFENVAVANChopsticks>();
					if (m == null) continue;
					float d = Vector3.Distance(parts[i].transform.position, from);
					// dist starts at range, so only parts within range qualify; on a tie the later
					// part wins. With none found this returns null and dist stays at range.
					if (d <= dist) { dist = d; best = m; }
				}
			}
			return best;
		}
		#endregion
		#region Actions

		[KSPEvent(guiActive = true, guiActiveEditor = true, guiActiveUnfocused = true, externalToEVAOnly = false,
			unfocusedRange = 2500f, guiName = "Open arms", groupName = GRP, groupDisplayName = GRP_NAME)]
		public void OpenArms() { targetOpen = maxOpen; }

		[KSPEvent(guiActive = true, guiActiveEditor = true, guiActiveUnfocused = true, externalToEVAOnly = false,
			unfocusedRange = 2500f, guiName = "Close arms", groupName = GRP, groupDisplayName = GRP_NAME)]
		public void CloseArms() { targetOpen = 0f; }

		[KSPEvent(guiActive = true, guiActiveUnfocused = true, externalToEVAOnly = false,
			unfocusedRange = 2500f, guiName = "Arms: stop here", groupName = GRP, groupDisplayName = GRP_NAME)]
		public void StopArms() { targetOpen = currentOpen; }

		[KSPAction("Open arms")] public void ActOpen(KSPActionParam p) { OpenArms(); }
		[KSPAction("Close arms")] public void ActClose(KSPActionParam p) { CloseArms(); }
		[KSPAction("Open / close arms")] public void ActToggle(KSPActionParam p) {
			// Any target above 0.5° counts as open.
			if (targetOpen > 0.5f) CloseArms(); else OpenArms();
		}
		#endregion

		public override string GetModuleDisplayName() { return GRP_NAME; }
		public override string GetInfo() {
			return "Both arms turn together about the pivot, mirrored: 0° = closed (catch pose) to "
				+ maxOpen.ToString("F0") + "° open. They hold still while a booster hangs on the rails.";
		}
	}
}
