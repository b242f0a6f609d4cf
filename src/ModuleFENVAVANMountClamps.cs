using UnityEngine;

namespace FENVAVAN.StarCraft
{
    /// <summary>
    /// Hold-down clamps of the booster launch mount (StarShipLaunchMount-KAESAswing). Plays the
    /// model's clamp animation (animationName) forward to retract the clamps and backward to
    /// extend them; activating the part's stage retracts them.
    /// Deployed/retracted state persists so staging the mount off keeps the arms retracted.
    /// </summary>
    public class ModuleFENVAVANMountClamps : PartModule
    {
        private const string GRP = "fenvavanMountClamps";
        private const string GRP_NAME = "Launch mount";

        [KSPField] public string animationName = "ClampsRetract";
        [KSPField] public float animSpeed = 1f;
        [KSPField(isPersistant = true)] public bool retracted;
        [KSPField(guiActive = true, guiActiveEditor = true, guiName = "Clamps", groupName = GRP, groupDisplayName = GRP_NAME)]
        public string status = "Holding";

        private Animation anim;

        public override void OnStart(StartState state)
        {
            // The Animation component lives on the part's model transform, not necessarily the
            // part root GameObject - search the whole part including the model.
            Animation[] anims = part.FindModelAnimators(animationName);
            if (anims != null && anims.Length > 0)
            {
                anim = anims[0];
                AnimationState s = anim[animationName];
                // ClampForever holds the clip at its end, so normalizedTime stays at 1 or 0 for
                // Update's end checks.
                if (s != null) s.wrapMode = WrapMode.ClampForever;
            }
            // The saved pose is applied at once on load, with no playback.
            SetPose(retracted ? 1f : 0f);
        }

        public override void OnActive()
        {
            // If the part is activated and the arms are out, pull them back.
            if (!retracted) Play(true);
        }

        private void SetPose(float t)
        {
            status = t > 0.5f ? "Retracted" : "Holding";
            if (anim == null) return;
            AnimationState s = anim[animationName];
            if (s == null) return;
            s.normalizedTime = t;
            // Speed 0 freezes the clip at t, and Sample applies that pose in the same frame.
            s.speed = 0f;
            s.weight = 1f;
            s.enabled = true;
            anim.Play(animationName);
            anim.Sample();
        }

        private void Play(bool retract)
        {
            // retracted is the target and is saved at once, so a save mid-animation loads in the
            // end pose.
            retracted = retract;
            status = retract ? "Retracting" : "Extending";
            // Outside flight, or with no clip, the end pose is set at once.
            if (anim == null || !HighLogic.LoadedSceneIsFlight) { SetPose(retract ? 1f : 0f); return; }
            AnimationState s = anim[animationName];
            if (s == null) { SetPose(retract ? 1f : 0f); return; }
            s.speed = retract ? animSpeed : -animSpeed;
            // A clip already at its end is moved to the other end so the full motion plays again.
            if (retract && s.normalizedTime >= 1f) s.normalizedTime = 0f;
            if (!retract && s.normalizedTime <= 0f) s.normalizedTime = 1f;
            s.enabled = true;
            anim.Play(animationName);
        }

        public void Update()
        {
            if (anim == null || !HighLogic.LoadedSceneIsFlight) return;
            // The status text doubles as state. Only the moving states are turned into their end
            // states here.
            if (status == "Retracting" || status == "Extending")
            {
                AnimationState s = anim[animationName];
                if (s == null) return;
                if (retracted && s.normalizedTime >= 1f) status = "Retracted";
                else if (!retracted && s.normalizedTime <= 0f) status = "Holding";
            }
        }

        [KSPEvent(guiActive = true, guiActiveEditor = true, guiName = "Retract clamps", groupName = GRP, groupDisplayName = GRP_NAME)]
        public void RetractClamps() { Play(true); }

        [KSPEvent(guiActive = true, guiActiveEditor = true, guiName = "Extend clamps", groupName = GRP, groupDisplayName = GRP_NAME)]
        public void ExtendClamps() { Play(false); }

        // Action group hooks.
        [KSPAction("Retract clamps")]
        public void ActRetract(KSPActionParam p) { Play(true); }

        [KSPAction("Extend clamps")]
        public void ActExtend(KSPActionParam p) { Play(false); }

        public override string GetModuleDisplayName() { return "Hold-down clamps"; }

        public override string GetInfo()
        {
            return "20 hold-down clamps and 2 booster quick disconnects that swing out of the way when the mount's stage fires (with the booster release). Retract / extend them from the part menu or action groups too.";
        }
    }
}
