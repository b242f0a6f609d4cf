/*
 * Exercises the tower's ground modules: the anchor that pins a part to a world point with a
 * ConfigurableJoint, the clamp animation and status, the laser's object toggle, the hidden
 * envelope renderer and the per-module info text. Each test builds a fresh Game, drives it with
 * commands, waits physics steps of 0.02 s so FixedUpdate-driven changes show, and then reads the
 * joint, module fields or PAW text.
 */
using FENVAVAN.StarCraft;
using UnityEngine;
using Xunit;

public class GroundTests
{
    /// <summary>
    /// Returns null once the anchor has removed its joint, which several asserts rely on.
    /// </summary>
    static ConfigurableJoint Joint(Game g) => g.Part("TowerBase").GetComponent<ConfigurableJoint>();

    [Fact]
    public void TheAnchorHoldsTheTowerToItsGroundPoint()
    {
        var g = new Game();
        // One 0.02 s step after moving the tower 4 m along z is enough for the anchor to take the
        // point and build the joint.
        Assert.Contains("Anchor: holding", g.Do("scene flight", "move Tower 0 0 4", "wait 0.02", "paw TowerBase"));
        ConfigurableJoint j = Joint(g);
        // No connected body: the joint holds the part to a fixed world anchor.
        Assert.Null(j.connectedBody);
        Assert.Equal(ConfigurableJointMotion.Locked, j.xMotion);
        Assert.True(Vector3.Distance(new Vector3(0f, 0f, 4f), j.connectedAnchor) < 0.01f);
        var a = g.Module<ModuleFENVAVANGroundAnchor>("TowerBase");
        Assert.True(a.havePoint);
        // The 4 m offset stored as latitude in degrees: 4 / 600000 × 180 / π ≈ 0.000382.
        Assert.Equal(4.0 / 600000.0 * 180.0 / System.Math.PI, a.anchorLat, 6);
        // off: no joint, the point kept; on again somewhere else: the same point
        Assert.Contains("Anchor: free", g.Do("set TowerBase anchored off", "wait 0.02", "paw TowerBase"));
        Assert.Null(Joint(g));
        g.Do("move Tower 0 0 20", "set TowerBase anchored on", "wait 0.02");
        Assert.True(Vector3.Distance(new Vector3(0f, 0f, 4f), Joint(g).connectedAnchor) < 0.01f);
        // anchor here takes the point where the part stands now
        g.Do("event TowerBase ReAnchor", "wait 0.02");
        Assert.True(Vector3.Distance(new Vector3(0f, 0f, 20f), Joint(g).connectedAnchor) < 0.01f);
        // Packing drops the joint; unpacking rebuilds it from the kept point.
        Assert.Contains("Anchor: on rails", g.Do("pack Tower", "wait 0.02", "paw TowerBase"));
        Assert.Null(Joint(g));
        Assert.Contains("Anchor: holding", g.Do("unpack Tower", "wait 0.02", "paw TowerBase"));
        Assert.NotNull(Joint(g));
    }

    [Fact]
    public void OffTheGroundOnlyASavedPointAnchors()
    {
        var g = new Game();
        // Set before flight starts so the anchor sees a vessel off the ground from its first step.
        g.Part("TowerBase").vessel.situation = Vessel.Situations.FLYING;
        Assert.Contains("Anchor: not on the ground", g.Do("scene flight", "wait 0.02", "paw TowerBase"));
        var a = g.Module<ModuleFENVAVANGroundAnchor>("TowerBase");
        // With a saved point the anchor holds even off the ground, here at 100 m altitude.
        a.havePoint = true;
        a.anchorAlt = 100.0;
        Assert.Contains("Anchor: holding", g.Do("wait 0.02", "paw TowerBase"));
        Assert.Equal(100f, Joint(g).connectedAnchor.y, 1);
    }

    [Fact]
    public void StagingRetractsTheClampsAndTheButtonsMoveThem()
    {
        var g = new Game();
        AnimationState clip = g.Part("TowerBase").FindModelAnimators("ClampsRetract")[0]["ClampsRetract"];
        var c = g.Module<ModuleFENVAVANMountClamps>("TowerBase");
        g.Do("scene flight", "stage TowerBase", "wait 1");
        Assert.Equal("Retracting", c.status);
        // Half way after 1 s, so the clip runs 2 s; 2.1 s in all passes its end.
        Assert.Equal(0.5f, clip.normalizedTime, 2);
        g.Do("wait 1.1");
        Assert.Equal("Retracted", c.status);
        Assert.True(c.retracted);
        g.Do("event TowerBase ExtendClamps", "wait 1");
        Assert.Equal("Extending", c.status);
        g.Do("wait 1.1");
        Assert.Equal("Holding", c.status);
        // Extending runs the clip back to exactly its start.
        Assert.Equal(0f, clip.normalizedTime);
        g.Do("action TowerBase ActRetract", "wait 2.1");
        Assert.Equal("Retracted", c.status);
        g.Do("event TowerBase RetractClamps", "wait 0.02");              // at its end: plays again from the start
        Assert.Equal("Retracting", c.status);
        g.Do("action TowerBase ActExtend", "wait 2.1");
        Assert.Equal("Holding", c.status);
        // A second stage does not reverse the first: the clamps still end retracted.
        g.Do("stage TowerBase", "stage TowerBase", "wait 2.1");
        Assert.Equal("Retracted", c.status);
    }

