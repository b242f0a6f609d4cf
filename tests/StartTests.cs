/*
 * Smoke tests for the text-driven Game harness. One test checks that the flight scene loads the
 * tower, booster and ship with their parts and modules, and that a part's paw output shows fields,
 * state and buttons. The other checks that a wrong name, a bad number, an unknown command or a
 * second scene each come back as a short one-line message.
 */
using Xunit;

public class StartTests
{
    [Fact]
    public void TheSceneHasTheThreeVesselsAndAPartMenuShowsItsFields()
    {
        var g = new Game();
        string parts = g.Do("scene flight", "parts");
        Assert.Contains("Tower (LANDED)", parts);
        Assert.Contains("Booster (FLYING)", parts);
        Assert.Contains("Ship (FLYING)", parts);
        Assert.Contains("Chopsticks at (0.00, 30.00, 0.00): ModuleFENVAVANChopsticks, ModuleFENVAVANCatchArm", parts);
        Assert.Contains("PezRack at (300.00, 99.00, 0.00): ModuleRoboticServoPiston, ModuleDecouple, ModuleFENVAVANPezDispenser", parts);
        string paw = g.Do("paw Chopsticks");
        Assert.Contains("Arms open: 0°", paw);
        Assert.Contains("Arms: Closed", paw);
        Assert.Contains("<Open arms>", paw);
        // After OpenArms and 3 s of waiting the state reads Opening, not open, so the button
        // starts a timed motion.
        Assert.Contains("Arms: Opening", g.Do("event Chopsticks OpenArms", "wait 3", "paw Chopsticks"));
    }

    [Fact]
    public void WrongNamesAndBadNumbersPrintAShortMessage()
    {
        var g = new Game();
        Assert.Equal("no part Nope", g.Do("paw Nope").Trim());
        Assert.Equal("bad number: x", g.Do("wait x").Trim());
        Assert.Equal("no vessel Nope", g.Do("velocity Nope 0 0 0").Trim());
        Assert.Equal("unknown command: fly", g.Do("fly").Trim());
        Assert.Equal("no button Nope on Chopsticks", g.Do("scene flight", "event Chopsticks Nope").Split('\n')[1].Trim());
        // This Game entered flight at the line above, so asking for the editor is refused.
        Assert.Equal("one scene a run: start the example again for the other scene", g.Do("scene editor").Trim());
        Assert.StartsWith("usage: set", g.Do("set Chopsticks"));
    }
}
