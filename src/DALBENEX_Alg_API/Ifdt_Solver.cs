/*
 * Wraps an iterative solver that adjusts the vertex positions and edge forces of a bar-joint
 * frame, binds each instance to one cell, and writes its results back into that cell's problem.
 * Callers bind a cell and then call Cache. Cache reorders the vertices (free ones first, then
 * movable anchors, then the remaining supports) and builds the active edge list and incidence
 * data. Solve, Step, Harmonize and Transform each require that cache to still match the problem.
 * The cache and the convergence state (current run, iteration count, residual history, last
 * results) are shared fields, cleared when options, proximal participants or the bound cell
 * change.
 */
using DALBENEX_Alg;
using DALBENEX_Alg_Geometry;
using NorraVan;
using VelvoTor;
using FAF.DataStructure;
using QGraph_Instance;
using QuotientGraph;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DALBENEX_Alg_API;

public sealed class Ifdt_Solver : IProblemSolver<BarJointFrame>
{
    /// <summary>
    /// Used by Solve, Harmonize and Transform; _stepOptions is the same set with MaxIterations
    /// replaced by StepSize, and Step uses it.
    /// </summary>
    private SolverOptions _solverOptions;
    private SolverOptions _stepOptions;
    /// <summary>
    /// Stays Empty until Cache runs; HasCache decides whether it still fits the bound problem.
    /// </summary>
    private Ifdt_TopologyCache _topologyCache = Ifdt_TopologyCache.Empty;
    /// <summary>
    /// Kept between Step calls so the next Step can continue it; null makes EnsureRun start a new
    /// run.
    /// </summary>
    private IfdtRun? _run;
    private readonly DalbenexIfdtSolver _solver = new();
    private readonly Func<BarJointFrame, BarJointFrame> _process;
    /// <summary>
    /// Its weights and targets feed every SolverState, and its position target keys decide which
    /// supports BuildTopologyCache turns into movable anchors.
    /// </summary>
    private SolverProximalInput _proximalInput = SolverProximalInput.Empty;

    public Cell<BarJointFrame>? Target_Cell { get; private set; }
    public Ifdt_TopologyCache TopologyCache => _topologyCache;
    public int Iteration { get; private set; }
    /// <summary>
    /// NaN means no residual has been recorded since the last reset.
    /// </summary>
    public double LastEps { get; private set; } = double.NaN;
    public List<double> EpsReport { get; } = new();
    public SolverResult? LastResult { get; private set; }
    public SolverStepResult? LastStepResult { get; private set; }
    public Ifdt_Solver_Option Option { get; private set; }

    public Ifdt_Solver(
        Ifdt_Solver_Option? option = null,
        Func<BarJointFrame, BarJointFrame>? process = null)
    {
        Option = option ?? Ifdt_Solver_Option.Default;
        ValidateOption(Option);
        _solverOptions = Option.ToSolverOptions();
        _stepOptions = _solverOptions with { MaxIterations = Option.StepSize };
        // Defaults to the identity, so Process returns the problem unchanged.
        _process = process ?? (problem => problem);
    }

    public Ifdt_Solver(
        Cell<BarJointFrame> cell,
        Ifdt_Solver_Option? option = null,
        Func<BarJointFrame, BarJointFrame>? process = null)
        : this(option, process)
    {
        Bind(cell);
    }

    public void SetProximalInput(SolverProximalInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Movable anchors in the cache come from the position target keys, so the cache is dropped
        // only when the participants differ; convergence state is reset in every case.
        if (!_proximalInput.HasSameParticipants(input))
        {
            _topologyCache = Ifdt_TopologyCache.Empty;
        }
        _proximalInput = input;
        ResetConvergenceState();
    }

    public void Bind(Cell<BarJointFrame> cell)
    {
        ArgumentNullException.ThrowIfNull(cell);

        // A Solver deliberately instance-binds to one member cell. Cloning the
        // optimizer after every adjacency-changing event would be correct but would
        // discard expensive Eigen/KKT factorization state unnecessarily.
        if (Target_Cell != null && !ReferenceEquals(Target_Cell, cell))
        {
            Target_Cell.UnregisterSolver(this);
            InvalidateState();
            // Proximal input set for the previous cell is not carried over to the new one.
            _proximalInput = SolverProximalInput.Empty;
        }

        Target_Cell = cell;
        cell.RegisterSolver(this);
    }

