/*
 * Tests of the tower's chopsticks and of the booster's catch pins, run through Game.Do script
 * commands in the flight or editor scene. Arms open and close mirrored at a set speed. An armed
 * pin near a chopsticks rail joins the booster to the arm with a ConfigurableJoint and turns off
 * collisions between them. The joint is dropped on release, on overload or on packing, and on
 * unpacking it is made again from the arm id the pin keeps. The booster can also command the
 * nearest tower's arms, which stay still while a booster is held.
 */
using FENVAVAN.StarCraft;
using UnityEngine;
using Xunit;

public class TowerTests
{
    [Fact]
    public void ChopsticksOpenAndCloseMirroredFromTheMenuAndActions()
    {
        var g = new Game();
        g.Do("scene flight", "event Chopsticks OpenArms", "wait 2");
        Part p = g.Part("Chopsticks");
        var c = g.Module<ModuleFENVAVANChopsticks>("Chopsticks");
        // At 8°/s, 2 s of opening gives 16°.
        Assert.Equal(16f, c.OpenAngle, 1);                      // 8°/s for 2 s
        Assert.Equal(-16f, Game.Turned(p.FindModelTransform("ArmL"), 1), 1);
        // The two arms turn in opposite directions about the same axis.
        Assert.Equal(16f, Game.Turned(p.FindModelTransform("ArmR"), 1), 1);
        Assert.Contains("Arms: Open 16°", g.Do("event Chopsticks StopArms", "wait 0.1", "paw Chopsticks"));
        // The target was 70° when the arms stopped at 16°, so toggling closes them.
        g.Do("action Chopsticks ActToggle", "wait 0.5");        // a target above 0.5° counts as open: close
        Assert.Equal("Closing", c.StateText);
        // At 20°/s the arms reach their 70° target well inside the 4 s.
        g.Do("action Chopsticks ActOpen", "set Chopsticks speed 20", "wait 4");
        Assert.Equal("Open 70°", c.StateText);
        // Closing from 70° at 20°/s takes 3.5 s.
        g.Do("action Chopsticks ActClose", "wait 4");
        Assert.Equal("Closed", c.StateText);
    }

    [Fact]
    public void TheSliderFollowsMaxOpenAndTheEditorSnaps()
    {
        var g = new Game();
        // Adds a second chopsticks part whose maxOpen of 40° is below its configured 60° target.
        Part p = g.Scene.AddPart(g.Part("Chopsticks").vessel, "Small", g.Part("TowerBase"), Vector3.zero, Quaternion.identity,
            m => { }, "MODULE\n{\nname = ModuleFENVAVANChopsticks\nmaxOpen = 40\ntargetOpen = 60\n}");
        // The target slider stops at this part's own maxOpen, here 40°.
        Assert.Contains("Arms open: 40°", g.Do("scene editor", "set Small targetOpen 90"));
        Assert.Contains("Arms open: 25°", g.Do("set Chopsticks targetOpen 25"));
        g.Do("wait 0.02");
        // In the editor the arms jump to the target in one step instead of moving at speed.
        Assert.Equal(25f, g.Module<ModuleFENVAVANChopsticks>("Chopsticks").OpenAngle);
        Assert.Equal(40f, p.FindModuleImplementing<ModuleFENVAVANChopsticks>().OpenAngle);
    }

    [Fact]
    public void ACatchArmFindsItsRailAndOneWithoutIsSkipped()
    {
        var g = new Game();
        // Adds a catch arm part whose empty model has no CatchRail transform.
        Part bare = g.Scene.AddPart(g.Part("Chopsticks").vessel, "Bare", g.Part("TowerBase"), new Vector3(0f, 32f, 6f), Quaternion.identity,
            m => { }, "MODULE\n{\nname = ModuleFENVAVANCatchArm\n}");
        string log = g.Do("scene flight");
        // The missing rail is logged when the flight scene starts, and that arm is left without
        // one.
        Assert.Contains("[FENVAVAN] ModuleFENVAVANCatchArm: no transform 'CatchRail' in Bare", log);
        Assert.Null(bare.FindModuleImplementing<ModuleFENVAVANCatchArm>().Rail);
        Assert.Equal("CatchRail", g.Module<ModuleFENVAVANCatchArm>("CatchArm").Rail.name);
        // the pin sits on the bare part's origin, but only the chopsticks' rail catches it
        g.Do("move Booster 0 3.5 6", "set PinA armed true", "wait 0.1");
        // caughtArmId holds the flightID of the part that caught the pin.
        Assert.Equal(g.Part("Chopsticks").flightID, g.Module<ModuleFENVAVANCatchPin>("PinA").caughtArmId);
    }

