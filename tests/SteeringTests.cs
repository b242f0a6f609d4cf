/*
 * Steering tests for the grid fins, the flaps and the shared control allocator, driven through
 * Game.Do script commands and then read back from module fields, paw text, model transforms and
 * rigidbody forces. Each fin or flap takes its share of the pilot's pitch, roll and yaw from
 * FENVAVANControlAllocator, slews toward it at a fixed rate, and applies or reports force. The
 * allocator is also called directly with Fixed members whose unit torque is set by hand. This
 * makes its gains, clamping and refusals checkable in exact numbers.
 */
using System.Collections.Generic;
using FENVAVAN.StarCraft;
using UnityEngine;
using Xunit;

public class SteeringTests
{
    [Fact]
    public void GridFinsTurnTheirShareOfThePilotsCommandIntoLatticeForce()
    {
        var g = new Game();
        // The booster must be moving, here falling at 100 m/s, for airflow to exist; 0.02 s is one
        // physics step.
        g.Do("scene flight", "velocity Booster 0 -100 0", "controls 1 0 0", "wait 0.02");
        var a = g.Module<ModuleFENVAVANGridFin>("FinA");
        Assert.Equal(1f, a.shownCommand, 3);
        Assert.Equal(0.6f, a.shownAngle, 3);                                // slew: 30°/s for one step
        // FinB gets no pitch share, while FinC below gets the opposite sign, so the allocator
        // splits one command by each fin's place on the vessel.
        Assert.Equal(0f, g.Module<ModuleFENVAVANGridFin>("FinB").shownCommand, 3);
        string paw = g.Do("wait 1", "paw FinA");
        Assert.Contains("Fin angle: 30.0°", paw);
        Assert.Contains("Flow through cells: 30.0°", paw);
        // After a full second the fin has reached its 30° limit, and with the booster falling
        // straight the flow meets the cells at that same angle.
        Assert.Contains("Fin force: 25.2 kN", paw);
        Assert.Equal(30f, Game.Turned(g.Part("FinA").FindModelTransform("fin"), 0), 2);
        // The force shown in the menu is the one put on the part's rigidbody, so the two agree to
        // 0.1 kN.
        Assert.Equal(25.2f, g.Part("FinA").Rigidbody.force.magnitude, 1);   // applied to the part, in kN
        Assert.Equal(-1f, g.Module<ModuleFENVAVANGridFin>("FinC").shownCommand, 3);
        // roll goes to every fin; an axis switched off leaves the fin out of it
        g.Do("set FinA useRoll off", "controls 0 1 0", "wait 0.02");
        // With useRoll off, FinA's command drops to 0 under pure roll, while FinB, still on roll,
        // takes -1.
        Assert.Equal(0f, a.shownCommand, 3);
        Assert.Equal(-1f, g.Module<ModuleFENVAVANGridFin>("FinB").shownCommand, 3);
        g.Do("set FinA finAuthority 50", "controls 1 0 0", "wait 2");
        // finAuthority 50 halves the travel: half of the 30° maximum is 15°, which 2 s at 30°/s
        // reaches and holds.
        Assert.Equal(15f, a.shownAngle, 2);
        // past Mach 1, FinD's own MACH_EFFECTS axial row (2.75 at Mach 1.18) against the built-in 2.11
        g.Do("air 1.2 340", "velocity Booster 0 -400 0", "wait 0.1");
        // The two fins differ only in their Mach data, so the ratio of their forces isolates that
        // data.
        Assert.Equal(1.31f, g.Module<ModuleFENVAVANGridFin>("FinD").shownForce / g.Module<ModuleFENVAVANGridFin>("FinB").shownForce, 2);
    }

