/*
 * Drives consensus cells and a consensus solve component inside a Grasshopper document built by
 * Host. Build feeds the arch model into two cells, each given a vertex index list on input 1 and a
 * solver on input 2, and wires both cell outputs into the consensus component's input 0. The tests
 * then check that bad vertex lists are rejected, that the consensus component sweeps to
 * convergence or stops at a sweep cap, and that one solver instance cannot serve two cells.
 */
using ADNewtonR_API;
using FormAndForce_GH;
using Grasshopper.Kernel;
using QuotientGraph;
using Xunit;

namespace FormAndForce.Tests;

public class ConsensusComponentTests
{
    /// <summary>
    /// Each call returns a new solver instance. ConsensusRejectsOneSolverServingTwoCells passes one
    /// instance to both cells on purpose.
    /// </summary>
    private static BJF_NewtonSolver Newton() => new(new NewtonSolverOptions { AllowForceChange = true, Gamma = -1 });

    private static (Host Host, ConsensusCell Left, ConsensusCell Right, ConsensusSolve Consensus) Build(object leftSolver, object rightSolver)
    {
        var host = new Host();
        var model = host.Arch();
        var left = host.Place(new ConsensusCell());
        var right = host.Place(new ConsensusCell());
        host.Wire(model, 0, left, 0);
        // The left cell takes vertices 0 and 3 and the right cell takes 1, 2 and 4. Together they
        // cover the arch's five vertex indices 0 to 4, with each index used once.
        host.Input(left, 1, 0, 3);
        host.Input(left, 2, leftSolver);
        host.Wire(model, 0, right, 0);
        host.Input(right, 1, 1, 2, 4);
        host.Input(right, 2, rightSolver);
        var consensus = host.Place(new ConsensusSolve(), 400, 0);
        host.Wire(left, 0, consensus, 0);
        // Both cells feed the same input, so the consensus component receives two cell items
        // there.
        host.Wire(right, 0, consensus, 0);
        // Solves the document once so that every output holds data before the asserts read it.
        host.Doc.NewSolution(false);
        return (host, left, right, consensus);
    }

    [Fact]
    public void AdmmCellReportsABadPartitionWithNoOutput()
    {
        var (host, left, _, _) = Build(Newton(), Newton());
        Assert.IsType<ConsensusCellInput>(Assert.Single(left.Params.Output[0].VolatileData));

        // The list {0, 9} names an index past the arch's five vertices, and {0, 0} repeats a
        // vertex. Each list must leave the output empty and raise exactly one error.
        foreach (var vertices in new[] { new object[] { 0, 9 }, new object[] { 0, 0 } })
        {
            host.Input(left, 1, vertices);
            // Passing true re-solves the cell at once after its persistent input changed.
            left.ExpireSolution(true);
            Assert.Empty(left.Params.Output[0].VolatileData);
            Assert.Single(left.RuntimeMessages(GH_RuntimeMessageLevel.Error));
        }
    }

    [Fact]
    public void ConsensusSweepsToConvergenceOrTheSweepLimit()
    {
        var (host, _, _, consensus) = Build(Newton(), Newton());
        string Status() => (string)consensus.Params.Output[1].VolatileData[0];
        // Button 1 is Preheat and button 2 is Run; Reset is button 0.
        host.ClickSolver(consensus, 1);
        Assert.StartsWith("State: Preheated", Status());
        host.ClickSolver(consensus, 2);
        Assert.StartsWith("State: Completed", Status());
        var history = Host.Out<ConsensusAdmmResidual>(consensus, 2);
        Assert.True(history.Last().Converged);
        // The final equilibrium residual must be more than 100 times smaller than the first one
        // recorded.
        Assert.True(history.Last().Equilibrium < 1e-2 * history[0].Equilibrium);

        // Sets input 4 to 3. The Reset and Run that follow then stop with "limit" in the status
        // and exactly three history entries.
        host.Input(consensus, 4, 3);
        // Passing false only marks the component expired; the clicks below are what make it solve
        // again.
        consensus.ExpireSolution(false);
        host.ClickSolver(consensus, 0);
        host.ClickSolver(consensus, 2);
        Assert.Contains("limit", Status());
        Assert.Equal(3, Host.Out<ConsensusAdmmResidual>(consensus, 2).Count);
    }

    [Fact]
    public void ConsensusRejectsOneSolverServingTwoCells()
    {
        var shared = Newton();
        var (_, _, _, consensus) = Build(shared, shared);
        Assert.Contains("A Cell Solver instance can serve only one Cell.", consensus.RuntimeMessages(GH_RuntimeMessageLevel.Error).Single());
        Assert.StartsWith("State: Faulted", (string)consensus.Params.Output[1].VolatileData[0]);
    }
}