    [Fact]
    public void AnArmedPinCatchesOnTheRailAndReleases()
    {
        var g = new Game();
        // At 1 m/s the booster falls slowly enough for the pin to catch while it crosses the rail.
        string caught = g.Do("scene flight", "set PinA armed true", "velocity Booster 0 -1 0", "wait 1.5", "velocity Booster 0 0 0");
        Assert.Contains("[screen] Caught by the tower", caught);
        Part pin = g.Part("PinA"), arm = g.Part("Chopsticks");
        var joint = pin.GetComponent<ConfigurableJoint>();
        Assert.Same(arm.Rigidbody, joint.connectedBody);
        Collider mine = g.Part("Engines").GetComponentsInChildren<Collider>()[0], theirs = arm.GetComponentsInChildren<Collider>()[0];
        // While the joint holds, the engines' collider and the arm's collider ignore each other.
        Assert.True(Physics.GetIgnoreCollision(mine, theirs));
        // The reading comes from the joint's load, which is 0 kN while nothing pulls.
        Assert.Contains("Pin: caught (0 kN)", g.Do("wait 0.1", "paw PinA"));
        // Release drops the joint and disarms the pin.
        Assert.Contains("[screen] Released from the tower", g.Do("event PinA Release", "wait 1.9"));
        Assert.False(g.Module<ModuleFENVAVANCatchPin>("PinA").armed);
        Assert.Null(pin.GetComponent<ConfigurableJoint>());
        // Collisions stay off for 2 s after release: 1.9 s is still inside that time and 2.1 s is
        // past it.
        Assert.True(Physics.GetIgnoreCollision(mine, theirs));  // kept apart for 2 s
        g.Do("wait 0.2");
        Assert.False(Physics.GetIgnoreCollision(mine, theirs));
    }

    [Fact]
    public void TheCatchWindowHasItsEdges()
    {
        // The chopsticks' rail lies at (0, 30, 6), along z; the pin sits 27 m above the booster's root.
        (string at, bool catches)[] cases =
        {
            ("0 3.79 6", true), ("0 3.81 6", false),            // 0.8 m above
            ("0 2.61 6", true), ("0 2.59 6", false),            // 0.4 m below
            ("0.59 3 6", true), ("0.61 3 6", false),            // 0.6 m sideways
            ("0 3 9.19", true), ("0 3 9.21", false),            // half the 6 m rail plus 0.2 m
        };
        foreach (var (at, catches) in cases)
        {
            // Each case gets a fresh Game, so a catch in one case cannot carry into the next.
            var g = new Game();
            g.Do("scene flight", "move Booster " + at, "set PinA armed true", "wait 0.04");
            Assert.True(catches == (g.Module<ModuleFENVAVANCatchPin>("PinA").caughtArmId != 0), at);
        }
    }

    [Fact]
    public void TooFastOverloadAndAFitlessPin()
    {
        var g = new Game();
        // At 5 m/s the pin refuses to catch and reports its speed.
        string fast = g.Do("scene flight", "action PinA ActArm", "velocity Booster 0 -5 0", "wait 0.4", "paw PinA");
        Assert.Contains("Pin: too fast (5.0 m/s)", fast);
        Assert.DoesNotContain("Caught", fast);
        g.Do("velocity Booster 0 -1 0", "wait 0.3", "velocity Booster 0 0 0");
        // A 5999 kN load holds and 6001 kN breaks the catch, so the limit lies between them.
        Assert.Contains("[screen] Catch pin overloaded: let go", g.Do("load PinA 5999", "wait 0.1", "load PinA 6001", "wait 0.1"));
        Assert.Equal(0u, g.Module<ModuleFENVAVANCatchPin>("PinA").caughtArmId);
        // PinB has no pin fitted, so its paw shows only its name, with no buttons and no actions.
        Assert.Equal("PinB:", g.Do("paw PinB").Trim());
        Assert.Equal("no button ActArm on PinB", g.Do("event PinB ActArm").Trim());
        Assert.Equal("no action ActArm on PinB", g.Do("action PinB ActArm").Trim());
        Assert.Equal("no pin fitted", g.Module<ModuleFENVAVANCatchPin>("PinB").status);
        // The unfitted pin's CatchPoint transform is switched off.
        Assert.False(g.Part("PinB").FindModelTransform("CatchPoint").gameObject.activeSelf);
    }

