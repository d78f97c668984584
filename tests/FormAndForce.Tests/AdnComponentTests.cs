/*
 * Drives the ADNewtonR Grasshopper components through a test host that places components, feeds
 * their inputs, and runs document solutions or canvas mouse events. The penalty components must
 * each emit one NewtonPenaltyOptions fragment and reject bad input with a single error. The option
 * component must merge fragments into one solver object, follow clicks and double-clicks on its
 * panel, keep its settings through a write and read, and refuse fragments that disagree. The last
 * test steps a solver on an arch model and checks that its log falls at every step.
 */
using System.Drawing;
using ADNewtonR.Solvers;
using ADNewtonR_API;
using FormAndForce_GH;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Xunit;

namespace FormAndForce.Tests;

public class AdnComponentTests
{
    /// <summary>
    /// Each row pairs a component, the target fed to its input 1, and a predicate that its single
    /// output fragment must pass; input 0 always gets index 0, which is why each predicate looks up
    /// key 0.
    /// </summary>
    public static TheoryData<GH_Component, object, Func<NewtonPenaltyOptions, bool>> Penalties => new()
    {
        { new Constraint_adn_point(), new Point3d(1, 0, 1), p => p.NodeConstraintWeight == 1 && p.NodePositionTargets![0] == new Point3d(1, 0, 1) },
        { new Constraint_adn_edge(), 2.0, p => p.EdgeLengthWeight == 1 && p.EdgeLengthTargets![0] == 2.0 },
        { new Constraint_adn_reaction(), new Vector3d(0, 0, 1), p => p.SupportReactionDirectionWeight == 1 && p.SupportReactionDirectionTargets!.ContainsKey(0) },
    };

    [Theory]
    [MemberData(nameof(Penalties))]
    public void PenaltyComponentsBuildFragmentsAndReportBadInput(GH_Component component, object target, Func<NewtonPenaltyOptions, bool> expected)
    {
        var host = new Host();
        host.Place(component);
        host.Input(component, 0, 0);
        host.Input(component, 1, target);
        host.Doc.NewSolution(false);
        Assert.True(expected(Assert.IsType<NewtonPenaltyOptions>(Assert.Single(component.Params.Output[0].VolatileData))));

        // Each case names the input to corrupt, its bad values, how many copies of the target to
        // feed input 1, and text the one error must contain. In the third case two indices meet
        // three targets, so the target count matches neither 1 nor 2.
        foreach (var (index, values, targets, error) in new[]
        {
            (2, new object[] { -1.0 }, 1, "finite and non-negative"),
            (0, new object[] { -1 }, 1, "index -1 must be non-negative"),
            (0, new object[] { 0, 1 }, 3, "target count must be 1 or match"),
        })
        {
            // The input is saved and restored around each case so the next case starts from valid
            // input; otherwise a bad value left on input 2 would add a second error and
            // Assert.Single would fail.
            var kept = component.Params.Input[index].PersistentData.ToArray();
            host.Input(component, index, values);
            host.Input(component, 1, Enumerable.Repeat(target, targets).ToArray());
            // Expiring with recompute re-solves the component on the inputs just set, so the
            // output and messages read next belong to this case.
            component.ExpireSolution(true);
            Assert.Empty(component.Params.Output[0].VolatileData);
            Assert.Contains(error, Assert.Single(component.RuntimeMessages(GH_RuntimeMessageLevel.Error)));
            host.Input(component, index, kept);
            host.Input(component, 1, target);
        }
    }

