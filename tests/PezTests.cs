/*
 * Drives the PEZ rack: a release in flight checks the door and each Globelink's alignment, lowers
 * the stack on the rack's servo piston, lets the bottom Globelink go as its own vessel and pushes
 * it out through the slot, then raises the stack for the next one. The stack is found by following
 * the part chain down from the rack's carriage. Its first element hangs from the rack and goes out
 * last, by the rack's own decoupler. Piston targets are in steps of 0.515 per Globelink. Other
 * tests cover auto release, the lock controls, editor aids, clamping of the target and timeouts in
 * the lowering phase.
 */
using Expansions.Serenity;
using FENVAVAN.StarCraft;
using UnityEngine;
using Xunit;

public class PezTests
{
    static ModuleFENVAVANPezDispenser Rack(Game g) => g.Module<ModuleFENVAVANPezDispenser>("PezRack");
    static ModuleRoboticServoPiston Piston(Game g) => g.Module<ModuleRoboticServoPiston>("PezRack");
    /// <summary>
    /// The first collider under the part, used as its hull for the collision-ignore checks.
    /// </summary>
    static Collider Hull(Game g, string part) => g.Part(part).GetComponentsInChildren<Collider>()[0];

    [Fact]
    public void ReleasingTheNextGlobelinkInFlight()
    {
        var g = new Game();
        Assert.Contains("[screen] PEZ: open the PEZ door before releasing.", g.Do("scene flight", "event PezRack EventRelease"));
        // The door needs about 1.2 s to open; 0.3 s after the release the rack is lowering.
        string lowering = g.Do("event PezDoor Toggle", "wait 1.2", "event PezRack EventRelease", "wait 0.3", "paw PezRack");
        Assert.Contains("State: Lowering the stack", lowering);
        // Three Globelinks: the stack lowers two pitches, 2 × 0.515 = 1.03.
        Assert.Equal(1.03f, Piston(g).targetExtension, 4);                   // one pitch for each Globelink below the first
        string released = g.Do("wait 2");
        Assert.Contains("[screen] PEZ: Globelink 1 released, going out through the slot.", released);
        Part out1 = g.Part("Globelink3");
        // The bottom of the chain, Globelink3, leaves first, and its vessel is named after the
        // count of releases so far, not its own part name.
        Assert.Equal("Globelink 1 - Ship", out1.vessel.vesselName);
        Assert.True(Piston(g).servoIsLocked);
        // The released hull ignores collisions with the door so it can slide out.
        Assert.True(Physics.GetIgnoreCollision(Hull(g, "Globelink3"), Hull(g, "PezDoor")));
        Assert.Contains("Globelinks in the rack: 2 / 8", g.Do("wait 0.3", "paw PezRack"));
        Assert.True(g.Part("PezRack").FindModelAnimators("PezPusher")[0]["PezPusher"].time > 0f);
        g.Do("wait 1");
        // The pusher drives it out along −z at 0.5 m/s.
        Assert.Equal(0.5f, -out1.Rigidbody.velocity.z, 3);                   // out along the slot at pushSpeed
        Assert.Contains("Place in the PEZ: not in a rack", g.Do("paw Globelink3"));
        // out of the slot the stack lowers for the next; far enough away the collisions come back
        Assert.Contains("State: Idle", g.Do("wait 8", "paw PezRack"));
        // Back to one pitch, 0.515 ± 0.006, ready for the next Globelink.
        Assert.InRange(Piston(g).currentExtension, 0.509f, 0.521f);          // within the 6 mm the rack accepts
        g.Do("wait 12");
        // After 12 s more it is far enough away that collisions with the door come back.
        Assert.False(Physics.GetIgnoreCollision(Hull(g, "Globelink3"), Hull(g, "PezDoor")));
        // the last one goes by the rack's own carriage decoupler
        g.Do("action PezRack ActionRelease", "wait 15", "action PezRack ActionRelease", "wait 5");
        // Globelink1, top of the chain, goes out third.
        Assert.Equal("Globelink 3 - Ship", g.Part("Globelink1").vessel.vesselName);
        Assert.True(g.Module<ModuleDecouple>("PezRack").isDecoupled);
        Assert.Contains("[screen] PEZ: the rack is empty.", g.Do("wait 10", "event PezRack EventRelease"));
    }

    [Fact]
    public void ATurnedOrUpsideDownGlobelinkIsRefused()
    {
        var g = new Game();
        string turned = g.Do("scene flight", "event PezDoor Toggle", "wait 1.2", "rotate Globelink2 0 90 0", "event PezRack EventRelease");
        // Places count from the bottom, so Globelink2 is 2 of 3 and Globelink3 is 1 of 3.
        Assert.Contains("[screen] PEZ: Globelink 2 of 3 is turned 90°.", turned);
        // The first turn is undone so only the upside-down Globelink3 blocks the release.
        string upside = g.Do("rotate Globelink2 0 -90 0", "rotate Globelink3 180 0 0", "event PezRack EventRelease");
        Assert.Contains("[screen] PEZ: Globelink 1 of 3 is upside down.", upside);
        // A refused release leaves all three in the rack.
        Assert.Equal(3, Rack(g).Stack().Count);
    }