    public void Unbind(Cell<BarJointFrame> cell)
    {
        ArgumentNullException.ThrowIfNull(cell);
        // Unbinding a cell other than the bound one does nothing.
        if (!ReferenceEquals(Target_Cell, cell))
            return;

        cell.UnregisterSolver(this);
        Target_Cell = null;
        InvalidateState();
        _proximalInput = SolverProximalInput.Empty;
    }

    public void Cache(BarJointFrame problem)
    {
        RequireBoundProblem(problem);
        // State is cleared before the build, so a validation error in BuildTopologyCache leaves an
        // Empty cache rather than the old one.
        InvalidateState();
        _topologyCache = BuildTopologyCache(problem);
    }

    public bool HasCache()
    {
        var problem = Target_Cell?.CellProblem;
        var cache = _topologyCache;
        // The cache fits only the very same problem object with unchanged topology stamp, vertex
        // count, edge count and tolerance; positions and force values may change without
        // invalidating it.
        return problem != null
            && ReferenceEquals(cache.Problem, problem)
            && cache.TopologyStamp == problem.TopologyStamp
            && cache.VertexCount == problem.V_all.Count
            && cache.EdgeCount == problem.EdgeFs.Count
            && cache.Tolerance == problem.Tolerance;
    }

    /// <summary>
    /// Same preconditions as Harmonize; the returned step result is discarded.
    /// </summary>
    public void Initialize(BarJointFrame problem) => Harmonize(problem);

    public bool IsActivated(SolverIterState state)
    {
        ValidateOption(Option);
        // Strict comparison: with Activate_Tol 0.1, a rate of 0.05 activates and a rate of exactly
        // 0.1 does not.
        return state.R_reductionRate < Option.Activate_Tol;
    }

    public bool Step(BarJointFrame problem)
    {
        RequireValidCache(problem);
        EnsureRun(problem);
        // Remembers how many residuals the run held before this call, so RecordIterations appends
        // only the new ones.
        int previousCount = _run!.EpsByIteration.Count;

        // Explicit StepSize increments keep this public method deterministic while
        // leaving the exact same KKT/Eigen state to the next invocation.
        _solver.Advance(_run!, _stepOptions, Option.StepSize);
        // Finish produces the result to write back; the run stays in _run for the next Step.
        var result = _solver.Finish(_run!, _stepOptions);
        WriteBack(problem, _topologyCache, result);

        LastResult = result;
        RecordIterations(_run!.EpsByIteration, previousCount);
        // Returns true while the run has not converged, so callers can loop on Step until it
        // returns false.
        return !_run!.Converged;
    }

    public void Solve(BarJointFrame problem)
    {
        RequireValidCache(problem);
        // Any stepped run is discarded, and the fresh run is not stored, so a later Step starts a
        // new run through EnsureRun.
        _run = null;
        var state = CreateSolverState(problem);
        IfdtRun run = _solver.Start(state, _solverOptions);
        _solver.Advance(run, _solverOptions, Option.MaxIter_Main);
        var result = _solver.Finish(run, _solverOptions);
        WriteBack(problem, _topologyCache, result);
        LastResult = result;
        // All residuals of this run are appended from index 0; Solve does not reset convergence
        // state, so they follow whatever EpsReport already held.
        RecordIterations(run.EpsByIteration, 0);
    }

    public SolverOptionUpdateResult TryUpdateOptionsFrom(
        IProblemSolver<BarJointFrame> source)
    {
        // Only another Ifdt_Solver can supply options.
        if (source is not Ifdt_Solver otherSolver)
            return SolverOptionUpdateResult.Incompatible;
        // When Equals reports the options equal, nothing is reset.
        if (Equals(Option, otherSolver.Option))
            return SolverOptionUpdateResult.Unchanged;

        UpdateOption(otherSolver.Option);
        return SolverOptionUpdateResult.Updated;
    }

    public void UpdateOption(Ifdt_Solver_Option option)
    {
        var validated = option ?? Ifdt_Solver_Option.Default;
        ValidateOption(validated);
        Option = validated;
        _solverOptions = Option.ToSolverOptions();
        // Run and residual history are reset; the topology cache is kept.
        _stepOptions = _solverOptions with { MaxIterations = Option.StepSize };
        ResetConvergenceState();
    }