    [Fact]
    public void AdnOptionCombinesFragmentsAndFollowsItsPanel()
    {
        var host = new Host();
        var option = host.Place(new SOption_adn());
        var position = new NewtonPenaltyOptions { NodeConstraintWeight = 2, NodePositionTargets = new Dictionary<int, Point3d> { [0] = Point3d.Origin } };
        var length = new NewtonPenaltyOptions { EdgeLengthWeight = 3, EdgeLengthTargets = new Dictionary<int, double> { [1] = 1.5 } };
        // The two fragments set different fields, so the merged penalties must keep both: weight 2
        // from the first and target 1.5 at edge 1 from the second.
        host.Input(option, 0, position, length);
        host.Doc.NewSolution(false);
        var penalties = Host.Out<BJF_NewtonSolver>(option, 0).Single().Option.Penalties;
        Assert.Equal(2, penalties.NodeConstraintWeight);
        Assert.Equal(1.5, penalties.EdgeLengthTargets![1]);

        var row = Host.PanelRow(option, 0);
        // The click lands 11 pixels below the panel row's top. The rail press then goes to row.Y +
        // 46 + 3 * 43 + 30 = row.Y + 205, which follows the iterations-knob layout at +46 + 30 but
        // is three 43-pixel steps lower. The asserts after it expect AllowForceChange on and Gamma
        // at -1.
        host.Canvas.Click(new PointF(row.X, row.Y + 11));
        var rail = new PointF(row.X - 16, row.Y + 46 + 3 * 43 + 30);
        host.Canvas.MouseDown(rail);
        host.Canvas.MouseUp(rail);
        var solver = Host.Out<BJF_NewtonSolver>(option, 0).Single();
        Assert.True(solver.Option.AllowForceChange);
        Assert.Equal(-1, solver.Option.Gamma);
        // The settings are written to a chunk and read into a new component, so the panel changes
        // must survive serialization, not just the live solve.
        var chunk = new GH_Chunk();
        option.Write(chunk);
        var restored = new SOption_adn();
        restored.Read(chunk);
        Assert.True(restored.Settings.AllowForceChange);
        Assert.Equal(-1, restored.Settings.Gamma);

        // The replacement fragment sets NodeConstraintWeight 5 while the kept one has 2. Because
        // the weights clash, the option must give no output and exactly one error.
        host.Input(option, 0, position, new NewtonPenaltyOptions { NodeConstraintWeight = 5, NodePositionTargets = new Dictionary<int, Point3d> { [1] = Point3d.Origin } });
        option.ExpireSolution(true);
        Assert.Empty(option.Params.Output[0].VolatileData);
        Assert.Contains("different weights", Assert.Single(option.RuntimeMessages(GH_RuntimeMessageLevel.Error)));
    }

    [Fact]
    public void KnobDoubleClickTakesTheTypedValueAndRefusesEqualLimits()
    {
        var host = new Host();
        var option = host.Place(new SOption_adn());
        host.Doc.NewSolution(false);
        var row = Host.PanelRow(option, 0);
        var iterationsKnob = new PointF(row.X - 14, row.Y + 46 + 30);
        // The dialog answers are queued before the double-click that opens the dialog, and they
        // are matched by field name.
        Host.TypeIntoExactValueDialog(("Value", "3"));
        host.Canvas.DoubleClick(iterationsKnob);
        Assert.Equal(3, option.Settings.Iterations);
        Assert.Equal(3, Host.Out<BJF_NewtonSolver>(option, 0).Single().Option.Iterations);

        // A minimum equal to the maximum must make the dialog refuse the entry as a whole, so
        // Iterations stays at the 3 set above instead of becoming 5.
        Host.TypeIntoExactValueDialog(("Minimum", "5"), ("Maximum", "5"), ("Value", "5"));
        host.Canvas.DoubleClick(iterationsKnob);
        Assert.Equal(3, option.Settings.Iterations);
    }

    [Fact]
    public void SolverStepsTheAdnSolverToEquilibrium()
    {
        var host = new Host();
        var model = host.Arch();
        var option = host.Place(new SOption_adn());
        option.Settings.AllowForceChange = true;
        option.Settings.Gamma = -1;
        option.Settings.Tolerance = 1e-6;
        var solve = host.Solver(model, option, initial: false);
        host.ClickSolver(solve, 1);
        host.ClickSolver(solve, 2);
        Assert.StartsWith("State: Completed", (string)solve.Params.Output[1].VolatileData[0]);
        var log = Host.Out<double>(solve, 2);
        // Pairing each log entry with the next requires every step to be strictly smaller than the
        // one before it, and the final value must also fall below 1e-5.
        Assert.True(log.Zip(log.Skip(1), (a, b) => b < a).All(falls => falls));
        Assert.True(log.Last() < 1e-5);
    }
}
