using ADNewtonR_API;
using DALBENEX_Alg_API;
using DALBENEX_Geo;
using FAF.DataStructure;
using QGraph_Instance;
using QuotientGraph;
using Rhino.Geometry;
using Xunit;

namespace FormAndForce.Tests;

public class SolverTests
{
    /// <summary>
    /// A three-node arch between two pinned supports, each free node loaded downward, with bar
    /// forces well off equilibrium.
    /// </summary>
    internal static BarJointFrame Arch()
    {
        var v = new List<Point3d> { new(1, 0, 1), new(2, 0, 1.5), new(3, 0, 1), new(0, 0, 0), new(4, 0, 0) };
        var edges = new[] { (3, 0), (0, 1), (1, 2), (2, 4) };
        var loads = v.Select((_, i) => i < 3 ? new List<Vector3d> { new(0, 0, -1) } : new List<Vector3d>()).ToList();
        var supports = new Dictionary<int, bool[]> { [3] = [true, true, true, true, true, true], [4] = [true, true, true, true, true, true] };
        return new BarJointFrame(v, 3, edges.Select(e => new Line(v[e.Item1], v[e.Item2])).ToList(),
            [-1.0, -1.0, -1.0, -1.0], loads, supports, 1e-6);
    }

    /// <summary>Sum of the free nodes' out-of-balance force lengths.</summary>
    internal static double Residual(BarJointFrame frame) =>
        FAF_kernel.FrameMechanics.CalculateNodeResultants(frame).Take(frame.V_free.Count).Sum(r => r.Length);

    public static TheoryData<string> Solvers => new() { "ifdt", "newton", "geo" };

    internal static IProblemSolver<BarJointFrame> Create(string name) => name switch
    {
        "ifdt" => new Ifdt_Solver(),
        "newton" => new BJF_NewtonSolver(new NewtonSolverOptions { Iterations = 5, AllowForceChange = true, Gamma = 1 }),
        _ => new Geo_Solver(new Geo_Solver_Option(MaxIter_Main: 5)),
    };

    [Theory]
    [MemberData(nameof(Solvers))]
    public void SolverLowersTheArchResidual(string name)
    {
        var frame = Arch();
        var cell = new Cell<BarJointFrame>(frame, Enumerable.Range(0, frame.V_all.Count), "whole");
        var solver = Create(name);
        solver.Bind(cell);
        solver.Cache(cell.CellProblem);
        solver.Initialize(cell.CellProblem);
        double before = Residual(cell.CellProblem);
        for (int i = 0; i < 20 && solver.Step(cell.CellProblem); i++) { }
        Assert.True(Residual(cell.CellProblem) < 0.9 * before, $"{name}: {before} -> {Residual(cell.CellProblem)}");
    }

    [Fact]
    public void ConsensusSweepsTwoLinkedCells()
    {
        var frame = Arch();
        var left = new BJF_Cell(frame, [0, 3], "left");
        var right = new BJF_Cell(frame, [1, 2, 4], "right");
        var solvers = new Dictionary<BJF_Cell, IProblemSolver<BarJointFrame>> { [left] = Create("newton"), [right] = Create("newton") };
        var coordinator = new ConsensusAdmmCoordinator([left, right], [new BJF_Link(left, right)], solvers);
        var first = coordinator.Sweep();
        for (int i = 0; i < 30; i++) coordinator.Sweep();
        Assert.Equal(31, coordinator.History.Count);
        Assert.True(coordinator.LastResidual!.Equilibrium < first.Equilibrium);
    }
}