    [Fact]
    public void ALockedPackedOrShieldedFinGivesNoForce()
    {
        var g = new Game();
        // One second of full pitch puts FinA at 30° before it is locked.
        g.Do("scene flight", "velocity Booster 0 -100 0", "controls 1 0 0", "wait 1", "action FinA ActLock", "wait 0.5");
        var a = g.Module<ModuleFENVAVANGridFin>("FinA");
        Assert.Equal(15f, a.shownAngle, 2);                                 // eases back at 30°/s
        // A locked fin takes no command at all, not merely a zero deflection.
        Assert.Equal(0f, a.shownCommand);
        g.Do("wait 0.5");
        // 30° eased back at 30°/s takes 1 s, so after the second half second the fin is flat.
        Assert.Equal(0f, a.shownAngle, 3);
        // A locked fin offers no potential torque to an autopilot either.
        Assert.Contains("torque pos (0.00, 0.00, 0.00)", g.Do("torque FinA"));
        g.Do("action FinA ActToggle", "wait 0.02");
        Assert.Equal("Control", a.finMode);
        // ActToggle flips between Control and Locked. After two toggles and ActControl the mode is
        // Control, and setting finMode directly still takes effect.
        g.Do("action FinA ActToggle", "action FinA ActControl", "set FinA finMode Locked", "wait 0.02");
        Assert.Equal("Locked", a.finMode);
        g.Part("FinB").ShieldedFromAirstream = true;
        g.Do("wait 0.02");
        // A shielded fin reports no force and puts none on its rigidbody, though it is unlocked
        // and in the airflow.
        Assert.Equal(0f, g.Module<ModuleFENVAVANGridFin>("FinB").shownForce);
        Assert.Equal(Vector3.zero, g.Part("FinB").Rigidbody.force);
        // Packing the booster stops FinC's force the same way.
        g.Do("pack Booster", "wait 0.02");
        Assert.Equal(0f, g.Module<ModuleFENVAVANGridFin>("FinC").shownForce);
        Assert.Equal(Vector3.zero, g.Part("FinC").Rigidbody.force);
    }

    /// <summary>
    /// Adds a fin part under Engines with a finPivot &gt; fin transform chain and a
    /// ModuleFENVAVANGridFin whose MACH_EFFECTS node holds the given key rows.
    /// </summary>
    static Part Fin(Game g, string name, string machRows)
    {
        Part engines = g.Part("Engines");
        return g.Scene.AddPart(engines.vessel, name, engines, new Vector3(2.5f, 25f, 0f), Quaternion.identity, m =>
        {
            var pivot = new GameObject("finPivot").transform;
            pivot.SetParent(m, false);
            new GameObject("fin").transform.SetParent(pivot, false);
        }, "MODULE\n{\nname = ModuleFENVAVANGridFin\nMACH_EFFECTS\n{\n" + machRows + "\n}\n}");
    }

    [Fact]
    public void InTheEditorTheTestDeflectionTurnsTheFinAndTheLiftQueryAnswers()
    {
        var g = new Game();
        // Of these rows only the first and last parse as full rows: one has a non-number, one has
        // a single value, and the last uses commas.
        Fin(g, "Doubled", "key = 0 2 1\nkey = 0.5 x 1\nkey = 0.7\nkey = 5, 2, 1");
        // The second row here has only two values, which leaves one good row.
        Fin(g, "OneRow", "key = 0 2 1\nkey = 1 2");
        string set = g.Do("scene editor", "set FinA editorTest 45", "set Doubled editorTest 20", "set OneRow editorTest 20");
        // 45° asked for is held to the fin's 30° maximum.
        Assert.Contains("Test deflection: 30°", set);                       // held to maxDeflection
        g.Do("wait 0.02");
        // In the editor the test deflection turns the model's fin transform just as flight
        // commands do.
        Assert.Equal(30f, Game.Turned(g.Part("FinA").FindModelTransform("fin"), 0), 2);
        // The lift query takes an airflow velocity and answers with magnitude, direction and point
        // of action.
        Assert.Contains("lift 17.25 kN along (0.00, 0.00, 1.00) at (3.71, 29.96, 5.97)", g.Do("lift FinA 0 100 0"));
        string flat = g.Do("set FinA editorTest 0", "wait 0.02", "lift FinA 0 100 0");
        // At zero deflection both lift and its direction are zero.
        Assert.Contains("lift 0.00 kN along (0.00, 0.00, 0.00)", flat);
        // MACH_EFFECTS: two good rows replace the Mach keys (slope doubled); one good row changes nothing
        g.Do("set FinA editorTest 20", "wait 0.02");
        string plain = g.Do("lift FinA 0 300 0"), doubled = g.Do("lift Doubled 0 300 0"), oneRow = g.Do("lift OneRow 0 300 0");
        // Only the text before " at " is compared, so the magnitude and direction count and the
        // point of action does not.
        Assert.Equal(plain.Split(" at ")[0], oneRow.Split(" at ")[0]);
        Assert.NotEqual(plain.Split(" at ")[0], doubled.Split(" at ")[0]);
    }