    [Fact]
    public void PackingEitherVesselDropsTheJointAndUnpackingRemakesItOnTheSameArm()
    {
        // Packing either side, the booster or the tower, must drop the joint the same way.
        foreach (string vessel in new[] { "Booster", "Tower" })
        {
            var g = new Game();
            g.Do("scene flight", "move Booster 0 3 6", "set PinA armed true", "wait 0.1", "pack " + vessel);
            Part pin = g.Part("PinA");
            Assert.Null(pin.GetComponent<ConfigurableJoint>());
            // The arm's id is kept while packed, so the catch is remembered without a joint.
            Assert.Equal(g.Part("Chopsticks").flightID, g.Module<ModuleFENVAVANCatchPin>("PinA").caughtArmId);
            // Moved 50 m off the rail, a new catch cannot happen, so a joint to the Chopsticks'
            // rigidbody can only come from the remembered id.
            g.Do("move Booster 50 3 6", "unpack " + vessel, "wait 0.1");   // away from the rail: only the memory rejoins
            Assert.Same(g.Part("Chopsticks").Rigidbody, pin.GetComponent<ConfigurableJoint>().connectedBody);
        }
    }

    [Fact]
    public void TheBoosterShowsAndCommandsTheNearestTower()
    {
        var g = new Game();
        // The booster's pin part shows the nearest tower's arm state and distance.
        Assert.Contains("Tower arms: Closed, 6 m", g.Do("scene flight", "wait 0.1", "paw PinA"));
        Assert.Contains("[screen] Opening the tower arms (6 m)", g.Do("event PinA OpenTowerArms"));
        // Opening from the booster sets the tower's target to the full 70°.
        Assert.Equal(70f, g.Module<ModuleFENVAVANChopsticks>("Chopsticks").targetOpen);
        // Each step waits 0.3 s before the next command.
        Assert.Contains("Closing the tower arms", g.Do("wait 0.3", "action PinA ActTowerToggle"));
        Assert.Contains("Opening the tower arms", g.Do("wait 0.3", "action PinA ActTowerToggle"));
        Assert.Contains("Closing the tower arms", g.Do("wait 0.3", "event PinA CloseTowerArms"));
        Assert.Contains("Opening the tower arms", g.Do("wait 0.3", "action PinA ActTowerOpen"));
        Assert.Contains("Closing the tower arms", g.Do("wait 0.3", "action PinA ActTowerClose"));
        // Moved 5000 m away, the tower is beyond the 2500 m range the message below gives.
        Assert.Contains("Tower arms: no tower in range", g.Do("move Tower 0 0 5000", "wait 0.6", "paw PinA"));
        Assert.Contains("[screen] No Gigazilla chopsticks within 2500 m", g.Do("event PinA OpenTowerArms"));
    }

    [Fact]
    public void TheChopsticksHoldStillWhileABoosterIsCaught()
    {
        var g = new Game();
        g.Do("scene flight", "move Booster 0 3 6", "set PinA armed true", "wait 0.6");
        var c = g.Module<ModuleFENVAVANChopsticks>("Chopsticks");
        // Opening is asked twice while a booster is held.
        string held = g.Do("event Chopsticks OpenArms", "wait 1", "event Chopsticks OpenArms", "wait 1");
        // Both requests are refused, and the refusal message appears only once in the output.
        Assert.Equal(1, held.Split("release its catch pins first").Length - 1);
        Assert.Equal(0f, c.targetOpen);
        Assert.Equal(0f, c.OpenAngle);
        // Neither the target nor the arms moved, and the state names the held booster.
        Assert.Equal("Holding a booster", c.StateText);
        // Once the pin is released, the same button opens the arms again.
        g.Do("event PinA Release", "wait 0.6", "event Chopsticks OpenArms", "wait 1");
        Assert.Equal("Opening", c.StateText);
    }
}
