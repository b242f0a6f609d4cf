// Stand-in for the game's stock part modules that the plug-in reads, drives or patches, and for
// the staging in KSP.UI.Screens. Each is plain: the fields the plug-in uses and the little
// behaviour a job rests on.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ModuleEngines : PartModule
{
    [KSPField] public string engineID = "";
    [KSPField] public string thrustVectorTransformName = "thrustTransform";
    [KSPField(guiActive = true, guiActiveEditor = true, guiName = "Max thrust", guiUnits = " kN", guiFormat = "F0")]
    public float maxThrust;
    [KSPField] public float minThrust;
    [KSPField(guiActive = true, guiActiveEditor = true, guiName = "Fuel flow", guiUnits = " t/s", guiFormat = "F3")]
    public float maxFuelFlow;
    [KSPField] public float minFuelFlow;
    [KSPField] public float g = 9.80665f;
    public FloatCurve atmosphereCurve = new FloatCurve();
    public List<Transform> thrustTransforms = new List<Transform>();
    public List<float> thrustTransformMultipliers = new List<float>();
    public bool EngineIgnited;

    public override void OnStart(StartState state)
    {
        thrustTransforms = new List<Transform>(part.FindModelTransforms(thrustVectorTransformName));
    }

    public override void OnActive() { EngineIgnited = true; }
}

/// <summary>A door or similar: the player opens or closes it and animTime runs to 1 or 0 over a second.</summary>
public class ModuleAnimateGeneric : PartModule
{
    [KSPField] public string animationName = "";
    [KSPField(isPersistant = true)] public float animTime;

    float target;

    [KSPEvent(guiActive = true, guiActiveEditor = true, guiName = "Open")]
    public void Toggle()
    {
        target = target > 0.5f ? 0f : 1f;
        Events["Toggle"].guiName = target > 0.5f ? "Close" : "Open";
    }

    public void FixedUpdate() { animTime = Mathf.MoveTowards(animTime, target, TimeWarp.fixedDeltaTime); }
}

public class ModuleDecouple : PartModule
{
    [KSPField] public string explosiveNodeID = "top";
    public bool isDecoupled;

    /// <summary>Separates the part attached at explosiveNodeID, whichever of the two is the child.</summary>
    public void Decouple()
    {
        AttachNode n = part.FindAttachNode(explosiveNodeID);
        Part other = n != null ? n.attachedPart : null;
        if (other == null) return;
        if (other.parent == part) other.decouple();
        else if (part.parent == other) part.decouple();
        isDecoupled = true;
    }
}

public class ModuleLiftingSurface : PartModule
{
    [KSPField] public float deflectionLiftCoeff = 1f;

    public override string GetInfo() => "Lift coefficient: " + deflectionLiftCoeff.ToString("F2");
}

/// <summary>
/// Finds ctrlSurface by transformName and keeps its rest rotation in neutral; in flight its
/// FixedUpdate calls CtrlSurfaceUpdate, in the editor its Update calls CtrlSurfaceEditorUpdate.
/// </summary>
public class ModuleControlSurface : ModuleLiftingSurface
{
    [KSPField] public string transformName = "obj_ctrlSrf";
    [KSPField] public float ctrlSurfaceRange = 20f;
    [KSPField] public float actuatorSpeed = 25f;
    [KSPField(isPersistant = true)] public float authorityLimiter = 100f;
    [KSPField(isPersistant = true)] public bool ignorePitch, ignoreRoll, ignoreYaw;
    public Transform ctrlSurface;
    public Transform baseTransform;
    public Quaternion neutral = Quaternion.identity;
    public float deflection;
    public float action;

    public override void OnStart(StartState state)
    {
        ctrlSurface = part.FindModelTransform(transformName);
        baseTransform = ctrlSurface;
        if (ctrlSurface != null) neutral = ctrlSurface.localRotation;
    }

    public void FixedUpdate()
    {
        if (HighLogic.LoadedSceneIsFlight && vessel != null)
            CtrlSurfaceUpdate(part.Rigidbody != null ? part.Rigidbody.velocity : Vector3.zero);
    }

    public void Update()
    {
        if (HighLogic.LoadedSceneIsEditor) CtrlSurfaceEditorUpdate(vessel != null ? vessel.CurrentCoM : part.transform.position);
    }

    protected virtual void CtrlSurfaceUpdate(Vector3 vel) { }
    protected virtual void CtrlSurfaceEditorUpdate(Vector3 CoM) { }

    /// <summary>The stock figure (none here); the plug-in's Harmony prefix replaces it for its own flaps.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetPotentialTorque(out Vector3 pos, out Vector3 neg)
    {
        pos = Vector3.zero;
        neg = Vector3.zero;
    }

    public override string GetInfo() => "Control surface: ±" + ctrlSurfaceRange.ToString("F0") + "°. " + base.GetInfo();
}

namespace Expansions.Serenity
{
    /// <summary>currentExtension moves toward targetExtension each fixed step while the motor is engaged and the servo unlocked.</summary>
    public class ModuleRoboticServoPiston : PartModule
    {
        [KSPField(isPersistant = true)] public float targetExtension;
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Extension", guiUnits = " m", guiFormat = "F3")]
        public float currentExtension;
        [KSPField] public float traverseVelocity = 0.5f;
        [KSPField(isPersistant = true)] public bool servoIsLocked;
        [KSPField(isPersistant = true)] public bool servoMotorIsEngaged = true;

        public void EngageServoLock() { servoIsLocked = true; }
        public void DisengageServoLock() { servoIsLocked = false; }
        public void EngageMotor() { servoMotorIsEngaged = true; }

        public void FixedUpdate()
        {
            if (servoMotorIsEngaged && !servoIsLocked)
                currentExtension = Mathf.MoveTowards(currentExtension, targetExtension, traverseVelocity * TimeWarp.fixedDeltaTime);
        }
    }
}

namespace KSP.UI.Screens
{
    /// <summary>The host's staging: activating a part's stage calls OnActive on its modules.</summary>
    public static class StageManager
    {
        public static void ActivateStageOf(Part p)
        {
            foreach (PartModule m in p.Modules) m.OnActive();
        }
    }
}