    [Fact]
    public void FlapsFoldFromTheirRestAngleByModeAndCommand()
    {
        var g = new Game();
        // falling belly first, pitch folds the front pair one way and the aft pair the other
        g.Do("scene flight", "velocity Ship 0 0 -80", "controls 1 0 0", "wait 0.02");
        var fl = g.Module<ModuleFENVAVANFlap>("FlapFL");
        Assert.Equal(-1f, fl.flapCommand, 3);
        // One 0.02 s step at 40°/s moves the flap 0.8° from its 39° rest.
        Assert.Equal(39.8f, fl.currentFold, 3);                             // 40°/s from 39°
        string paw = g.Do("wait 1", "paw FlapFL");
        Assert.Contains("Flap angle: 59°", paw);                            // rest 39° plus the 20° range
        Assert.Contains("Flap command: -1.00", paw);
        Assert.Equal(59f, g.Module<ModuleFENVAVANFlap>("FlapFR").currentFold, 1);
        // The aft pair folds the other way from its rest under the same pitch.
        Assert.Equal(21.6f, g.Module<ModuleFENVAVANFlap>("FlapAL").currentFold, 1);
        // The model's control-surface transform turns by the negative of the fold.
        Assert.Equal(-59f, Game.Turned(g.Part("FlapFL").FindModelTransform("obj_ctrlSrf"), 0), 2);
        // roll folds the left pair one way and the right pair the other
        g.Do("controls 0 1 0", "wait 1");
        // Under pure roll the commands differ in size between flaps, because each gets its own
        // share of the allocator's output.
        Assert.Equal(-0.769f, fl.flapCommand, 3);
        Assert.Equal(0.870f, g.Module<ModuleFENVAVANFlap>("FlapFR").flapCommand, 3);
        Assert.Equal(-0.884f, g.Module<ModuleFENVAVANFlap>("FlapAL").flapCommand, 3);
        // Retracting folds to 90° and drops the command to 0, whatever the pilot asks.
        g.Do("action FlapFL FenvavanRetract", "wait 2");
        Assert.Equal(90f, fl.currentFold);
        Assert.Equal(0f, fl.flapCommand);
        // Extending unfolds fully to 0°. From 90° at 40°/s that takes 2.25 s, inside the 2.5 s
        // waited.
        g.Do("action FlapFL FenvavanExtend", "wait 2.5");
        Assert.Equal(0f, fl.currentFold);
        g.Do("action FlapFL FenvavanToggleRetract");
        Assert.Equal("Retracted", fl.flapMode);
        g.Do("action FlapFL FenvavanToggleRetract");
        Assert.Equal("Control", fl.flapMode);
        // After Extended mode is left for Control with the controls centred, the flap settles on
        // its new 80° rest.
        g.Do("set FlapFL flapMode Extended", "action FlapFL FenvavanControl", "set FlapFL restFold 80", "controls 0 0 0", "wait 3");
        Assert.Equal(80f, fl.currentFold, 3);
    }

    [Fact]
    public void InTheEditorAFlapEasesToItsUncommandedAngle()
    {
        var g = new Game();
        // restFold is held to maxFold, so 120 becomes 90.
        Assert.Contains("Rest angle: 90°", g.Do("scene editor", "set FlapFL restFold 120"));   // the slider stops at maxFold
        g.Do("wait 1");
        // From the 39° rest toward 90° at 40°/s, one second gives 79°.
        Assert.Equal(79f, g.Module<ModuleFENVAVANFlap>("FlapFL").currentFold, 2);
        g.Do("wait 1");
        // The second second reaches 90° and stops there rather than overshooting.
        Assert.Equal(90f, g.Module<ModuleFENVAVANFlap>("FlapFL").currentFold, 2);
    }

