/*
 * Exercises the IFDT option panel and its persistence, and the constraint components and their
 * input checks. It covers the force range and coplanar rules, the Reset, Preheat, Run and Pause
 * states of the Solve component, runs with constraints that overlap supports or conflict, and a
 * run with no iterative solver. Host.Run clicks Run and then Pause as soon as the residual log on
 * output 2 holds the requested count. This is how the paused and capped runs are reached.
 */
using System.Drawing;
using DALBENEX_Alg_API;
using FAF_kernel;
using FormAndForce_GH;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using NorraVan;
using Rhino.Geometry;
using Xunit;

namespace FormAndForce.Tests;

public class SolverComponentTests
{
    [Fact]
    public void IfdtOptionBuildsItsSolverFromPanelAndInputs()
    {
        var host = new Host();
        var option = host.Place(new SOption_ifdt());
        var loss = new LoadPathLoss(0.5);
        host.Input(option, 0, loss);
        host.Doc.NewSolution(false);
        // The loss on input 0 must reach DesignLosses as the same instance.
        Assert.Same(loss, Assert.Single(Host.Out<Ifdt_Solver>(option, 0).Single().Option.DesignLosses));

        var attributes = (GH_ComponentAttributes)option.Attributes;
        attributes.PerformLayout();
        // With a 280-pixel box, width is 262 and the first click lands 218.3 pixels right of left.
        // Later clicks step down the panel by fixed row heights.
        float left = attributes.ContentBox.Left + 9, width = Math.Max(attributes.ContentBox.Width, 280) - 18;
        var row = Host.PanelRow(option, 0);
        host.Canvas.Click(new PointF(left + width * 5 / 6, row.Y + 15));
        host.Canvas.Click(new PointF(row.X, row.Y + 30 + 23 + 11));
        host.Canvas.Click(new PointF(row.X, row.Y + 30 + 69 + 4 * 25 + 12));
        host.Canvas.Click(new PointF(left + 70, row.Y + 30 + 69 + 5 * 25 + 17 + 9));
        // The last click opens a text field. Typing 0.5 and Enter commits it, which the
        // TensionMinimum assert checks.
        host.Canvas.ActiveTextInput!.Type("0.5", System.Windows.Forms.Keys.Enter);

        var solver = Host.Out<Ifdt_Solver>(option, 0).Single();
        Assert.Equal(TransformationMode.FullNewton, solver.Option.TransformationMode);
        Assert.False(option.Settings.NormalizeForces);
        Assert.Equal(0.5, option.Settings.TensionMinimum);
        var chunk = new GH_Chunk();
        option.Write(chunk);
        var restored = new SOption_ifdt();
        restored.Read(chunk);
        Assert.Equal(TransformationMode.FullNewton, restored.Settings.TransformationMode);
        Assert.Equal(0.5, restored.Settings.TensionMinimum);
    }

    /// <summary>
    /// Each row gives a component, its ids for input 0, its values for input 1, and the term type
    /// the component must output for one valid id and value.
    /// </summary>
    public static TheoryData<GH_Component, object[], object[], Type> Constraints => new()
    {
        { new Constraint_ifdt_vertex_target(), [0], [new Point3d(1, 0, 1)], typeof(VertexTargetConstraint) },
        { new Constraint_ifdt_vertex_plane(), [0], [Plane.WorldXY], typeof(VertexOnPlaneConstraint) },
        { new Constraint_ifdt_vertex_line(), [0], [new Line(new Point3d(0, 0, 0), new Point3d(1, 0, 0))], typeof(VertexOnLineConstraint) },
        { new Constraint_ifdt_vertex_curve(), [0], [new LineCurve(new Line(new Point3d(0, 0, 0), new Point3d(1, 0, 0)))], typeof(VertexOnCurveConstraint) },
        { new Constraint_ifdt_force_target(), [1], [-2.0], typeof(MemberForceTargetConstraint) },
        { new Constraint_ifdt_member_direction(), [1], [new Vector3d(1, 0, 0)], typeof(MemberDirectionConstraint) },
        { new Constraint_ifdt_reaction(), [3], [new Vector3d(0, 0, 1)], typeof(ReactionConstraint) },
    };