    public BarJointFrame Process(BarJointFrame problem)
    {
        RequireBoundProblem(problem);
        // Needs a bound problem but not a valid cache; a null result from the delegate is
        // rejected.
        return _process(problem) ?? throw new InvalidOperationException(
            "The IFDT process delegate returned null.");
    }

    public SolverStepResult Harmonize(BarJointFrame problem)
    {
        RequireValidCache(problem);
        // Only forces are written back, and the residual goes to LastEps without raising Iteration
        // or adding to EpsReport.
        ResetConvergenceState();
        var result = _solver.RunPreparedHarmonization(
            CreateSolverState(problem),
            _solverOptions);
        WriteForces(problem.EdgeFs, _topologyCache.ActiveEdgeIds, result.Forces);
        LastStepResult = result;
        LastEps = result.Residual;
        return result;
    }

    public SolverStepResult Transform(
        BarJointFrame problem,
        double? residualBefore = null)
    {
        RequireValidCache(problem);
        // Writes vertices and edge lines but not forces, and records exactly one iteration.
        ResetConvergenceState();
        var result = _solver.RunPreparedTransformation(
            CreateSolverState(problem),
            _solverOptions,
            residualBefore);
        WriteVertices(problem.V_all, _topologyCache.Order, result.Vertices);
        WriteEdgeLines(problem.EdgeLns, _topologyCache.ActiveEdgeIds, result.Edges);
        // Called after V_all changes, as WriteBack also does.
        problem.UpdateFreeFixedFromVall();
        LastStepResult = result;
        RecordIteration(result.Residual);
        return result;
    }

    private void RequireBoundProblem(BarJointFrame problem)
    {
        ArgumentNullException.ThrowIfNull(problem);
        if (Target_Cell == null)
            throw new InvalidOperationException("Call Bind(cell) before this operation.");
        // Identity is checked, so an equal copy of the cell problem is still rejected.
        if (!ReferenceEquals(problem, Target_Cell.CellProblem))
        {
            throw new InvalidOperationException(
                "The solver can only operate on Target_Cell.CellProblem.");
        }
    }

    private void InvalidateState()
    {
        _topologyCache = Ifdt_TopologyCache.Empty;
        ResetConvergenceState();
    }

    private void ResetConvergenceState()
    {
        _run = null;
        Iteration = 0;
        LastEps = double.NaN;
        EpsReport.Clear();
        LastResult = null;
        LastStepResult = null;
    }

    private void RequireValidCache(BarJointFrame problem)
    {
        RequireBoundProblem(problem);
        if (!HasCache()) {
            throw new InvalidOperationException(
                "The IFDT topology cache is missing or stale. Call Cache(problem) first.");
        }
    }

    private void RecordIteration(double eps)
    {
        Iteration += 1;
        LastEps = eps;
        EpsReport.Add(eps);
    }

    private void RecordIterations(IReadOnlyList<double> eps, int first)
    {
        for (int i = first; i < eps.Count; i++)
            RecordIteration(eps[i]);
    }

    private void EnsureRun(BarJointFrame problem)
    {
        // The stored run is reused only if the problem still equals the last result exactly; any
        // outside edit to positions, active forces or loads since the last Step starts a new run
        // and clears the history.
        if (_run != null && LastResult != null && MatchesCell(problem, LastResult))
            return;

        ResetConvergenceState();
        _run = _solver.Start(CreateSolverState(problem), _stepOptions);
    }

    private bool MatchesCell(BarJointFrame problem, SolverResult result)
    {
        var cache = _topologyCache;
        // Counts are compared first so the loops below cannot index past the result lists.
        if (result.Vertices.Count != cache.Order.Length
            || result.Forces.Count != cache.ActiveEdgeIds.Length
            || result.Loads.Count != cache.EquilibriumCount)
        {
            return false;
        }

        for (int i = 0; i < cache.Order.Length; i++)
        {
            // Exact equality with no tolerance; even a rounding change counts as an edit.
            if (ToVector(problem.V_all[cache.Order[i]]) != result.Vertices[i])
                return false;
        }
        for (int i = 0; i < cache.ActiveEdgeIds.Length; i++)
        {
            if (problem.EdgeFs[cache.ActiveEdgeIds[i]] != result.Forces[i])
                return false;
        }
        // Loads are compared only for the first EquilibriumCount internal vertices, the same span
        // stored as Loads in the solver state.
        var loads = LoadsFromOrder(
            problem.LoadVecs,
            cache.Order,
            cache.EquilibriumCount,
            problem.V_all.Count);
        for (int i = 0; i < loads.Length; i++)
        {
            if (loads[i] != result.Loads[i])
                return false;
        }
        return true;
    }