    [Fact]
    public void OutsideFlightOrWithoutTheClipTheClampsJumpToTheirEnd()
    {
        var g = new Game();
        // Bare has no model and so no clip; Saved has a 2 s clip and starts retracted from its
        // config.
        Part bare = g.Scene.AddPart(g.Part("TowerBase").vessel, "Bare", g.Part("TowerBase"), Vector3.zero, Quaternion.identity,
            m => { }, "MODULE\n{\nname = ModuleFENVAVANMountClamps\n}");
        Part saved = g.Scene.AddPart(g.Part("TowerBase").vessel, "Saved", g.Part("TowerBase"), Vector3.zero, Quaternion.identity,
            m =>
            {
                var anim = new GameObject("anim");
                anim.transform.SetParent(m, false);
                anim.AddComponent<Animation>().AddClip("ClampsRetract", 2f);
            }, "MODULE\n{\nname = ModuleFENVAVANMountClamps\nretracted = True\n}");
        g.Do("scene editor", "event TowerBase RetractClamps");
        Assert.Equal("Retracted", g.Module<ModuleFENVAVANMountClamps>("TowerBase").status);
        // In the editor the retract jumps straight to the clip's end, time 1, with no playing.
        Assert.Equal(1f, g.Part("TowerBase").FindModelAnimators("ClampsRetract")[0]["ClampsRetract"].normalizedTime);
        Assert.Equal("Retracted", saved.FindModuleImplementing<ModuleFENVAVANMountClamps>().status);
        g.Do("scene flight", "event Bare RetractClamps");
        Assert.Equal("Retracted", bare.FindModuleImplementing<ModuleFENVAVANMountClamps>().status);
        g.Do("event Bare ExtendClamps");
        Assert.Equal("Holding", bare.FindModuleImplementing<ModuleFENVAVANMountClamps>().status);
    }

    [Fact]
    public void TheLaserTogglesItsNamedObjects()
    {
        var g = new Game();
        Transform beamA = g.Part("Laser").FindModelTransform("BeamA"), beamB = g.Part("Laser").FindModelTransform("BeamB");
        Assert.Contains("[Laser links] <Laser: on>", g.Do("scene flight", "paw Laser"));
        Assert.False(beamA.gameObject.activeSelf);
        // Zeroing the scale shows that switching on restores it to one.
        beamA.localScale = Vector3.zero;
        Assert.Contains("<Laser: off>", g.Do("event Laser EventToggle", "paw Laser"));
        Assert.True(beamA.gameObject.activeSelf && beamB.gameObject.activeSelf);
        Assert.Equal(Vector3.one, beamA.localScale);
        // The PAW button shows the action it would take: "on" while the beams are off, "off" once
        // they are on.
        g.Do("action Laser ActionOn");                                    // already on: stays on
        Assert.True(beamB.gameObject.activeSelf);
        Assert.Contains("<Laser: off>", g.Do("paw Laser"));
        g.Do("action Laser ActionToggle");
        Assert.False(beamA.gameObject.activeSelf || beamB.gameObject.activeSelf);
        g.Do("action Laser ActionOff");
        Assert.False(beamB.gameObject.activeSelf);
        Assert.Contains("<Laser: on>", g.Do("paw Laser"));
    }

    [Fact]
    public void TheEnvelopeIsHiddenFromTheStart()
    {
        var g = new Game();
        Transform envelope = g.Part("Engines").FindModelTransform("atmofx_envelope");
        // Checked before any scene command runs.
        Assert.False(envelope.GetComponent<MeshRenderer>().enabled);      // before any scene: from the module's awake
        Assert.Contains("atmofx_envelope active, renderer off", g.Do("scene flight", "model Engines"));
    }

    [Fact]
    public void PartInfoListsEachModule()
    {
        var g = new Game();
        Assert.Contains("Ground Anchor: Holds the tower to the ground", g.Do("info TowerBase"));
        Assert.Contains("Hold-down clamps: 20 hold-down clamps", g.Do("info TowerBase"));
        Assert.Contains("Catch Rail: A rail the booster's catch pins can rest on (6.0 m).", g.Do("info CatchArm"));
        Assert.Contains("Engine Modes: Lights a set of the cluster's nozzles", g.Do("info Engines"));
        Assert.Contains("Catch Pin: No catch pin on this fin.", g.Do("info PinB"));
        Assert.Contains("Starship Flap: Starship flap: 0° (out) to 90° (folded), rest angle 39°, ±20°", g.Do("info FlapFL"));
        Assert.Contains("Grid Fin: Lattice fin", g.Do("info FinA"));
        Assert.Contains("ModuleFENVAVANPezDispenser: Globelink rack, capacity 8.", g.Do("info PezRack"));
        Assert.Contains("ModuleFENVAVANToggleObjects: Laser links:", g.Do("info Laser"));
    }
}