    [Theory]
    [MemberData(nameof(Constraints))]
    public void ConstraintComponentsBuildTermsAndReportBadInput(GH_Component component, object[] ids, object[] values, Type expected)
    {
        var host = new Host();
        host.Place(component);
        host.Input(component, 0, ids);
        host.Input(component, 1, values);
        host.Doc.NewSolution(false);
        Assert.IsType(expected, Assert.Single(component.Params.Output[0].VolatileData));

        // Two copies of the id against a single value must empty the output and raise an error.
        host.Input(component, 0, ids[0], ids[0]);
        component.ExpireSolution(true);
        Assert.Empty(component.Params.Output[0].VolatileData);
        Assert.NotEmpty(component.RuntimeMessages(GH_RuntimeMessageLevel.Error));

        host.Input(component, 0, ids);
        // Weight is found by name because its input position is not the same across these
        // components.
        int weight = component.Params.Input.FindIndex(p => p.Name == "Weight");
        host.Input(component, weight, -1.0);
        component.ExpireSolution(true);
        Assert.Empty(component.Params.Output[0].VolatileData);
        Assert.Contains("Weight must be finite and non-negative.", component.RuntimeMessages(GH_RuntimeMessageLevel.Error));
    }

    [Fact]
    public void ForceRangeAndCoplanarCheckTheirOwnRules()
    {
        var host = new Host();
        var range = host.Place(new Constraint_ifdt_force_range());
        // Edges 0 and 1 share one minimum of -3 and get maximums of -1 and -4. On edge 1, -3 > -4,
        // so only that edge is reported.
        host.Input(range, 0, 0, 1);
        host.Input(range, 1, -3.0);
        host.Input(range, 2, -1.0, -4.0);
        var coplanar = host.Place(new Constraint_ifdt_coplanar());
        // Two ids are rejected for a coplanar constraint, while three ids below produce one term.
        host.Input(coplanar, 0, 0, 1);
        host.Doc.NewSolution(false);
        Assert.Contains("Minimum exceeds maximum for edge index 1.", range.RuntimeMessages(GH_RuntimeMessageLevel.Error));
        Assert.Empty(range.Params.Output[0].VolatileData);
        Assert.NotEmpty(coplanar.RuntimeMessages(GH_RuntimeMessageLevel.Error));

        // One maximum of -1 now covers both edges, giving the range -3 to -1. This produces one
        // term per edge, two in all.
        host.Input(range, 2, -1.0);
        host.Input(coplanar, 0, 0, 1, 2);
        host.Doc.NewSolution(true);
        Assert.Equal(2, range.Params.Output[0].VolatileData.Count);
        Assert.IsType<CoplanarPointsConstraint>(Assert.Single(coplanar.Params.Output[0].VolatileData));
    }

    [Fact]
    public void SolverButtonsPreheatRunPauseAndReset()
    {
        var host = new Host();
        var model = host.Arch();
        var option = host.Place(new SOption_ifdt());
        var solve = host.Solver(model, option, initial: true);
        string Status() => (string)solve.Params.Output[1].VolatileData[0];

        // Preheat, then Run with a pause once the residual log holds four values.
        host.ClickSolver(solve, 1);
        Assert.StartsWith("State: Preheated", Status());
        host.Run(solve, 4);
        Assert.StartsWith("State: Paused", Status());
        Assert.Equal(4, Host.Out<double>(solve, 2).Count);

        // Run again continues from the paused state until the solve completes.
        host.ClickSolver(solve, 2);
        Assert.StartsWith("State: Completed", Status());
        var log = Host.Out<double>(solve, 2);
        Assert.True(log.Last() < 1e-3 * log[0]);
        var solved = Host.Out<Model>(solve, 0).Single();
        // The solved crown moves away from its start, while the model component's own output keeps
        // the start point. The solve's changes therefore do not reach its input.
        Assert.NotEqual(Host.ArchPoints[2], solved.Frame!.V_all[1]);
        Assert.Equal(Host.ArchPoints[2], Host.Out<Model>(model, 0).Single().Frame!.V_all[1]);

        // Reset returns to Ready and shortens the log to a single value.
        host.ClickSolver(solve, 0);
        Assert.StartsWith("State: Ready", Status());
        Assert.Single(Host.Out<double>(solve, 2));
    }

