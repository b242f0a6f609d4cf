/*
 * Checks the engine-modes module through the Game helper, which runs text commands against a fresh
 * scene and returns what they print. The tests read back the offered modes, the thrust, fuel flow
 * and per-nozzle multipliers a mode sets on ModuleEngines, the lit plume objects, the ramp after
 * staging and the editor's ship-modified event. Engine adds a part with a chosen nozzle layout and
 * mode config, so ring sorting and parsing are checked apart from the stock "Engines" part.
 */
using System.Linq;
using FENVAVAN.StarCraft;
using UnityEngine;
using Xunit;

public class EngineModeTests
{
    /// <summary>A small engine part on the booster: one nozzle at each radius, along +x.</summary>
    static Part Engine(Game g, string name, float[] radii, string module)
    {
        Part root = g.Part("Engines");
        // The part joins the "Engines" vessel as its child, 10 m below; the callback adds one
        // thrustTransform per radius at (r, -1, 0) in order, so nozzle i on ModuleEngines is
        // radii[i], which the ring test relies on.
        return g.Scene.AddPart(root.vessel, name, root, new Vector3(0f, -10f, 0f), Quaternion.identity, m =>
        {
            foreach (float r in radii)
            {
                var t = new GameObject("thrustTransform").transform;
                t.SetParent(m, false);
                t.localPosition = new Vector3(r, -1f, 0f);
            }
        }, "MODULE\n{\nname = ModuleEngines\nmaxThrust = 300\n}", "MODULE\n{\nname = ModuleFENVAVANEngineModes\n" + module + "\n}");
    }

    static string[] Options(Part p) => ((UI_ChooseOption)p.FindModuleImplementing<ModuleFENVAVANEngineModes>().Fields["engineMode"].uiControlFlight).options;

    [Fact]
    public void TheModesComeFromTheConfigOrTheBuiltInFour()
    {
        var g = new Game();
        // The saved mode "Gone" names no listed mode, and neither MODE here, one asking for ring 7
        // and one without a name, is expected to be kept.
        Part none = Engine(g, "NoModes", new[] { 0.5f, 1f }, "engineMode = Gone\nMODE\n{\nname = Dark\nrings = 7\n}\nMODE\n{\nrings = 0\n}");
        g.Do("scene flight");
        var field = g.Module<ModuleFENVAVANEngineModes>("Engines").Fields["engineMode"];
        Assert.Equal(new[] { "All33", "Inner13", "Inner5", "Center3" }, ((UI_ChooseOption)field.uiControlFlight).options);
        Assert.Equal(new[] { "33 engines", "13 engines", "5 engines", "3 engines" }, ((UI_ChooseOption)field.uiControlEditor).display);
        // nothing usable: the built-in four, titled by their count; the saved mode falls back to the first
        Assert.Equal(new[] { "All33", "Inner13", "Inner5", "Center3" }, Options(none));
        // This part has two nozzles (radii 0.5 and 1), so its first mode is titled "2 engines".
        Assert.Contains("Engine mode: 2 engines", g.Do("paw NoModes"));
    }

    [Fact]
    public void SwitchingSetsThrustFlowMultipliersAndPlumes()
    {
        var g = new Game();
        var e = g.Module<ModuleEngines>("Engines");
        string paw = g.Do("scene flight", "set Engines engineMode Inner13", "paw Engines");
        Assert.Contains("Engines in mode: 13", paw);
        // Each nozzle gives 100 kN (Action3 gives 300, Action33 gives 3300), so 13 give 1300 kN;
        // minThrust is 0.4 of that, 520 kN.
        Assert.Contains("Mode thrust (vac): 1300 kN", paw);
        Assert.Equal(1300f, e.maxThrust, 2);
        Assert.Equal(520f, e.minThrust, 2);
        // Fuel flow is thrust over Isp times standard gravity: 1300 / (330 × 9.80665) ≈ 0.4017.
        Assert.Equal(1300f / (330f * 9.80665f), e.maxFuelFlow, 4);
        // Exactly 13 multipliers must hold an even share of 1/13 ≈ 0.0769.
        Assert.Equal(13, e.thrustTransformMultipliers.Count(m => System.Math.Abs(m - 1f / 13f) < 1e-4f));
        Transform[] outer = g.Part("Engines").FindModelTransforms("fenvavanPlumeBigBell");
        Assert.All(outer, t => Assert.False(t.gameObject.activeSelf));
        // Inner5: the centre ring and two opposite nozzles of the middle ring
        g.Do("event Engines EventNextMode");
        Assert.Equal("Inner5", g.Module<ModuleFENVAVANEngineModes>("Engines").engineMode);
        Transform[] middle = g.Part("Engines").FindModelTransforms("fenvavanPlumeBell").Where(t => t.gameObject.activeSelf).ToArray();
        Assert.Equal(2, middle.Length);
        // The sum less twice (0, -3, 0) is near zero only if the two lit nozzles sit symmetrically
        // about that point.
        Assert.True((middle[0].localPosition + middle[1].localPosition - 2f * new Vector3(0f, -3f, 0f)).magnitude < 1e-3f);
        Assert.All(g.Part("Engines").FindModelTransforms("fenvavanPlumeSmallBell"), t => Assert.True(t.gameObject.activeSelf));
        (string action, float thrust)[] actions = { ("Action33", 3300f), ("Action3", 300f), ("Action5", 500f), ("Action13", 1300f), ("ActionNext", 500f) };
        foreach (var (action, thrust) in actions)
        {
            g.Do("action Engines " + action);
            Assert.Equal(thrust, e.maxThrust, 2);
        }
    }