    private SolverState CreateSolverState(BarJointFrame problem)
    {
        var cache = _topologyCache;
        // Positions are laid out in internal order: free vertices, movable anchors, then remaining
        // supports.
        var vertices = cache.Order.Select(i => ToVector(problem.V_all[i])).ToArray();
        // FullLoads covers every vertex in internal order, since Order.Length is passed as the
        // count; Loads keeps only the first EquilibriumCount.
        var fullLoads = LoadsFromOrder(problem.LoadVecs, cache.Order, cache.Order.Length, problem.V_all.Count);
        var loads = fullLoads.Take(cache.EquilibriumCount).ToArray();
        var forces = cache.ActiveEdgeIds.Select(edgeId => problem.EdgeFs[edgeId]).ToArray();
        // A zero force is given sign +1; forces [-2, 0, 3] give signs [-1, 1, 1].
        var signs = forces.Select(Math.Sign).Select(value => value == 0 ? 1d : value).ToArray();
        // Self-stress holds when the Euclidean norm of all stacked loads is below PointTolerance;
        // loads (0.001,0,0) and (0,0,0) with tolerance 0.01 give norm 0.001, so self-stress.
        // Position targets are kept only for internal indices below FreeCount. Force targets are
        // kept only for active edges and are re-keyed to their position in ActiveEdgeIds.
        bool selfStress = Math.Sqrt(loads.Sum(load => load.Dot(load))) < _solverOptions.PointTolerance;
        return new SolverState
        {
            Vertices = vertices,
            FixedVertices = vertices.Skip(cache.FreeCount).ToArray(),
            FreeCount = cache.FreeCount, EquilibriumCount = cache.EquilibriumCount,
            Loads = loads, FullLoads = fullLoads, Edges = cache.ActiveEdges,
            Forces = forces, ForceSigns = signs, C = cache.C, Cf = cache.Cf,
            IsSelfStress = selfStress,
            OriginalToInternal = cache.OriginalToInternal,
            OriginalEdgeToInternal = cache.ActiveEdgeIds.Select((original, internalIndex) =>
                                                                   (original, internalIndex))
                .ToDictionary(pair => pair.original, pair => pair.internalIndex),
            DesignLosses = _solverOptions.DesignLosses.ToArray(),
            DesignConstraints = _solverOptions.DesignConstraints.ToArray(),
            PositionRho = _proximalInput.RhoPosition,
            ForceRho = _proximalInput.RhoForce,
            PositionProximalTargets = _proximalInput.PositionTargets
                .Where(pair => cache.OriginalToInternal[pair.Key] < cache.FreeCount)
                .ToDictionary(pair => cache.OriginalToInternal[pair.Key],
                              pair => ToVector(pair.Value)),
            ForceProximalTargets = _proximalInput.ForceTargets
                .Where(pair => cache.ActiveEdgeIds.Contains(pair.Key))
                .ToDictionary(pair => cache.ActiveEdgeIds.ToList().IndexOf(pair.Key),
                              pair => pair.Value)
        };
    }

