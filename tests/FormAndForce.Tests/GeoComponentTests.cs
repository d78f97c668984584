/*
 * Checks the Geo option component and the Geo solver it produces. A goal wired into the option
 * must appear unchanged in the solver's ExtraGoals. Panel clicks must change the update method,
 * the edge rebuild flag and the ratio. The settings must survive Write and Read, including an
 * older key name. Run then solves the arch with and without an Angle2 goal, and CrownAngle
 * compares how close each result comes to 0.5.
 */
using System.Drawing;
using DALBENEX_Geo;
using FAF_kernel;
using FormAndForce_GH;
using GH_IO.Serialization;
using NorraVan;
using Rhino.Geometry;
using Xunit;

namespace FormAndForce.Tests;

public class GeoComponentTests
{
    [Fact]
    public void GeoOptionBuildsItsSolverFromPanelAndGoals()
    {
        var host = new Host();
        var option = host.Place(new SOption_geo());
        // The angle is taken at ArchPoints[2], where the two lines meet. The test below measures
        // the solved crown angle against 0.5.
        var goal = new Physical.Angle2(new Line(Host.ArchPoints[1], Host.ArchPoints[2]), new Line(Host.ArchPoints[2], Host.ArchPoints[3]), 0.5, 0.1);
        host.Input(option, 0, goal);
        host.Doc.NewSolution(false);
        // Assert.Same requires the exact goal instance, not a copy of it.
        Assert.Same(goal, Assert.Single(Host.Out<Geo_Solver>(option, 0).Single().Option.ExtraGoals));

        var row = Host.PanelRow(option, 0);
        // The click positions are pixel offsets from the first panel row. Together, the clicks and
        // the rail press produce the three values asserted below, so any change to the panel
        // layout moves these points.
        float right = option.Attributes.Bounds.Right - 20;
        host.Canvas.Click(new PointF(right, row.Y + 15));
        host.Canvas.Click(new PointF(row.X, row.Y + 30 + 11));
        host.Canvas.Click(new PointF(row.X, row.Y + 30 + 46 + 4 * 25 + 12));
        // The press and release happen at the same point, so the rail sets its value from the
        // click position and no drag is involved.
        var rail = new PointF(right + 10, row.Y + 30 + 46 + 5 * 25 + 30);
        host.Canvas.MouseDown(rail);
        host.Canvas.MouseUp(rail);

        var solver = Host.Out<Geo_Solver>(option, 0).Single();
        Assert.Equal(FormDiagramUpdateMethod.Geo, solver.Option.UpdateMethod);
        Assert.False(solver.RebuildEdgesAfterSolve);
        Assert.Equal(0.1, solver.Option.Ratio, 6);
        var chunk = new GH_Chunk();
        option.Write(chunk);
        var restored = new SOption_geo();
        restored.Read(chunk);
        Assert.Equal(FormDiagramUpdateMethod.Geo, restored.Settings.UpdateMethod);
        Assert.Equal(0.1, restored.Settings.Ratio, 6);

        // A chunk holding only the key "StepIterKangaroo" must still fill StepSizeK2. This lets
        // chunks written under that name load their step value.
        var old = new GH_Chunk();
        old.SetInt32("FAF.GeoSolver.StepIterKangaroo", 7);
        restored.Read(old);
        Assert.Equal(7, restored.Settings.StepSizeK2);
    }

    /// <summary>
    /// Builds the arch, sets the option's ratio to 0.1 and its main stop tolerance to 1e-5, and
    /// adds the goal if one is given. It wires the option in as both the initial and the iterative
    /// solver, clicks Preheat and then Run, and requires Completed. It returns the residual log and
    /// the solved model.
    /// </summary>
    private static (List<double> Log, Model Solved) Run(KangarooSolver.IGoal? goal)
    {
        var host = new Host();
        var model = host.Arch();
        var option = host.Place(new SOption_geo());
        option.Settings.Ratio = 0.1;
        option.Settings.StopTolMain = 1e-5;
        if (goal != null) host.Input(option, 0, goal);
        var solve = host.Solver(model, option, initial: true);
        host.ClickSolver(solve, 1);
        host.ClickSolver(solve, 2);
        Assert.StartsWith("State: Completed", (string)solve.Params.Output[1].VolatileData[0]);
        return (Host.Out<double>(solve, 2), Host.Out<Model>(solve, 0).Single());
    }

    /// <summary>
    /// Measures the turn at V_all[1] between the edges V_all[0]→V_all[1] and V_all[1]→V_all[2], in
    /// radians. Those three are the loaded free nodes, and V_all[1] is the crown. On the unsolved
    /// arch the edges are (1,0,0.5) and (1,0,-0.5), so the angle is 2·atan(0.5) ≈ 0.927.
    /// </summary>
    private static double CrownAngle(Model model)
    {
        var v = model.Frame!.V_all;
        return Vector3d.VectorAngle(v[1] - v[0], v[2] - v[1]);
    }

    [Fact]
    public void SolverStepsTheGeoSolverAndItsKangarooProjectionHoldsAGoal()
    {
        var (log, plain) = Run(null);
        // The last residual must fall below one thousandth of the first. The assert message prints
        // the whole log if this fails.
        Assert.True(log.Last() < 1e-3 * log[0], string.Join(",", log));

        // The same goal built from lines and by particle index (the free nodes come first in V_all).
        foreach (var goal in new[] { new Physical.Angle2(new Line(Host.ArchPoints[1], Host.ArchPoints[2]), new Line(Host.ArchPoints[2], Host.ArchPoints[3]), 0.5, 0.1), new Physical.Angle2(0.1, 0.5, 0, 1, 1, 2) })
        {
            var (_, held) = Run(goal);
            // Holding the goal must bring the crown angle at least 0.05 rad closer to 0.5 than the
            // run without a goal.
            Assert.True(Math.Abs(CrownAngle(held) - 0.5) < Math.Abs(CrownAngle(plain) - 0.5) - 0.05, $"{CrownAngle(held)} {CrownAngle(plain)}");
        }
    }
}
