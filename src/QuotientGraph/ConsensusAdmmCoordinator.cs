/*
 * Coordinates a consensus ADMM solve of one shared bar-joint frame that is split into several
 * cells, each stepped by its own local solver. The constructor checks the cells, solvers and
 * links, then records, for every vertex and edge that two or more cells hold, which cell holds it
 * and under which local index. Initialize seeds the consensus values from the target model and
 * sets the duals to zero before publishing proximal inputs to the solvers. Each Sweep steps every
 * solver, averages the shared values into consensus, updates the duals, scores scaled residuals
 * and republishes the inputs. Solve repeats sweeps until convergence or the sweep limit, writes
 * the results into the target and clears the solvers' inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FAF.DataStructure;
using QGraph_Instance;
using Rhino.Geometry;

namespace QuotientGraph;

public sealed class ConsensusAdmmCoordinator
{
    private readonly IReadOnlyList<BJF_Cell> _cells;
    private readonly IReadOnlyDictionary<BJF_Cell, IProblemSolver<BarJointFrame>> _solvers;
    private readonly BarJointFrame _target;
    /// <summary>
    /// Maps a global vertex id to every cell holding it, each with its local index; only ids held
    /// by at least two cells are kept, so a key here means the vertex is under consensus.
    /// </summary>
    private readonly Dictionary<int, List<Participant>> _vertices = new();
    private readonly Dictionary<int, List<Participant>> _edges = new();
    /// <summary>
    /// Consensus positions per shared global vertex; they are seeded from the target and then
    /// rewritten by each sweep's averaging.
    /// </summary>
    private readonly Dictionary<int, Point3d> _zPositions = new();
    private readonly Dictionary<int, double> _zForces = new();
    /// <summary>
    /// Scaled dual per cell and shared vertex; each sweep adds that cell's deviation from
    /// consensus, so any disagreement that persists keeps growing this term.
    /// </summary>
    private readonly Dictionary<(BJF_Cell Cell, int Global), Vector3d> _uPositions = new();
    private readonly Dictionary<(BJF_Cell Cell, int Global), double> _uForces = new();
    private readonly List<ConsensusAdmmResidual> _history = new();
    private readonly double _lengthScale;
    private readonly double _forceScale;
    private bool _initialized;
    /// <summary>
    /// Set by Solve after it empties the solvers' proximal inputs, so the next Sweep knows to
    /// publish them again before stepping.
    /// </summary>
    private bool _inputsCleared;

    public ConsensusAdmmCoordinator(
        IEnumerable<BJF_Cell> cells,
        IEnumerable<BJF_Link> links,
        IReadOnlyDictionary<BJF_Cell, IProblemSolver<BarJointFrame>> solvers,
        ConsensusAdmmOptions? options = null)
    {
        // Distinct collapses a cell passed twice into one entry, so no cell is stepped twice in a
        // sweep or counted twice in an average.
        _cells = (cells ?? throw new ArgumentNullException(nameof(cells))).Distinct().ToArray();
        BJF_Link[] linkArray = (links ?? throw new ArgumentNullException(nameof(links))).ToArray();
        _solvers = solvers ?? throw new ArgumentNullException(nameof(solvers));
        Options = options ?? new ConsensusAdmmOptions(1, 1, 1e-5, 1e-5, 1e-5, 1e-5, 100, 0, 0);
        Options.Validate();
        if (_cells.Count < 2)
            throw new ArgumentException("Consensus ADMM requires at least two cells.", nameof(cells));
        if (_cells.Any(cell => !_solvers.ContainsKey(cell)))
            throw new ArgumentException("Each cell must have exactly one local solver.", nameof(solvers));
        // Counts distinct solver instances by reference among the cells' solvers. Each solver is
        // bound to its cell in Initialize and stepped once per sweep, so one instance serving two
        // cells would be bound to both.
        if (_solvers.Where(pair => _cells.Contains(pair.Key)).Select(pair => pair.Value)
            .Distinct(ReferenceEqualityComparer.Instance).Count() != _cells.Count)
            throw new ArgumentException("A local solver instance cannot serve two cells in one sweep.",
                nameof(solvers));

        _target = _cells[0].Target;
        if (_cells.Any(cell => !ReferenceEquals(cell.Target, _target)))
            throw new ArgumentException("All cells must share one full target model.", nameof(cells));
        BuildParticipants(linkArray);
        // A non-positive option means no explicit scale was given, and the scale is then taken
        // from the target geometry instead.
        _lengthScale = Options.CharacteristicLength > 0
            ? Options.CharacteristicLength
            : CharacteristicLength(_target);
        _forceScale = Options.CharacteristicForce > 0
            ? Options.CharacteristicForce
            : CharacteristicForce(_target);
    }

    public ConsensusAdmmOptions Options { get; private set; }
    public IReadOnlyList<ConsensusAdmmResidual> History => _history;
    public ConsensusAdmmResidual? LastResidual => _history.Count == 0 ? null : _history[^1];

    public void Initialize()
    {
        // Repeated calls do nothing, so Sweep and PublishCurrent can call this each time without
        // resetting the consensus or the duals.
        if (_initialized) return;
        foreach ((int global, _) in _vertices)
            _zPositions[global] = new Point3d(_target.V_all[global]);
        foreach ((int global, _) in _edges)
            _zForces[global] = _target.EdgeFs[global];
        foreach ((int global, List<Participant> participants) in _vertices)
            foreach (Participant participant in participants)
                _uPositions[(participant.Cell, global)] = Vector3d.Zero;
        foreach ((int global, List<Participant> participants) in _edges)
            foreach (Participant participant in participants)
                _uForces[(participant.Cell, global)] = 0.0;
        // Solvers are bound and handed version-0 inputs before the cells cache and initialize, so
        // a cell starts out with its proximal targets already in place.
        foreach (BJF_Cell cell in _cells) _solvers[cell].Bind(cell);
        PublishInputs(0);
        foreach (BJF_Cell cell in _cells)
        {
            cell.Cache();
            cell.Initialize();
        }

        _initialized = true;
    }

    /// <summary>
    /// Performs one global ADMM sweep. Each cell contributes one local solve.
    /// The z blocks are connectivity averages; u blocks are scaled duals.
    /// </summary>
    public ConsensusAdmmResidual Sweep()
    {
        Initialize();
        // After a finished Solve cleared the proximal inputs, they are published again and the
        // caches that clearing dropped are rebuilt, so this sweep still pulls toward consensus.
        if (_inputsCleared)
        {
            PublishInputs(_history.Count);
            foreach (BJF_Cell cell in _cells) cell.Cache();
            _inputsCleared = false;
        }
        // Snapshots are needed because the z dictionaries are overwritten in place below, and the
        // dual residual compares the new consensus with these copies.
        Dictionary<int, Point3d> previousPositions = _zPositions.ToDictionary(
            pair => pair.Key, pair => pair.Value);
        Dictionary<int, double> previousForces = _zForces.ToDictionary(
            pair => pair.Key, pair => pair.Value);

        // All local solves run before any averaging, so every cell works from the inputs published
        // at the end of the previous sweep.
        foreach (BJF_Cell cell in _cells)
            _solvers[cell].Step(cell.CellProblem);

        // The new z is the mean of local value plus dual. Example: local x of 1.0 and 1.2 with
        // dual x of 0.1 and -0.1 gives (1.1 + 1.1) / 2 = 1.1.
        foreach ((int global, List<Participant> participants) in _vertices)
        {
            double x = 0.0, y = 0.0, z = 0.0;
            foreach (Participant participant in participants)
            {
                Point3d point = participant.Cell.CellProblem.V_all[participant.Local];
                Vector3d u = _uPositions[(participant.Cell, global)];
                x += point.X + u.X;
                y += point.Y + u.Y;
                z += point.Z + u.Z;
            }

            // Support projection keeps fixed coordinates at the target's original value, so
            // averaging never moves a restrained direction.
            _zPositions[global] = ProjectSupport(
                global,
                new Point3d(x / participants.Count, y / participants.Count, z / participants.Count));
        }

        foreach ((int global, List<Participant> participants) in _edges)
        {
            _zForces[global] = participants.Average(participant =>
                participant.Cell.CellProblem.EdgeFs[participant.Local]
                + _uForces[(participant.Cell, global)]);
        }

        double primalPosition = 0.0;
        double primalForce = 0.0;
        int positionCount = 0;
        int forceCount = 0;
        // Dual update u += x - z. In the example above the residuals are -0.1 and 0.1, so both
        // duals return to 0.0, and each participant adds one term to the primal sum.
        foreach ((int global, List<Participant> participants) in _vertices)
        {
            foreach (Participant participant in participants)
            {
                Vector3d r = participant.Cell.CellProblem.V_all[participant.Local] - _zPositions[global];
                _uPositions[(participant.Cell, global)] += r;
                primalPosition += r.SquareLength;
                positionCount++;
            }
        }

        foreach ((int global, List<Participant> participants) in _edges)
        {
            foreach (Participant participant in participants)
            {
                double r = participant.Cell.CellProblem.EdgeFs[participant.Local] - _zForces[global];
                _uForces[(participant.Cell, global)] += r;
                primalForce += r * r;
                forceCount++;
            }
        }

        // Each vertex's change in z is weighted by its participant count, so dividing by
        // positionCount gives the RMS change per participant, not per vertex.
        double dualPosition = _zPositions.Sum(
            pair => _vertices[pair.Key].Count * DistanceSquared(pair.Value, previousPositions[pair.Key]));
        double dualForce = _zForces.Sum(pair =>
        {
            double difference = pair.Value - previousForces[pair.Key];
            return _edges[pair.Key].Count * difference * difference;
        });

        // Residuals are divided by the characteristic length or force so that one tolerance can
        // serve models of any scale; the dual terms are also multiplied by the matching rho.
        double positionPrimal = Rms(primalPosition, positionCount) / _lengthScale;
        double forcePrimal = Rms(primalForce, forceCount) / _forceScale;
        double positionDual = Options.RhoPosition * Rms(dualPosition, positionCount) / _lengthScale;
        double forceDual = Options.RhoForce * Rms(dualForce, forceCount) / _forceScale;
        double equilibrium = EquilibriumResidual() / _forceScale;
        bool converged = IsConverged(
            Options,
            positionPrimal,
            forcePrimal,
            positionDual,
            forceDual,
            equilibrium);
        var result = new ConsensusAdmmResidual(
            _history.Count + 1,
            positionPrimal,
            forcePrimal,
            positionDual,
            forceDual,
            equilibrium,
            converged);
        _history.Add(result);
        // The version is the sweep number just recorded, so the inputs the next sweep reads carry
        // the number of sweeps already done.
        PublishInputs(result.Sweep);
        return result;
    }

    public ConsensusAdmmResidual Solve()
    {
        // With no history yet, one sweep is run first. An existing converged result stops the loop
        // at once, and a history already at MaxSweeps also runs no further sweep.
        ConsensusAdmmResidual result = LastResidual ?? Sweep();
        while (!result.Converged && result.Sweep < Options.MaxSweeps)
            result = Sweep();
        // The target is written before the inputs are cleared, and the flag makes the next Sweep
        // republish inputs and rebuild caches.
        PublishCurrent();
        foreach (IProblemSolver<BarJointFrame> solver in _solvers.Values)
            solver.SetProximalInput(SolverProximalInput.Empty);
        _inputsCleared = true;
        return result;
    }

    public void UpdateStoppingCriteria(
        double positionTolerance,
        double forceTolerance,
        double dualTolerance,
        double equilibriumTolerance,
        int maxSweeps)
    {
        // The with-expression copies the options with the new stopping values, and Options is
        // replaced only after the copy passes Validate.
        ConsensusAdmmOptions updated = Options with
        {
            PositionTolerance = positionTolerance,
            ForceTolerance = forceTolerance,
            DualTolerance = dualTolerance,
            EquilibriumTolerance = equilibriumTolerance,
            MaxSweeps = maxSweeps
        };
        updated.Validate();
        Options = updated;
        // The last result's Converged flag is recomputed under the new tolerances. Tightening them
        // can turn it false, and Solve will then sweep on from that result.
        if (_history.Count > 0)
        {
            ConsensusAdmmResidual last = _history[^1];
            _history[^1] = last with
            {
                Converged = IsConverged(
                    updated,
                    last.PositionPrimal,
                    last.ForcePrimal,
                    last.PositionDual,
                    last.ForceDual,
                    last.Equilibrium)
            };
        }
    }

    public void PublishCurrent()
    {
        Initialize();
        PublishResult();
    }

    /// <summary>
    /// For each global id named by a link, the participants are the cells whose global-to-local map
    /// contains it; ids held by one cell only are dropped.
    /// </summary>
    private void BuildParticipants(IReadOnlyList<BJF_Link> links)
    {
        if (links.Any(link => !_cells.Contains(link.A) || !_cells.Contains(link.B)))
            throw new ArgumentException("Every Link endpoint must belong to the coordinator Cell set.", nameof(links));
        // A global vertex may be internal to one cell at most, which PublishResult needs so that
        // one cell alone writes each internal value back.
        int[] internalVertices = _cells.SelectMany(cell => cell.V_int_glo).ToArray();
        if (internalVertices.Distinct().Count() != internalVertices.Length)
            throw new ArgumentException("A global vertex cannot be internal to more than one Cell.", nameof(links));
        var sharedEdges = links.SelectMany(link => link.E_link_glo).ToHashSet();
        var sharedVertices = links.SelectMany(
            link => link.E_link_Vf_glo.Concat(link.E_link_Vt_glo)).ToHashSet();

        foreach (int global in sharedVertices)
        {
            List<Participant> participants = _cells
                .Where(cell => cell.V_GloToLoc.ContainsKey(global))
                .Select(cell => new Participant(cell, cell.V_GloToLoc[global]))
                .ToList();
            if (participants.Count > 1) _vertices.Add(global, participants);
        }

        foreach (int global in sharedEdges)
        {
            List<Participant> participants = _cells
                .Where(cell => cell.E_GloToLoc.ContainsKey(global))
                .Select(cell => new Participant(cell, cell.E_GloToLoc[global]))
                .ToList();
            if (participants.Count > 1) _edges.Add(global, participants);
        }

        if (_vertices.Count == 0 && _edges.Count == 0)
            throw new ArgumentException("Links do not contain a shared vertex or edge.", nameof(links));
    }

    /// <summary>
    /// Each cell's proximal target at a shared local index is z - u for that cell. Ids the cell
    /// does not hold are skipped, and a missing dual counts as zero.
    /// </summary>
    private void PublishInputs(long version)
    {
        foreach (BJF_Cell cell in _cells)
        {
            var vertexPositions = new Dictionary<int, Point3d>();
            var edgeForces = new Dictionary<int, double>();
            foreach ((int global, List<Participant> participants) in _vertices)
            {
                Participant? participant = participants.FirstOrDefault(item => item.Cell == cell);
                if (participant is null) continue;
                Vector3d u = _uPositions.GetValueOrDefault((cell, global));
                vertexPositions[participant.Local] = _zPositions[global] - u;
            }

            foreach ((int global, List<Participant> participants) in _edges)
            {
                Participant? participant = participants.FirstOrDefault(item => item.Cell == cell);
                if (participant is null) continue;
                edgeForces[participant.Local] = _zForces[global]
                    - _uForces.GetValueOrDefault((cell, global));
            }

            _solvers[cell].SetProximalInput(new SolverProximalInput(
                version,
                Options.RhoPosition,
                Options.RhoForce,
                vertexPositions,
                edgeForces));
        }
    }

    private void PublishResult()
    {
        foreach (BJF_Cell cell in _cells)
        {
            // Internal values that are not under consensus are copied from the cell's local
            // problem, translating each global id through the cell's map.
            foreach (int local in cell.V_int_glo)
                if (!_zPositions.ContainsKey(local))
                    _target.V_all[local] = cell.CellProblem.V_all[cell.V_GloToLoc[local]];
            foreach (int local in cell.E_int_glo)
                if (!_zForces.ContainsKey(local))
                    _target.EdgeFs[local] = cell.CellProblem.EdgeFs[cell.E_GloToLoc[local]];
        }

        // Consensus values are written after the per-cell copies, so for shared ids they are the
        // values the target keeps.
        foreach ((int global, Point3d point) in _zPositions)
            _target.V_all[global] = point;
        foreach ((int global, double force) in _zForces)
            _target.EdgeFs[global] = force;
        // Edge lines are rebuilt from the endpoints now in V_all, so the geometry matches the
        // positions just written.
        foreach ((int index, Graph.Edge edge) in _target.Edges)
            _target.EdgeLns[index] = new Line(_target.V_all[edge.A], _target.V_all[edge.B]);
        _target.UpdateFreeFixedFromVall();
    }

    /// <summary>
    /// A flag array shorter than three entries leaves the missing directions free.
    /// </summary>
    private Point3d ProjectSupport(int global, Point3d value)
    {
        if (!_target.S_fixed.TryGetValue(global, out bool[]? fixedDirection)) return value;
        Point3d original = _target.V_all[global];
        return new Point3d(
            fixedDirection.Length > 0 && fixedDirection[0] ? original.X : value.X,
            fixedDirection.Length > 1 && fixedDirection[1] ? original.Y : value.Y,
            fixedDirection.Length > 2 && fixedDirection[2] ? original.Z : value.Z);
    }

    private double EquilibriumResidual()
    {
        double sumSquares = 0.0;
        int count = 0;
        foreach (BJF_Cell cell in _cells)
        {
            BarJointFrame frame = cell.CellProblem;
            // Each of the first V_free.Count vertices sums every incident edge force along the
            // unit direction toward its neighbour, plus its loads, and the RMS of these sums over
            // all cells is returned.
            for (int index = 0; index < frame.V_free.Count; index++)
            {
                Vector3d force = Vector3d.Zero;
                if (frame.Adj.TryGetValue(index, out Dictionary<int, HashSet<int>>? neighbors))
                {
                    foreach ((int neighbor, HashSet<int> edges) in neighbors)
                    {
                        Vector3d direction = frame.V_all[neighbor] - frame.V_all[index];
                        double length = direction.Length;
                        // Directions of near-zero length are left as they are rather than divided,
                        // so coincident vertices add almost nothing and give no division by zero.
                        if (length > 1e-12) direction /= length;
                        foreach (int edge in edges) force += direction * frame.EdgeFs[edge];
                    }
                }

                foreach (Vector3d load in frame.LoadVecs[index]) force += load;
                sumSquares += force.SquareLength;
                count++;
            }
        }

        return Rms(sumSquares, count);
    }

    private sealed record Participant(BJF_Cell Cell, int Local);

    /// <summary>
    /// The scale is the diagonal of the bounding box, floored at 1e-12. Example: vertices (0,0,0)
    /// and (3,4,0) give 5.
    /// </summary>
    private static double CharacteristicLength(BarJointFrame frame)
    {
        if (frame.V_all.Count < 2) return 1.0;
        double xMin = frame.V_all.Min(point => point.X);
        double xMax = frame.V_all.Max(point => point.X);
        double yMin = frame.V_all.Min(point => point.Y);
        double yMax = frame.V_all.Max(point => point.Y);
        double zMin = frame.V_all.Min(point => point.Z);
        double zMax = frame.V_all.Max(point => point.Z);
        return Math.Max(new Vector3d(xMax - xMin, yMax - yMin, zMax - zMin).Length, 1e-12);
    }

    /// <summary>
    /// The scale is the largest absolute edge force or load magnitude; it is 1.0 when there are
    /// none and is floored at 1e-12.
    /// </summary>
    private static double CharacteristicForce(BarJointFrame frame)
        => Math.Max(
            frame.EdgeFs.Select(Math.Abs).Concat(
                frame.LoadVecs.SelectMany(loads => loads).Select(load => load.Length)).DefaultIfEmpty(1.0).Max(),
            1e-12);

    /// <summary>
    /// An empty set scores zero, so a model with no shared edges reports zero force residuals.
    /// </summary>
    private static double Rms(double sumSquares, int count)
        => count == 0 ? 0.0 : Math.Sqrt(sumSquares / count);

    private static double DistanceSquared(Point3d left, Point3d right)
        => left.DistanceToSquared(right);

    private static bool IsConverged(
        ConsensusAdmmOptions options,
        double positionPrimal,
        double forcePrimal,
        double positionDual,
        double forceDual,
        double equilibrium)
    {
        // All five residuals must be within tolerance, and both dual residuals share one dual
        // tolerance.
        return positionPrimal <= options.PositionTolerance
            && forcePrimal <= options.ForceTolerance
            && positionDual <= options.DualTolerance
            && forceDual <= options.DualTolerance
            && equilibrium <= options.EquilibriumTolerance;
    }
}