    private Ifdt_TopologyCache BuildTopologyCache(BarJointFrame problem)
    {
        var supports = GetSupportIndices(problem);
        ValidateSupports(supports, problem.V_all.Count);
        var supportSet = supports.ToHashSet();
        var free = Enumerable.Range(0, problem.V_all.Count)
            .Where(index => !supportSet.Contains(index)).ToArray();
        // Movable anchors are vertices with a position target that are supports here but not
        // physical supports of the cell's global target; they move ahead of the other supports.
        var movableAnchors = _proximalInput.PositionTargets.Keys
            .Where(index => supportSet.Contains(index) && !IsPhysicalSupport(index))
            .OrderBy(index => index).ToArray();
        // Example: 5 vertices, supports [3,4], target on 4 not physical gives free [0,1,2], order
        // [0,1,2,4], remaining [3], finalOrder [0,1,2,4,3] and originalToInternal [0,1,2,4,3].
        var order = free.Concat(movableAnchors).ToArray();
        var remainingSupports = supports.Except(movableAnchors).ToArray();
        var finalOrder = order.Concat(remainingSupports).ToArray();
        // Free vertices and supports split 0..n-1, and anchors are drawn from the supports, so
        // finalOrder lists each vertex once and the inverse map is complete.
        var originalToInternal = new int[finalOrder.Length];
        for (int i = 0; i < finalOrder.Length; i++)
            originalToInternal[finalOrder[i]] = i;

        // An edge stays active when at least one endpoint is not a remaining support, so edges
        // between a movable anchor and a support are kept.
        var activeEdgeIds = GetActiveEdgeIds(problem, remainingSupports);
        ValidateEdgeStorage(problem, activeEdgeIds);
        var activeEdges = activeEdgeIds.Select(edgeId =>
        {
            var edge = problem.Edges[edgeId];
            return (originalToInternal[edge.A], originalToInternal[edge.B]);
        }).ToArray();
        // Zero positions, one per vertex, are passed; the incidence build receives the internal
        // edge pairs and order.Length.
        var placeholders = Enumerable.Repeat(Vector3d.Zero, problem.V_all.Count).ToArray();
        var (c, cf) = GeometryKernels.BuildIncidence(placeholders, activeEdges,
                                                     order.Length);
        return new Ifdt_TopologyCache(problem, problem.TopologyStamp, problem.V_all.Count,
            problem.EdgeFs.Count, problem.Tolerance, remainingSupports, finalOrder,
            originalToInternal, order.Length, free.Length, activeEdgeIds,
            activeEdges, c, cf);
    }

    private bool IsPhysicalSupport(int localIndex)
    {
        // Without a BJF_Cell, or for an index beyond V_glo, no vertex counts as physical, so every
        // targeted support becomes movable.
        if (Target_Cell is not BJF_Cell bjfCell || bjfCell.V_glo.Count <= localIndex)
            return false;
        return bjfCell.Target.S_fixed.ContainsKey(bjfCell.V_glo[localIndex]);
    }

    private static int[] GetSupportIndices(BarJointFrame problem)
    {
        // S_fixed keys take priority, then Sp; otherwise supports are the indices after V_free,
        // e.g. 3 free and 2 fixed give [3,4].
        if (problem.S_fixed is { Count: > 0 } s_fixed)
            return s_fixed.Keys.OrderBy(index => index).ToArray();
        if (problem.Sp is { Count: > 0 } supports)
            return supports.OrderBy(index => index).ToArray();
        return Enumerable.Range(problem.V_free.Count, problem.V_fixed.Count).ToArray();
    }

    private static int[] GetActiveEdgeIds(BarJointFrame problem,
        IReadOnlyCollection<int> supports)
    {
        var supportSet = supports.ToHashSet();
        // Sorting by id keeps the internal edge order stable between builds.
        return problem.Edges.Keys.OrderBy(edgeId => edgeId)
            .Where(edgeId =>
            {
                var edge = problem.Edges[edgeId];
                return !supportSet.Contains(edge.A) || !supportSet.Contains(edge.B);
            }).ToArray();
    }

    private static Vector3d[] LoadsFromOrder(
        IReadOnlyList<List<Rhino.Geometry.Vector3d>> loads,
        IReadOnlyList<int> order,
        int freeCount,
        int vertexCount)
    {
        // With no load rows at all, every requested vertex gets a zero load.
        if (loads.Count == 0)
            return Enumerable.Repeat(Vector3d.Zero, freeCount).ToArray();
        if (loads.Count != vertexCount)
        {
            throw new ArgumentException(
                "Load vector rows must match vertex count.",
                nameof(loads));
        }

        // Each vertex sums its list of load vectors; (1,0,0) and (0,2,0) give (1,2,0).
        return order.Take(freeCount)
            .Select(originalIndex => loads[originalIndex].Aggregate(
                Vector3d.Zero, (sum, load) => sum + ToVector(load)))
            .ToArray();
    }

    private static void WriteBack(
        BarJointFrame problem,
        Ifdt_TopologyCache topology,
        SolverResult result)
    {
        WriteVertices(problem.V_all, topology.Order, result.Vertices);
        WriteForces(problem.EdgeFs, topology.ActiveEdgeIds, result.Forces);
        WriteEdgeLines(problem.EdgeLns, topology.ActiveEdgeIds, result.Edges);
        problem.UpdateFreeFixedFromVall();
    }

