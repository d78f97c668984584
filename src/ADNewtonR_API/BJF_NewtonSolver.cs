/*
 * Runs a Newton solve on the bar-joint frame held by a bound cell. It converts that frame into a
 * separate NewtonStructure core, iterates on the core, and copies positions, edge forces and edge
 * lines back into the frame. Calls must come in order: Bind(cell), then Cache(problem) to prepare
 * the Newton topology and record a fingerprint of the frame, then Initialize, Step, Solve or the
 * evaluation methods. Each of those later calls checks the fingerprint and builds a fresh core
 * that reuses the cached adjacency, edges and supports. Proximal input adds position and force
 * penalty targets, and its position participants can make extra vertices movable, so it shapes the
 * cached topology as well.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FAF.DataStructure;
using QGraph_Instance;
using QuotientGraph;
using ADNewtonR.Solvers;

namespace ADNewtonR_API;

public sealed class BJF_NewtonSolver : IProblemSolver<BarJointFrame>
{
    /// <summary>
    /// Fingerprint of the frame that Cache last prepared; the Empty value means nothing is cached.
    /// </summary>
    private BJF_NewtonTopologyCache _topologyCache = BJF_NewtonTopologyCache.Empty;
    private NewtonTopology _topology;
    /// <summary>
    /// Holds the adjacency, edges and supports copied during Cache. ToCore reuses these instances
    /// instead of copying again, so every later core in the same cache generation shares them.
    /// </summary>
    private StaticTopology _staticTopology;
    private SolverProximalInput _proximalInput = SolverProximalInput.Empty;
    /// <summary>
    /// Penalties captured lazily by GetStepPenalties for Step and Solve. A null value means they
    /// are captured again on the next use.
    /// </summary>
    private NewtonPenaltyOptions _stepPenalties;
    private readonly Func<BarJointFrame, BarJointFrame> _process;

    public Cell<BarJointFrame> Target_Cell { get; private set; }
    public BJF_NewtonTopologyCache TopologyCache => _topologyCache;
    /// <summary>
    /// Counts validated cached calls. It is reset by ClearTopologyCache and when the binding
    /// changes.
    /// </summary>
    public int TopologyCacheHits { get; private set; }
    public int TopologyCacheRebuilds { get; private set; }
    public NewtonIterationResult LastResult { get; private set; }
    public NewtonStepResult LastStepResult { get; private set; }

    public NewtonSolverOptions Option { get; private set; }

    public BJF_NewtonSolver(
        NewtonSolverOptions option = null,
        Func<BarJointFrame, BarJointFrame> process = null)
    {
        Option = option ?? new NewtonSolverOptions();
        // Validation runs on both the default options and supplied options before any solve uses
        // them.
        Option.Validate();
        _process = process ?? IdentityProcess;
    }

    public BJF_NewtonSolver(
        Cell<BarJointFrame> cell,
        NewtonSolverOptions option = null,
        Func<BarJointFrame, BarJointFrame> process = null)
        : this(option, process)
    {
        Bind(cell);
    }

    public void SetProximalInput(SolverProximalInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Different participants change the set of vertices that AdditionalMovableVertices makes
        // movable, so the topology must be rebuilt. With the same participants the cache stays,
        // and only the weights and targets change on the next run.
        if (!_proximalInput.HasSameParticipants(input))
            InvalidateCache();
        _proximalInput = input;
        LastResult = null;
        LastStepResult = null;
    }

    public void Bind(Cell<BarJointFrame> cell)
    {
        ArgumentNullException.ThrowIfNull(cell);
        // Binding a different cell leaves the old one and discards every cached and proximal
        // state. Binding the same cell again keeps all state.
        if (Target_Cell != null && !ReferenceEquals(Target_Cell, cell))
        {
            Target_Cell.UnregisterSolver(this);
            ResetBoundState();
        }
        Target_Cell = cell;
        cell.RegisterSolver(this);
    }

    public void Unbind(Cell<BarJointFrame> cell)
    {
        ArgumentNullException.ThrowIfNull(cell);
        // A cell other than the bound one is ignored.
        if (!ReferenceEquals(Target_Cell, cell))
            return;
        cell.UnregisterSolver(this);
        Target_Cell = null;
        ResetBoundState();
    }

    public void Cache(BarJointFrame problem)
    {
        ArgumentNullException.ThrowIfNull(problem);
        ValidateTargetProblem(problem);
        // The cache is cleared first, and again in the catch block. A failure partway through
        // preparation would otherwise leave the topology fields set while the fingerprint is stale
        // or mismatched.
        InvalidateCache();

        try
        {
            Option.Validate();
            var core = ToCore(problem);
            var topology = NewtonTopology.Prepare(
                core,
                Option.AllowForceChange,
                AdditionalMovableVertices(problem));
            // ToCore was called without a static topology here, so these collections are the
            // core's own fresh copies and can be kept and shared by later calls.
            _staticTopology = new StaticTopology(core.Adj, core.Edges, core.S_fixed);
            _topology = topology;
            _topologyCache = BuildTopologyCache(problem);
            LastResult = null;
            LastStepResult = null;
            TopologyCacheRebuilds++;
        }
        catch
        {
            InvalidateCache();
            throw;
        }
    }

    public bool HasCache()
    {
        // The cache counts only while the same frame instance is still the bound cell's problem,
        // all host collections are present and every fingerprint field still matches.
        var problem = _topologyCache.Problem;
        return problem is not null
               && ReferenceEquals(Target_Cell?.CellProblem, problem)
               && _topology is not null
               && _staticTopology is not null
               && HasValidHostCollections(problem)
               && IsCacheValid(problem);
    }

    public void Initialize(BarJointFrame problem)
    {
        ValidateCache(problem);
        // Dropping the captured penalties makes the next Step or Solve capture missing targets
        // from the frame's current state.
        _stepPenalties = null;
        LastResult = null;
        LastStepResult = null;
    }

    public bool IsActivated(SolverIterState state)
    {
        Option.Validate();
        // Activation requires the residual reduction rate to fall strictly below Activate_Tol.
        return state.R_reductionRate < Option.Activate_Tol;
    }

    public bool Step(BarJointFrame problem)
    {
        var call = PrepareCachedCall(problem);
        // One Step runs Option.StepSize iterations, not a single Newton step. It returns true
        // while the run has not converged, meaning more steps are wanted.
        var result = RunIterations(call.Core, call.Topology, Option.StepSize, GetStepPenalties(call.Core));
        ApplyCoreTo(problem, call.Core);
        return !result.Converged;
    }

    public void Solve(BarJointFrame problem)
    {
        var call = PrepareCachedCall(problem);
        RunIterations(call.Core, call.Topology, Option.Iterations, GetStepPenalties(call.Core));
        ApplyCoreTo(problem, call.Core);
    }

    public SolverOptionUpdateResult TryUpdateOptionsFrom(IProblemSolver<BarJointFrame> source)
    {
        if (source is not BJF_NewtonSolver newtonSource)
            return SolverOptionUpdateResult.Incompatible;

        var nextOption = newtonSource.Option;
        nextOption.Validate();
        // AllowForceChange is part of both the prepared topology and the fingerprint, so adopting
        // a different value would invalidate the cache.
        if (nextOption.AllowForceChange != Option.AllowForceChange)
            return SolverOptionUpdateResult.Incompatible;

        // Penalties are compared by reference, so an equal but separate penalties object still
        // counts as an update.
        if (OptionsEqual(Option, nextOption))
            return SolverOptionUpdateResult.Unchanged;

        // After this assignment both solvers hold the same options object.
        Option = nextOption;
        _stepPenalties = null;
        LastResult = null;
        LastStepResult = null;
        return SolverOptionUpdateResult.Updated;
    }

    public BarJointFrame Process(BarJointFrame problem)
    {
        ArgumentNullException.ThrowIfNull(problem);
        ValidateTargetProblem(problem);
        // Without a process the frame is returned unchanged.
        return _process(problem) ?? throw new InvalidOperationException("The process returned null.");
    }

    public NewtonIterationResult SolveResult(BarJointFrame problem)
    {
        var call = PrepareCachedCall(problem);
        // Unlike Solve, this works only on the copied core, so the frame is not modified, and it
        // uses Option.Penalties rather than the captured step penalties.
        return RunIterations(call.Core, call.Topology, Option.Iterations);
    }

    public NewtonStepResult NewtonStep(BarJointFrame problem)
    {
        var call = PrepareCachedCall(problem);
        // A single step on a copy of the frame that leaves the frame unchanged and clears
        // LastResult.
        return RunStep(call.Core, call.Topology);
    }

    public ResidualReport EvaluateResiduals(BarJointFrame problem, bool includeFixedNodes = false)
    {
        var core = PrepareCachedCore(problem);
        return DataStructureNewton.EvaluateResiduals(core, includeFixedNodes);
    }

    public StructureStateReport EvaluateState(BarJointFrame problem)
    {
        var core = PrepareCachedCore(problem);
        return DataStructureNewton.EvaluateState(core);
    }

    public void ClearTopologyCache()
    {
        InvalidateCache();
        TopologyCacheHits = 0;
        TopologyCacheRebuilds = 0;
    }

    /// <summary>
    /// Inspection needs a prepared topology but does not check whether the fingerprint is still
    /// valid.
    /// </summary>
    public bool HasCoordinateVariable(int localVertex, int axis)
    {
        if (_topology is null)
            throw new InvalidOperationException("Call Cache(problem) before inspecting variables.");
        return _topology.HasCoordinateVariable(localVertex, axis);
    }

    private NewtonIterationResult RunIterations(
        NewtonStructure problem,
        NewtonTopology topology,
        int iterations,
        NewtonPenaltyOptions penalties = null)
    {
        // When the caller passes no penalties, Option.Penalties is used. Proximal penalties are
        // passed separately and are rebuilt from the current proximal input on every run.
        LastResult = DataStructureNewton.Iterate(
            problem,
            iterations,
            Option.Gamma,
            Option.AllowForceChange,
            Option.Tolerance,
            Option.Normalize,
            penalties ?? Option.Penalties,
            topology,
            ProximalPenalties());
        // LastStepResult becomes the final step of the run, or null if the run produced no steps.
        LastStepResult = LastResult.Steps.Count == 0 ? null : LastResult.Steps[^1];
        return LastResult;
    }

    private NewtonStepResult RunStep(NewtonStructure problem, NewtonTopology topology)
    {
        LastResult = null;
        LastStepResult = DataStructureNewton.Step(
            problem,
            Option.Gamma,
            Option.AllowForceChange,
            Option.Normalize,
            Option.Penalties,
            topology,
            ProximalPenalties());
        return LastStepResult;
    }

    private PreparedCall PrepareCachedCall(BarJointFrame problem)
    {
        Option.Validate();
        ValidateCache(problem);
        TopologyCacheHits++;
        var core = ToCore(problem, _staticTopology);
        // The null-forgiving operator holds because ValidateCache succeeded only if HasCache found
        // the topology non-null.
        return new PreparedCall(core, _topology!);
    }

    private NewtonStructure PrepareCachedCore(BarJointFrame problem)
    {
        ValidateCache(problem);
        TopologyCacheHits++;
        return ToCore(problem, _staticTopology);
    }

    private BJF_NewtonTopologyCache BuildTopologyCache(BarJointFrame problem)
    {
        // The fingerprint records the frame instance, its topology stamp, collection counts, a
        // support signature and AllowForceChange. A change to any of these forces Cache to run
        // again.
        return new BJF_NewtonTopologyCache(
            problem,
            problem.TopologyStamp,
            problem.V_all.Count,
            problem.Edges.Count,
            problem.EdgeFs.Count,
            problem.V_free.Count,
            ComputeSupportSignature(problem),
            Option.AllowForceChange);
    }

    private bool IsCacheValid(BarJointFrame problem)
    {
        return ReferenceEquals(_topologyCache.Problem, problem) &&
               _topologyCache.TopologyStamp == problem.TopologyStamp &&
               _topologyCache.VertexCount == problem.V_all.Count &&
               _topologyCache.EdgeCount == problem.Edges.Count &&
               _topologyCache.EdgeForceCount == problem.EdgeFs.Count &&
               _topologyCache.FreeCount == problem.V_free.Count &&
               _topologyCache.SupportSignature == ComputeSupportSignature(problem) &&
               _topologyCache.AllowForceChange == Option.AllowForceChange;
    }

    private void ValidateCache(BarJointFrame problem)
    {
        ArgumentNullException.ThrowIfNull(problem);
        ValidateTargetProblem(problem);
        // Malformed host collections throw ArgumentException before the cache check. Only a
        // missing or stale cache throws InvalidOperationException.
        ValidateHost(problem);

        if (!HasCache())
        {
            throw new InvalidOperationException(
                "Call Cache(problem) before this operation and again after topology changes.");
        }
    }

    private void ValidateTargetProblem(BarJointFrame problem)
    {
        if (Target_Cell is null)
        {
            throw new InvalidOperationException("Call Bind(cell) before this operation.");
        }

        if (!ReferenceEquals(Target_Cell.CellProblem, problem))
        {
            throw new InvalidOperationException(
                "The solver can only operate on Target_Cell.CellProblem.");
        }
    }

    private void InvalidateCache()
    {
        _topologyCache = BJF_NewtonTopologyCache.Empty;
        _topology = null;
        _staticTopology = null;
        _stepPenalties = null;
    }

    private NewtonPenaltyOptions GetStepPenalties(NewtonStructure problem)
    {
        if (_stepPenalties is not null)
            return _stepPenalties;

        var penalties = Option.Penalties ?? NewtonPenaltyOptions.None;
        // Targets are captured from the core of the first call after the penalties were cleared.
        // Later Step calls reuse them even as the structure moves.
        _stepPenalties = penalties.HasAnyPenalty
            ? penalties.CaptureMissingTargets(problem)
            : NewtonPenaltyOptions.None;
        return _stepPenalties;
    }

    private void ResetBoundState()
    {
        InvalidateCache();
        _proximalInput = SolverProximalInput.Empty;
        LastResult = null;
        LastStepResult = null;
        TopologyCacheHits = 0;
        TopologyCacheRebuilds = 0;
    }

    /// <summary>
    /// Position-target keys are local vertex indices. Any index of V_all.Count or more throws. A
    /// vertex is made movable unless the bound cell is a BJF_Cell that maps it through V_glo to a
    /// vertex fixed in its target's supports.
    /// </summary>
    private HashSet<int> AdditionalMovableVertices(BarJointFrame problem)
    {
        var vertices = new HashSet<int>();
        foreach (var participant in _proximalInput.PositionTargets.Keys)
        {
            if (participant >= problem.V_all.Count)
                throw new ArgumentOutOfRangeException(
                    nameof(_proximalInput),
                    $"Local vertex {participant} does not exist.");

            var fixedInTarget = Target_Cell is BJF_Cell componentCell &&
                                componentCell.V_glo.Count > participant &&
                                componentCell.Target.S_fixed.ContainsKey(componentCell.V_glo[participant]);
            if (!fixedInTarget)
                vertices.Add(participant);
        }

        return vertices;
    }

    private NewtonPenaltyOptions ProximalPenalties()
    {
        // With no proximal input, no proximal penalty is added. Otherwise both position and force
        // terms come from the input.
        return _proximalInput.IsEmpty
            ? NewtonPenaltyOptions.None
            : new NewtonPenaltyOptions
            {
                NodeConstraintWeight = _proximalInput.RhoPosition,
                NodePositionTargets = _proximalInput.PositionTargets,
                ForceWeight = _proximalInput.RhoForce,
                ForceTargets = _proximalInput.ForceTargets,
            };
    }

    private static bool OptionsEqual(NewtonSolverOptions left, NewtonSolverOptions right)
    {
        return left.Iterations == right.Iterations &&
               left.StepSize == right.StepSize &&
               left.Activate_Tol == right.Activate_Tol &&
               left.Gamma == right.Gamma &&
               left.AllowForceChange == right.AllowForceChange &&
               left.Tolerance == right.Tolerance &&
               left.Normalize == right.Normalize &&
               ReferenceEquals(left.Penalties, right.Penalties);
    }

    /// <summary>
    /// Supports are ordered by key, and only the first three flags of each are kept. For example,
    /// {3:[true,false,true], 1:[true]} gives "1:1;3:101", and a null flag array gives "3:". A null
    /// support map gives an empty signature.
    /// </summary>
    private static string ComputeSupportSignature(BarJointFrame problem)
    {
        if (problem.S_fixed is null)
            return string.Empty;

        return string.Join(";", problem.S_fixed
            .OrderBy(pair => pair.Key)
            .Select(pair => $"{pair.Key}:{string.Concat((pair.Value ?? Array.Empty<bool>()).Take(3).Select(value => value ? '1' : '0'))}"));
    }

    private static NewtonStructure ToCore(BarJointFrame problem, StaticTopology staticTopology = null)
    {
        ValidateHost(problem);
        // Positions, lines, forces and loads are copied, so iteration leaves the frame untouched
        // until ApplyCoreTo writes the results back.
        var core = new NewtonStructure
        {
            TopologyStamp = problem.TopologyStamp,
            V_all = problem.V_all.Select(point => new Rhino.Geometry.Point3d(point)).ToList(),
            FreeCount = problem.V_free.Count,
            EdgeLns = problem.EdgeLns.Select(line => new Rhino.Geometry.Line(line.From, line.To)).ToList(),
            EdgeFs = new List<double>(problem.EdgeFs),
            LoadVecs = problem.LoadVecs
                .Select(loads => loads.Select(load => new Rhino.Geometry.Vector3d(load)).ToList())
                .ToList(),
            S_fixed = staticTopology?.Supports ?? CopySupports(problem),
            Adj = staticTopology?.Adj ?? CopyAdjacency(problem),
            Edges = staticTopology?.Edges ?? CopyEdges(problem)
        };
        // Validation runs on the assembled core before it is returned to any caller.
        DataStructureNewton.ValidateInput(core);
        return core;
    }

    private static Dictionary<int, Dictionary<int, HashSet<int>>> CopyAdjacency(BarJointFrame problem)
        => problem.Adj.ToDictionary(
            node => node.Key,
            node => node.Value.ToDictionary(
                neighbor => neighbor.Key,
                neighbor => new HashSet<int>(neighbor.Value)));

    private static Dictionary<int, NewtonStructure.Edge> CopyEdges(BarJointFrame problem)
        => problem.Edges.ToDictionary(
            pair => pair.Key,
            pair => new NewtonStructure.Edge(pair.Value.A, pair.Value.B));

    private static Dictionary<int, bool[]> CopySupports(BarJointFrame problem)
        => problem.S_fixed?.ToDictionary(
            pair => pair.Key,
            pair => CopyDof(pair.Value))
           ?? new Dictionary<int, bool[]>();

    private static void ApplyCoreTo(BarJointFrame problem, NewtonStructure core)
    {
        // Indexing the frame with the core's counts relies on the fingerprint keeping vertex and
        // edge-force counts equal to those used when the cache was built.
        for (var i = 0; i < core.V_all.Count; i++)
        {
            problem.V_all[i] = new Rhino.Geometry.Point3d(core.V_all[i]);
        }

        // This loop runs over the edge-force count and also indexes EdgeLns with the same index.
        for (var i = 0; i < core.EdgeFs.Count; i++)
        {
            problem.EdgeFs[i] = core.EdgeFs[i];
            problem.EdgeLns[i] = new Rhino.Geometry.Line(core.EdgeLns[i].From, core.EdgeLns[i].To);
        }

        // Runs after the positions are written back into V_all.
        problem.UpdateFreeFixedFromVall();
    }

    private readonly record struct PreparedCall(
        NewtonStructure Core,
        NewtonTopology Topology);

    /// <summary>
    /// Graph and support data that stay the same between cached calls. They are built once in Cache
    /// and passed to ToCore.
    /// </summary>
    private sealed record StaticTopology(
        Dictionary<int, Dictionary<int, HashSet<int>>> Adj,
        Dictionary<int, NewtonStructure.Edge> Edges,
        Dictionary<int, bool[]> Supports);

    /// <summary>
    /// A null flag array becomes an empty array. Otherwise a copy is made, so the core does not
    /// share the frame's arrays.
    /// </summary>
    private static bool[] CopyDof(bool[] dof) => dof is null ? Array.Empty<bool>() : (bool[])dof.Clone();

    private static void ValidateHost(BarJointFrame problem)
    {
        ArgumentNullException.ThrowIfNull(problem);
        if (problem.V_all is null
            || problem.V_free is null
            || problem.V_fixed is null)
        {
            throw new ArgumentException(
                "BarJointFrame vertex collections must not be null.",
                nameof(problem));
        }

        // For example, a frame with 7 free and 3 fixed vertices must have exactly 10 entries in
        // V_all.
        if (problem.V_all.Count != problem.V_free.Count + problem.V_fixed.Count)
        {
            throw new ArgumentException(
                "BarJointFrame must use V_all = V_free + V_fixed.",
                nameof(problem));
        }

        if (problem.EdgeLns is null
            || problem.EdgeFs is null
            || problem.LoadVecs is null
            || problem.Adj is null
            || problem.Edges is null)
        {
            throw new ArgumentException(
                "BarJointFrame edge, load, and graph collections must not be null.",
                nameof(problem));
        }
    }

    /// <summary>
    /// HasCache uses this null check instead of ValidateHost, so that it returns false rather than
    /// throwing.
    /// </summary>
    private static bool HasValidHostCollections(BarJointFrame problem) =>
        problem.V_all is not null
        && problem.V_free is not null
        && problem.V_fixed is not null
        && problem.EdgeLns is not null
        && problem.EdgeFs is not null
        && problem.LoadVecs is not null
        && problem.Adj is not null
        && problem.Edges is not null;

    private static BarJointFrame IdentityProcess(BarJointFrame problem) => problem;
}