    [Fact]
    public void AutoReleaseWaitsForTheDoorAndRunsUntilTheRackIsEmpty()
    {
        var g = new Game();
        g.Do("scene flight", "set PezRack autoInterval 5", "action PezRack ActionToggleAuto", "wait 0.3");
        // Auto release waits while the door is shut.
        Assert.Equal("Waiting for the PEZ door", Rack(g).stateText);
        // At a 5 s interval 80 s is enough for all three; when the rack is empty auto release
        // turns itself off.
        string all = g.Do("event PezDoor Toggle", "wait 80");
        Assert.Contains("Globelink 3 released", all);
        Assert.Contains("[screen] PEZ: all the Globelinks are out.", all);
        Assert.False(Rack(g).autoDeploy);
        // stopping cancels the wait between two
        var h = new Game();
        h.Do("scene flight", "event PezDoor Toggle", "wait 1.2", "set PezRack autoDeploy On", "wait 15");
        Assert.StartsWith("Next in", h.Module<ModuleFENVAVANPezDispenser>("PezRack").stateText);
        h.Do("event PezRack EventStop", "wait 20");
        // One went out before the stop, so two are left.
        Assert.Equal(2, h.Module<ModuleFENVAVANPezDispenser>("PezRack").Stack().Count);
    }

    [Fact]
    public void ThePistonLockButtonAndActions()
    {
        var g = new Game();
        // The button shows the piston's state and, in brackets, what a press does.
        Assert.Contains("<Piston: free (lock)>", g.Do("scene flight", "paw PezRack"));
        Assert.Contains("<Piston: locked (unlock)>", g.Do("event PezRack EventLockToggle", "paw PezRack"));
        g.Do("action PezRack ActionUnlock");
        Assert.False(Piston(g).servoIsLocked);
        g.Do("action PezRack ActionLock");
        Assert.True(Piston(g).servoIsLocked);
        g.Do("action PezRack ActionLockToggle");
        Assert.False(Piston(g).servoIsLocked);
    }

