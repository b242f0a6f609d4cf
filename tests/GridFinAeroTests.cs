using System;
using FENVAVAN.StarCraft;
using Xunit;

public class GridFinAeroTests
{
    static readonly GridFinAero Aero = new GridFinAero();
    static readonly GV S = new GV(1, 0, 0), D = new GV(0, 1, 0), C = new GV(0, 0, 1);

    [Fact]
    public void WorkedExamplesFromTheComments()
    {
        Assert.Equal(0.733, GridFinAero.Interp(Aero.machKeys, Aero.slopeKeys, 0.9), 3);
        Assert.Equal(0.44, Aero.NormalCoeff(10 * Math.PI / 180, 0), 2);
        GridFinFlow f = Aero.Force(new GV(0, 0, 100), S, D, C, 1.2, 340);
        Assert.Equal(6000, f.q, 6);
        Assert.Equal(Math.PI / 2, f.flowAngle, 6);                          // radians, as GridFinFlow says
        // straight across the fin: the whole normal coefficient, 18 kN per unit at q = 6000 Pa on 3 m²
        Assert.Equal(f.cn * 18000, f.force.z, 6);
    }

    [Fact]
    public void NoForceBelowHalfAMetrePerSecondOrWithoutAir()
    {
        GridFinFlow slow = Aero.Force(new GV(0, 0, 0.4), S, D, C, 1.2, 340);
        GridFinFlow vacuum = Aero.Force(new GV(0, 0, 100), S, D, C, 0, 340);
        Assert.Equal(0.4, slow.speed, 6);
        Assert.Equal(100, vacuum.speed, 6);
        Assert.Equal(0, slow.force.Length + vacuum.force.Length + slow.q + vacuum.q);
    }

    [Fact]
    public void FlowAlongTheAxisGivesNoNormalForce()
    {
        GridFinFlow f = Aero.Force(new GV(0, -100, 0), S, D, C, 1.2, 340);
        Assert.Equal(0, f.cn, 9);
        Assert.Equal(0, f.force.x, 6);
        Assert.Equal(0, f.force.z, 6);
        // axial drag still acts, along the flow (here -d)
        Assert.True(f.force.y < 0);
    }
}