    [Fact]
    public void InFlightAfterStagingASwitchSpools()
    {
        var g = new Game();
        var e = g.Module<ModuleEngines>("Engines");
        g.Do("scene flight", "action Engines Action3");
        Assert.Equal(300f, e.maxThrust, 2);                                 // not ignited: instant
        // After staging the switch starts from the old 300 kN instead of jumping.
        g.Do("stage Engines", "action Engines Action33");
        Assert.Equal(300f, e.maxThrust, 2);
        // smoothstep over 0.2 s: a tenth of the way gives 0.028 of the change, half gives half
        g.Do("wait 0.02");
        // Smoothstep 3t² − 2t³ at t = 0.1 gives 0.03 − 0.002 = 0.028, so 300 + 84 = 384 kN.
        Assert.Equal(300f + 3000f * 0.028f, e.maxThrust, 1);
        g.Do("wait 0.08");
        Assert.Equal(1800f, e.maxThrust, 1);
        g.Do("wait 0.1");
        Assert.Equal(3300f, e.maxThrust, 2);
    }

    [Fact]
    public void InTheEditorASwitchTellsTheShip()
    {
        var g = new Game();
        int modified = 0;
        GameEvents.onEditorShipModified.Add(s => modified++);
        g.Do("scene editor");
        // Reset after entering the editor so only the switch's own events count; it must raise
        // exactly one.
        modified = 0;
        g.Do("set Engines engineMode Center3");
        Assert.Equal(1, modified);
        Assert.Equal(300f, g.Module<ModuleEngines>("Engines").maxThrust, 2);
    }

    [Fact]
    public void RingsSortAtTheirLimitsAndTheModeLinesParse()
    {
        var g = new Game();
        // Modes C, M and O light rings 0, 1 and 2; with one nozzle per ring, nozzle i alone is lit
        // in mode i and takes multiplier 1.
        Part p = Engine(g, "Rings", new[] { 0.79f, 0.8f, 1.8f },
            "MODE\n{\nname = C\nrings = 0\n}\nMODE\n{\nname = M\nrings = 1\n}\nMODE\n{\nname = O\nrings = 2\n}");
        Part q = Engine(g, "Parse", new[] { 0.5f, 1f, 1.2f, 1.4f, 2f },
            "MODE\n{\nname = P\nrings = 0, x, 5\npartial = 1,1\n}\nMODE\n{\nname = Q\npartial = 1\n}\nMODE\n{\nname = R\nrings = 1\npartial = 1,1\n}");
        g.Do("scene flight");
        var e = p.FindModuleImplementing<ModuleEngines>();
        string[] modes = { "C", "M", "O" };
        for (int i = 0; i < 3; i++)
        {
            g.Do("set Rings engineMode " + modes[i]);
            Assert.Equal(1f, e.thrustTransformMultipliers[i], 4);             // a radius on a limit goes outward
        }
        // bad and out-of-range ring tokens are ignored; a mode that lights nothing is dropped
        Assert.Equal(new[] { "P", "R" }, Options(q));
        var m = q.FindModuleImplementing<ModuleFENVAVANEngineModes>();
        // With no saved engineMode the first offered mode, P, is active and lights 2 nozzles; R
        // lights 3.
        Assert.Equal(2, m.enginesInMode);
        g.Do("set Parse engineMode R");
        Assert.Equal(3, m.enginesInMode);
    }
}