    [Fact]
    public void RunMeetsConstraintsOnSupportsAlreadyMetOrInConflict()
    {
        // A coplanar constraint may list a support (3), and a soft target met at the start must
        // not swamp the equilibrium: both runs complete.
        Assert.StartsWith("State: Completed", Status(Run(Constraint(new Constraint_ifdt_coplanar(), [0, 1, 2, 3]))));
        // The soft target is the crown's current position, so it is met from the first step.
        Assert.StartsWith("State: Completed", Status(Run(Constraint(new Constraint_ifdt_vertex_target(), [1], Host.ArchPoints[2]))));
        // Two hard targets that disagree make a singular system, solved in the least-squares sense.
        var crown = Run(Constraint(new Constraint_ifdt_vertex_target(), [1], new Point3d(2, 0, 1.5), true),
            Constraint(new Constraint_ifdt_vertex_target(), [1], new Point3d(2, 0, 1.7), true));
        Assert.Equal(1.6, Host.Out<Model>(crown, 0).Single().Frame!.V_all[1].Z, 3);
        // A hard force target of zero fits either sign.
        var zero = Run(Constraint(new Constraint_ifdt_force_target(), [1], 0.0, true));
        Assert.DoesNotContain("Faulted", Status(zero));
        // Edge 1's solved force must be zero to three decimal places.
        Assert.Equal(0, Host.Out<Model>(zero, 0).Single().Frame!.EdgeFs[1], 3);

        static string Status(GH_Component solve) => (string)solve.Params.Output[1].VolatileData[0];
        static (GH_Component, object[], object?, bool) Constraint(GH_Component component, object[] ids, object? value = null, bool hard = false) => (component, ids, value, hard);
        // Builds the arch and an IFDT option, then places each constraint with its ids and
        // optional value. Input 2 is set true for a hard constraint, and each constraint is wired
        // into option input 1. It then runs the solver with a pause at 60 log values, so a run
        // that needs more steps ends in Paused rather than Completed.
        static GH_Component Run(params (GH_Component Component, object[] Ids, object? Value, bool Hard)[] constraints)
        {
            var host = new Host();
            var model = host.Arch();
            var option = host.Place(new SOption_ifdt());
            foreach (var (component, ids, value, hard) in constraints)
            {
                host.Place(component);
                host.Input(component, 0, ids);
                if (value != null) host.Input(component, 1, value);
                if (hard) host.Input(component, 2, true);
                // Every constraint feeds the same option input, so that input collects them all.
                host.Wire(component, 0, option, 1);
            }
            var solve = host.Solver(model, option, initial: true);
            host.Run(solve, 60);
            return solve;
        }
    }

    [Fact]
    public void RunWithoutIterativeSolversPausesWithAWarning()
    {
        var host = new Host();
        var model = host.Arch();
        // The model is the only input. With no option on the iterative input, Run must pause and
        // give the warning instead of stepping.
        var solve = host.Place(new Solve(), 400, 0);
        host.Wire(model, 0, solve, 0);
        host.Doc.NewSolution(false);
        host.ClickSolver(solve, 2);
        Assert.StartsWith("State: Paused", (string)solve.Params.Output[1].VolatileData[0]);
        Assert.Contains("Run requires at least one Iterative solver.", solve.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
    }
}
