using UnityEngine;

// Turns off the mesh renderer of the model's 'envelope' mesh(es), leaving the
// rest of the part visible.
//
// Config: MODULE { name = ModuleFENVAVANHideEnvelope envelopeName = atmofx_envelope }

namespace FENVAVAN.StarCraft {
    public class ModuleFENVAVANHideEnvelope : PartModule {
        [KSPField] public string envelopeName = "atmofx_envelope";

        public override void OnStart(PartModule.StartState state) {
            base.OnStart(state);
            Hide();
        }

        /// <summary>
        /// Hidden on both awake and start, so the renderer is off as early as possible.
        /// </summary>
        public override void OnAwake() {
            base.OnAwake();
            Hide();
        }

        private void Hide() {
            if (part == null) return;
            foreach (Transform t in part.FindModelTransforms(envelopeName)) {
                MeshRenderer mr = t.GetComponent<MeshRenderer>();
                // Only the renderer is disabled; the object stays active.
                if (mr != null) mr.enabled = false;
            }
        }
    }
}