    private static void WriteVertices(
        IList<Rhino.Geometry.Point3d> target,
        IReadOnlyList<int> order,
        IReadOnlyList<Vector3d> vertices)
    {
        // Internal index i is written to original index order[i], so all three counts must agree.
        if (target.Count != vertices.Count || order.Count != vertices.Count)
            throw new ArgumentException("Vertex count changed; cannot write the IFDT result back.");
        for (int i = 0; i < vertices.Count; i++)
            target[order[i]] = ToRhinoPoint(vertices[i]);
    }

    private static void WriteForces(
        IList<double> target,
        IReadOnlyList<int> activeEdgeIds,
        IReadOnlyList<double> forces)
    {
        if (activeEdgeIds.Count != forces.Count)
            throw new ArgumentException("Active edge count does not match result force count.");
        // Forces of inactive edges are left as they were.
        for (int i = 0; i < activeEdgeIds.Count; i++)
            target[activeEdgeIds[i]] = forces[i];
    }

    private static void WriteEdgeLines(
        IList<Rhino.Geometry.Line> target,
        IReadOnlyList<int> activeEdgeIds,
        IReadOnlyList<EdgeLine> edges)
    {
        if (activeEdgeIds.Count != edges.Count)
            throw new ArgumentException("Active edge count does not match result edge count.");
        for (int i = 0; i < activeEdgeIds.Count; i++)
            target[activeEdgeIds[i]] = ToRhinoLine(edges[i]);
    }

    private static void ValidateOption(Ifdt_Solver_Option option)
    {
        if (option.MaxIter_Main < 1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(option.MaxIter_Main), 
                "MaxIter_Main must be positive.");
        }
        if (option.StepSize < 1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(option.StepSize), 
                "StepSize must be positive.");
        }
        if (!double.IsFinite(option.Activate_Tol) || option.Activate_Tol < 0d)
        {
            throw new ArgumentOutOfRangeException(
                nameof(option.Activate_Tol), 
                "Activate_Tol must be finite and non-negative.");
        }
        if (option.Eta is { } eta && (eta < 0d || eta > 1d))
        {
            throw new ArgumentOutOfRangeException(
                nameof(option.Eta), 
                "Eta must be in [0, 1] or null.");
        }
    }

    private static void ValidateSupports(
        IReadOnlyList<int> supports,
        int vertexCount)
    {
        // Duplicate or out-of-range support indices are rejected before the order arrays are
        // built.
        if (supports.Distinct().Count() != supports.Count
            || supports.Any(index => index < 0 || index >= vertexCount))
        {
            throw new ArgumentException(
                "Support indices must be unique and within the vertex range.");
        }
    }

    private static void ValidateEdgeStorage(
        BarJointFrame problem,
        IReadOnlyList<int> activeEdgeIds)
    {
        foreach (int edgeId in activeEdgeIds)
        {
            var edge = problem.Edges[edgeId];
            // Edge ids index EdgeFs and EdgeLns directly, so both lists must reach past every
            // active id.
            if (edgeId < 0
                || edgeId >= problem.EdgeFs.Count
                || edgeId >= problem.EdgeLns.Count)
            {
                throw new ArgumentException(
                    $"Edge {edgeId} has no aligned force or line entry.");
            }
            if (edge.A < 0
                || edge.A >= problem.V_all.Count
                || edge.B < 0
                || edge.B >= problem.V_all.Count)
            {
                throw new ArgumentException(
                    $"Edge {edgeId} has an endpoint outside the vertex range.");
            }
        }
    }

    private static Vector3d ToVector(Rhino.Geometry.Point3d point) =>
        new(point.X, point.Y, point.Z);

    private static Vector3d ToVector(Rhino.Geometry.Vector3d vector) =>
        new(vector.X, vector.Y, vector.Z);

    private static Rhino.Geometry.Point3d ToRhinoPoint(Vector3d point) =>
        new(point.X, point.Y, point.Z);

    private static Rhino.Geometry.Line ToRhinoLine(EdgeLine line) =>
        new(ToRhinoPoint(line.Start), ToRhinoPoint(line.End));
}
