/*
 * Installs a Harmony prefix on ModuleControlSurface.GetPotentialTorque once at startup, so control
 * surfaces that also implement IKAESAControl answer the torque query themselves while all other
 * control surfaces run the original method unchanged.
 */
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace FENVAVAN.StarCraft
{
    /// <summary>
    /// Patches ModuleControlSurface.GetPotentialTorque so that modules implementing
    /// IKAESAControl report their own potential torque to attitude controllers
    /// (MechJeb / autopilots).
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class FENVAVANStarCraftPatcher : MonoBehaviour
    {
        private void Awake()
        {
            try
            {
                var harmony = new Harmony("fenvavan.starcraft.flaps");
                // The parameter-type array selects the overload taking two Vector3 values by
                // reference, matching the ref parameters of TorquePrefix.
                MethodInfo target = typeof(ModuleControlSurface).GetMethod(
                    "GetPotentialTorque",
                    BindingFlags.Instance | BindingFlags.Public,
                    null,
                    new[] { typeof(Vector3).MakeByRefType(), typeof(Vector3).MakeByRefType() },
                    null);
                MethodInfo prefix = typeof(FENVAVANStarCraftPatcher).GetMethod(
                    "TorquePrefix", BindingFlags.Static | BindingFlags.Public);
                harmony.Patch(target, prefix: new HarmonyMethod(prefix));
                Debug.Log("[FENVAVAN] ModuleControlSurface.GetPotentialTorque patched for ModuleFENVAVANFlap (MechJeb / autopilots)");
            }
            catch (System.Exception e)
            {
                // Any failure is logged and swallowed, so loading continues without the patch.
                Debug.LogError("[FENVAVAN] Harmony patch for the flaps failed: " + e);
            }
        }

        /// <summary>
        /// Harmony binds __instance to the patched object and pos/neg by name to the original's
        /// parameters; returning false skips the original method.
        /// </summary>
        public static bool TorquePrefix(ModuleControlSurface __instance,
                                        ref Vector3 pos, ref Vector3 neg)
        {
            var control = __instance as IKAESAControl;
            if (control == null)
                return true;
            // Overwrites the caller's pos and neg with the interface's values.
            control.GetPotentialTorque(out pos, out neg);
            return false;
        }
    }
}