    [Fact]
    public void InTheEditorTheRackShowsItsArrowAlignmentAndHighlights()
    {
        var g = new Game();
        string paw = g.Do("scene editor", "wait 0.3", "paw PezRack");
        Assert.Contains("Lined up with the slot: Yes", paw);
        Assert.Contains("Globelinks lined up: Yes (3)", paw);
        // The arrow's GameObject is private, so reflection reads it.
        var arrow = (GameObject)typeof(ModuleFENVAVANPezDispenser).GetField("arrowGo", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(Rack(g));
        Assert.True(arrow.activeSelf);
        // Five points make up the drawn arrow.
        Assert.Equal(5, arrow.GetComponent<LineRenderer>().positionCount);
        g.Do("set PezRack showArrow Hidden", "wait 0.02");
        Assert.False(arrow.activeSelf);
        Part two = g.Part("Globelink2");
        g.Do("rotate Globelink2 0 90 0", "wait 0.3");
        // A turned Globelink is highlighted red in the editor until it is turned back.
        Assert.True(two.highlightActive);
        Assert.Equal(Color.red, two.highlightColor);
        Assert.Contains("Globelinks lined up: 1 turned or upside down", g.Do("paw PezRack"));
        g.Do("rotate Globelink2 0 -90 0", "wait 0.3");
        Assert.False(two.highlightActive);
        Assert.Contains("Lined up with the slot: No (turn 30°)", g.Do("rotate PezRack 0 30 0", "wait 0.3", "paw PezRack"));
        g.Do("event PezRack EventEditorLower", "wait 3");
        // In the editor the lowering runs the piston to 1.03, not only the target.
        Assert.Equal(1.03f, Piston(g).currentExtension, 3);
    }

    [Fact]
    public void InTheEditorAnEmptyRackRaisesItsCarriageAfterASecond()
    {
        var g = new Game();
        g.Part("Globelink1").decouple();
        // An empty rack keeps its target at 0 for a second before it changes it.
        g.Do("scene editor", "wait 0.9");
        Assert.Equal(0f, Piston(g).targetExtension);
        g.Do("wait 0.2");
        // Empty, the carriage goes to capacity − 1 pitches: 7 × 0.515 = 3.605.
        Assert.Equal(7f * 0.515f, Piston(g).targetExtension, 4);
    }

    [Fact]
    public void AGlobelinkShowsItsPlaceAndAlignment()
    {
        var g = new Game();
        g.Do("scene flight", "wait 0.02");
        Assert.Contains("Place in the PEZ: 3 of 3 (goes out last)", g.Do("paw Globelink1"));
        Assert.Contains("Place in the PEZ: 2 of 3", g.Do("paw Globelink2"));
        Assert.Contains("Place in the PEZ: 1 of 3 (goes out first)", g.Do("paw Globelink3"));
        Assert.Contains("Lined up with the door: Yes", g.Do("paw Globelink3"));
        Assert.Contains("Lined up with the door: NO, upside down", g.Do("rotate Globelink3 180 0 0", "wait 0.4", "paw Globelink3"));
        Assert.Contains("Lined up with the door: NO, turned 20°", g.Do("rotate Globelink3 -180 0 0", "rotate Globelink3 0 20 0", "wait 0.4", "paw Globelink3"));
    }

    [Fact]
    public void TheStackFollowsTheChainFromTheCarriage()
    {
        var g = new Game();
        Part one = g.Part("Globelink1"), two = g.Part("Globelink2"), three = g.Part("Globelink3");
        Assert.Equal(new[] { one, two, three }, Rack(g).Stack());
        two.FindAttachNode("bottom").attachedPart = null;                   // no child on the node: the only child goes on
        Assert.Equal(3, Rack(g).Stack().Count);
        g.Scene.AddPart(two.vessel, "Extra", two, Vector3.zero, Quaternion.identity, m => { });
        Assert.Equal(new[] { one, two }, Rack(g).Stack());                  // two children: the chain ends
        one.parent = null;
        Assert.Empty(Rack(g).Stack());                                      // the first must hang from the rack
    }

    [Fact]
    public void TheTargetIsClampedToTheRack()
    {
        var g = new Game();
        Rack(g).capacity = 2;
        g.Do("scene editor", "event PezRack EventEditorLower");
        // Three Globelinks would need 1.03, but capacity 2 clamps the target to 1 × 0.515.
        Assert.Equal(0.515f, Piston(g).targetExtension, 4);                  // three Globelinks, room for two
        g.Part("Globelink2").decouple();
        g.Do("event PezRack EventEditorLower");
        // With one Globelink left there is nothing below it, so the target is 0.
        Assert.Equal(0f, Piston(g).targetExtension);
    }

    [Fact]
    public void MisalignmentFoldsTheLongSideAndTiltCountsAsUpsideDown()
    {
        var g = new Game();
        Part rack = g.Part("PezRack"), link = g.Part("Globelink1");
        link.transform.localRotation = Quaternion.AngleAxis(170f, Vector3.up);
        // A turn of 170° reads as 10°, since the long side is the same either way round.
        Assert.Equal(10f, ModuleFENVAVANPezDispenser.MisalignDeg(link, rack), 2);
        link.transform.localRotation = Quaternion.AngleAxis(20f, Vector3.right);
        // A 20° tilt is not upside down and doesn't count as a turn; at 30° it counts as upside
        // down and the misalignment reports 180.
        Assert.False(ModuleFENVAVANPezDispenser.UpsideDown(link, rack));
        Assert.Equal(0f, ModuleFENVAVANPezDispenser.MisalignDeg(link, rack), 2);
        link.transform.localRotation = Quaternion.AngleAxis(30f, Vector3.right);
        Assert.True(ModuleFENVAVANPezDispenser.UpsideDown(link, rack));
        Assert.Equal(180f, ModuleFENVAVANPezDispenser.MisalignDeg(link, rack));
    }

    [Fact]
    public void TheLowerPhaseGivesUpOnALockedOrStuckPiston()
    {
        var g = new Game();
        g.Do("scene flight", "event PezDoor Toggle", "wait 1.2", "event PezRack EventRelease", "wait 0.1");
        // Locking the piston while it lowers stops the release and returns the rack to Idle.
        Assert.Contains("[screen] PEZ: piston locked half way down; unlock it to go on.", g.Do("action PezRack ActionLock", "wait 0.3"));
        Assert.Contains("State: Idle", g.Do("wait 0.3", "paw PezRack"));
        // stuck 1 cm short: accepted after 20 s
        g.Do("action PezRack ActionUnlock", "event PezRack EventRelease", "wait 0.1");
        Piston(g).traverseVelocity = 0f;
        // Held 1 cm short of 1.03: there is no release at 19.9 s, and there is one by 20.1 s.
        Piston(g).currentExtension = 1.02f;
        Assert.DoesNotContain("released", g.Do("wait 19.8"));
        Assert.Contains("Globelink 1 released", g.Do("wait 0.2"));
        // stuck far off: given up at 60 s
        var h = new Game();
        h.Do("scene flight", "event PezDoor Toggle", "wait 1.2", "event PezRack EventRelease", "wait 0.1");
        h.Module<ModuleRoboticServoPiston>("PezRack").traverseVelocity = 0f;
        // A piston that doesn't move is given up on at 60 s, and nothing is released.
        Assert.Contains("[screen] PEZ: the piston did not reach its position", h.Do("wait 60"));
        Assert.Equal(3, h.Module<ModuleFENVAVANPezDispenser>("PezRack").Stack().Count);
    }
}