    [Fact]
    public void AnAutopilotAskingTheStockMethodGetsTheFlapsOwnTorque()
    {
        var g = new Game();
        g.Do("scene flight", "velocity Ship 0 -80 0", "wait 0.02");
        var fl = g.Module<ModuleFENVAVANFlap>("FlapFL");
        ((ModuleControlSurface)fl).GetPotentialTorque(out Vector3 pos, out Vector3 neg);
        ((IKAESAControl)fl).GetPotentialTorque(out Vector3 own, out _);
        Assert.True(pos.magnitude > 1f);
        Assert.Equal(own, pos);
        // The flap reports the same torque for both directions.
        Assert.Equal(pos, neg);
        Assert.Contains("ModuleFENVAVANFlap torque pos " + pos, g.Do("torque FlapFL"));
        // Potential torque needs airflow: the standing booster's fin offers none until the booster
        // is given a velocity.
        Assert.Contains("ModuleFENVAVANGridFin torque pos (0.00, 0.00, 0.00)", g.Do("torque FinA"));   // the booster stands still
        Assert.DoesNotContain("(0.00, 0.00, 0.00)", g.Do("velocity Booster 0 -100 0", "torque FinA"));
        // A retracted flap offers no torque, and right after extending, still folded, neither does
        // it.
        Assert.Contains("torque pos (0.00, 0.00, 0.00)", g.Do("action FlapFL FenvavanRetract", "torque FlapFL"));
        Assert.Contains("torque pos (0.00, 0.00, 0.00)", g.Do("action FlapFL FenvavanExtend", "torque FlapFL"));
    }

    /// <summary>A member of the array with a fixed unit torque.</summary>
    class Fixed : IKAESAControl
    {
        public Vector3 unit;
        public bool FenvavanActive => true;
        /// <summary>
        /// Ignores the centre of mass and reference transform and returns the fixed unit every
        /// time.
        /// </summary>
        public Vector3 UnitTorque(Vector3 com, Transform rt) => unit;
        public void GetPotentialTorque(out Vector3 pos, out Vector3 neg) { pos = neg = Vector3.zero; }
    }

    [Fact]
    public void TheAllocatorSharesTheCommandAndClampsIt()
    {
        var g = new Game();
        Vessel v = g.Part("FlapFL").vessel;
        var both = new Fixed { unit = new Vector3(1f, 0f, 1f) };
        var list = new List<IKAESAControl> { both };
        v.ctrlState.pitch = 1f;
        v.ctrlState.yaw = 1f;
        // With one member whose unit torque is (1, 0, 1), pitch and yaw each get a full gain of 1,
        // and roll gets 0.
        Assert.True(FENVAVANControlAllocator.Allocate(v, list, both, out float gp, out float gr, out float gy, out _));
        Assert.Equal(1f, gp, 3);
        Assert.Equal(0f, gr, 3);
        Assert.Equal(1f, gy, 3);
        // Pitch and yaw each add a share of size 1 and the sum of -2 is clamped to -1.
        Assert.Equal(-1f, FENVAVANControlAllocator.Command(v, list, both, false, false, false));   // -2 clamped
        // With the first flag set, only the yaw share remains, giving -1 unclamped.
        Assert.Equal(-1f, FENVAVANControlAllocator.Command(v, list, both, true, false, false), 3);  // yaw alone
        // With the first and third flags both set, nothing is left to command.
        Assert.Equal(0f, FENVAVANControlAllocator.Command(v, list, both, true, false, true));
        // two members on pitch share it: each gets full gain, the array's full torque is twice one member's
        var second = new Fixed { unit = new Vector3(1f, 0f, 0f) };
        var pair = new List<IKAESAControl> { new Fixed { unit = new Vector3(1f, 0f, 0f) }, second };
        // Two members share the pitch axis. Each gets gain 1 and the reported full torque adds
        // their x parts: 1 + 1 = 2.
        Assert.True(FENVAVANControlAllocator.Allocate(v, pair, second, out gp, out _, out _, out Vector3 full));
        Assert.Equal(1f, gp, 3);
        Assert.Equal(2f, full.x, 2);
        // no authority, or a control not in the list: nothing
        var none = new List<IKAESAControl> { new Fixed { unit = Vector3.zero } };
        // A member with a zero unit torque has no authority, so Allocate refuses and Command
        // returns 0.
        Assert.False(FENVAVANControlAllocator.Allocate(v, none, none[0], out _, out _, out _, out _));
        Assert.Equal(0f, FENVAVANControlAllocator.Command(v, none, none[0], false, false, false));
        // Asking for a member that is not in the list is refused as well.
        Assert.False(FENVAVANControlAllocator.Allocate(v, pair, both, out _, out _, out _, out _));
    }
}
