/*
 * Drives a synchronous Consensus ADMM solve over several cells that share one source model,
 * advancing one sweep per Grasshopper solution pass. Each SolveInstance validates the cell list
 * and decides between two paths. It rebuilds the coordinator when the model, partitions, rho
 * values or solvers are incompatible; otherwise it pushes new tolerances and solver options in
 * place. It then runs the pending command, or one sweep while running. Requests arriving through
 * ISolverController set _pendingCommand and _runEnabled and expire the solution. While running,
 * ScheduleNextSweep re-expires the component until convergence or MaxSweeps. Every rebuild starts
 * from a cloned baseline, so Reset returns to the state captured when inputs were bound.
 */
using System.Drawing;
using FAF.DataStructure;
using Grasshopper.Kernel;
using QGraph_Instance;
using QuotientGraph;

namespace FormAndForce_GH;

public sealed class ConsensusSolve : GH_Component, ISolverController
{
    /// <summary>
    /// Delay handed to ScheduleSolution between consecutive sweeps while running.
    /// </summary>
    private const int RunScheduleDelayMilliseconds = 1;

    private int _linkCount;
    /// <summary>
    /// Together with _sourceCell and _sourceRevision, identifies the bound model so
    /// SolverLifecycle.ModelChanged can detect when a rebuild is needed.
    /// </summary>
    private FAF_kernel.Model? _sourceModel;
    private Cell<BarJointFrame>? _sourceCell;
    private long _sourceRevision;
    /// <summary>
    /// Snapshot cloned at binding; each rebuild clones it again, so sweeps never touch it.
    /// </summary>
    private FAF_kernel.Model? _baselineModel;
    /// <summary>
    /// Clone the cells operate on; this is what output 0 publishes.
    /// </summary>
    private FAF_kernel.Model? _workingModel;
    private ConsensusAdmmCoordinator? _coordinator;
    private ConsensusAdmmOptions? _options;
    /// <summary>
    /// Set by RequestCommand and consumed once at the next SolveInstance.
    /// </summary>
    private SolverCommand _pendingCommand;
    /// <summary>
    /// When true, a solve with no pending command advances one sweep and schedules the next
    /// solution.
    /// </summary>
    private bool _runEnabled;
    /// <summary>
    /// Prevents stacking more than one scheduled solution at a time.
    /// </summary>
    private bool _solutionScheduled;
    /// <summary>
    /// Marks that the current coordinator has already been initialized or swept, so Preheat does
    /// not initialize it again.
    /// </summary>
    private bool _preheated;
    /// <summary>
    /// Index i of _partitions, _solvers and _cells all refer to the same cell.
    /// </summary>
    private readonly List<int[]> _partitions = [];
    private readonly List<IProblemSolver<BarJointFrame>> _solvers = [];
    private List<BJF_Cell> _cells = [];
    /// <summary>
    /// For each cell, sorted indices of the cells it shares a link with; used only for status text.
    /// </summary>
    private List<int[]> _cellNeighbors = [];
    /// <summary>
    /// Largest residual of the first sweep after a rebuild; NaN means no sweep yet. It is the
    /// denominator of the reduction ratio.
    /// </summary>
    private double _initialResidualMaximum = double.NaN;
    /// <summary>
    /// Label shown in brackets on every solver status line.
    /// </summary>
    private string _triggerState = "bound";

    public ConsensusSolve()
      : base(
          "Consensus ADMM",
          "ADMM",
          "Solve partitioned FAF cells with synchronous position and force consensus.",
          "FAF",
          FAF_kernel.Sys.CategoryName(FAF_kernel.Sys.Category.Solver)) => Status = SolverStatusSnapshot.Empty;

    internal SolverStatusSnapshot Status { get; private set; }

    public override void CreateAttributes()
        => m_attributes = new SolverAttributes(this, this);

    SolverStatusSnapshot ISolverController.Status => Status;
    void ISolverController.RequestReset() => RequestReset();
    void ISolverController.RequestPreheat() => RequestPreheat();
    void ISolverController.RequestRun() => RequestRun();
    void ISolverController.RequestPause() => RequestPause();

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddGenericParameter("ADMM Cells", "C", "Cell configurations sharing one source Model. Connect all ADMM Cell outputs as one list.", GH_ParamAccess.list);
        pManager.AddNumberParameter("Position Rho", "Rx", "Position proximal weight.", GH_ParamAccess.item, 1.0);
        pManager.AddNumberParameter("Force Rho", "Rn", "Force proximal weight.", GH_ParamAccess.item, 1.0);
        pManager.AddNumberParameter("Tolerance", "T", "Normalized ADMM and equilibrium tolerance.", GH_ParamAccess.item, 1e-5);
        pManager.AddIntegerParameter("Max Sweeps", "N", "Maximum synchronous ADMM sweeps.", GH_ParamAccess.item, 50);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddGenericParameter("Model", "M", "Model with the current consensus state.", GH_ParamAccess.item);
        pManager.AddTextParameter("Status", "Info", "Current ADMM state and normalized residuals.", GH_ParamAccess.item);
        pManager.AddGenericParameter("History", "H", "Consensus residual snapshot for each completed sweep.", GH_ParamAccess.list);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        List<ConsensusCellInput> cellDefinitions = [];
        double rhoPosition = 1.0;
        double rhoForce = 1.0;
        double tolerance = 1e-5;
        int maximumSweeps = 50;
        // A missing input drops all state and shows Faulted without a runtime message. Outputs are
        // still written, as null or empty.
        if (!DA.GetDataList(0, cellDefinitions) ||
            !DA.GetData(1, ref rhoPosition) ||
            !DA.GetData(2, ref rhoForce) ||
            !DA.GetData(3, ref tolerance) ||
            !DA.GetData(4, ref maximumSweeps))
        {
            ClearContext();
            StopWithError("All Consensus ADMM inputs are required.", reportRuntimeMessage: false);
            WriteOutputs(DA);
            return;
        }

        FAF_kernel.Model model;
        try
        {
            // Validate yields the model used for the whole solve; its ArgumentException clears all
            // state and is reported on the component.
            model = ConsensusCellInput.Validate(cellDefinitions);
        }
        catch (ArgumentException error)
        {
            ClearContext();
            StopWithError(error.Message, reportRuntimeMessage: true);
            WriteOutputs(DA);
            return;
        }

        try
        {
            // Vertex lists are copied to arrays so later comparisons use a snapshot rather than
            // the live input lists.
            List<int[]> partitions = [.. cellDefinitions.Select(input => input.Vertices.ToArray())];
            List<IProblemSolver<BarJointFrame>> solvers = [.. cellDefinitions.Select(input => input.Solver)];
            SolverLifecycle.ValidateSolvers(solvers, "Cell Solvers");
            // The single tolerance input fills all four tolerance slots: position, force, dual and
            // equilibrium.
            ConsensusAdmmOptions options = new(rhoPosition, rhoForce,
                tolerance, tolerance, tolerance, tolerance, maximumSweeps, 0.0, 0.0);
            options.Validate();

            // Rebuild when there is no coordinator, the model or its cell changed, any partition
            // differs, no options exist yet, or either rho changed. Only stopping criteria are
            // pushed in place below, so rho changes require a new coordinator.
            bool rebuild = _coordinator is null ||
                SolverLifecycle.ModelChanged(_sourceModel, _sourceCell, _sourceRevision, model, model.Cell) ||
                !SamePartitions(_partitions, partitions) ||
                _options is not { } previous ||
                previous.RhoPosition != options.RhoPosition ||
                previous.RhoForce != options.RhoForce;

            bool solverOptionsUpdated = false;
            // With compatible inputs, changed solver instances are reconciled; an incompatible
            // solver or a changed count still forces a rebuild.
            if (!rebuild)
                rebuild = ReconcileSolvers(solvers, out solverOptionsUpdated);

            // Rho equality was already checked, so any remaining difference lies in the stopping
            // settings, which the coordinator accepts without losing ADMM state.
            bool stoppingOptionsUpdated = !rebuild && !Equals(_options, options);
            if (stoppingOptionsUpdated)
            {
                _coordinator!.UpdateStoppingCriteria(
                    options.PositionTolerance, options.ForceTolerance,
                    options.DualTolerance, options.EquilibriumTolerance, options.MaxSweeps);
                _options = options;
            }

            // A rebuild discards ADMM state and stops running; the other branch only refreshes the
            // message and keeps the current run state.
            if (rebuild)
                CaptureInputsAndBuild(model, partitions, solvers, options);
            else if (solverOptionsUpdated || stoppingOptionsUpdated)
            {
                if (solverOptionsUpdated)
                    _triggerState = "option updated";
                UpdateStatus(Status.State,
                    "Solver or stopping options updated; ADMM state and topology caches were preserved.");
            }

            // The command is cleared before it executes, so it fires only once even if it throws.
            SolverCommand command = _pendingCommand;
            _pendingCommand = SolverCommand.None;
            switch (command)
            {
                case SolverCommand.Reset:
                    RebuildFromBaseline("Reset complete; Cell and ADMM state rebuilt.");
                    break;
                case SolverCommand.Preheat:
                    Preheat();
                    break;
                case SolverCommand.Run:
                    RunOneSweep();
                    break;
                case SolverCommand.Pause:
                    Pause();
                    break;
                // With no command, a running component advances one sweep per solution; the
                // scheduled re-expiry lands here.
                default:
                    if (_runEnabled)
                        RunOneSweep();
                    break;
            }
        }
        catch (Exception error)
        {
            StopWithError(error.Message, reportRuntimeMessage: true);
        }

        WriteOutputs(DA);
        // Scheduling continues only while Running; RunOneSweep switches to Completed at
        // convergence or at the sweep limit, which ends the loop.
        if (_runEnabled && Status.State is SolverRunState.Running)
            ScheduleNextSweep();
    }

    /// <summary>
    /// Run is the only request that enables continuous running; the other three stop it before
    /// their command executes.
    /// </summary>
    internal void RequestReset() => RequestCommand(SolverCommand.Reset, enableRun: false);
    internal void RequestPreheat() => RequestCommand(SolverCommand.Preheat, enableRun: false);
    internal void RequestRun() => RequestCommand(SolverCommand.Run, enableRun: true);
    internal void RequestPause() => RequestCommand(SolverCommand.Pause, enableRun: false);

    /// <summary>
    /// Stops the loop and unbinds solvers when the component leaves the document; a callback
    /// already scheduled then sees _runEnabled false and does nothing.
    /// </summary>
    public override void RemovedFromDocument(GH_Document document)
    {
        _runEnabled = false;
        _solutionScheduled = false;
        DetachSolvers();
        base.RemovedFromDocument(document);
    }

    private void CaptureInputsAndBuild(
        FAF_kernel.Model model,
        IReadOnlyList<int[]> partitions, IReadOnlyList<IProblemSolver<BarJointFrame>> solvers, ConsensusAdmmOptions options)
    {
        // Unbinds the old cells while _solvers still holds the matching solver instances.
        DetachSolvers();
        _runEnabled = false;
        _sourceModel = model;
        _sourceCell = model.Cell;
        _sourceRevision = model.Revision;
        _partitions.Clear();
        _partitions.AddRange(partitions.Select(partition => partition.ToArray()));
        _solvers.Clear();
        _solvers.AddRange(solvers);
        _options = options;
        _baselineModel = model.CloneForSolve();
        RebuildFromBaseline("Inputs bound; press Preheat or Run.");
    }

    /// <summary>
    /// Recreates the working model from the baseline and builds one BJF_Cell per partition, named
    /// Cell 1, Cell 2 and so on. It adds a link for each cell pair with shared link edges. For
    /// example, with three cells where only 1–2 and 2–3 share edges, there are two links and the
    /// neighbors are [[1],[0,2],[1]]. Solver i is paired with cell i, so _solvers needs at least as
    /// many entries as _partitions.
    /// </summary>
    private void RebuildFromBaseline(string message)
    {
        // A Reset before any successful binding throws here; SolveInstance turns that into
        // Faulted.
        if (_baselineModel is null || _options is null)
            throw new InvalidOperationException("Cannot reset before valid inputs are supplied.");

        // The current cells are about to be replaced, so their solver bindings are released first.
        DetachSolvers();
        _workingModel = _baselineModel.CloneForSolve();
        BarJointFrame frame = _workingModel.Frame;
        _cells = [.. _partitions.Select((vertices, index) => new BJF_Cell(frame, vertices, $"Cell {index + 1}"))];
        List<BJF_Link> links = [];
        HashSet<int>[] neighbors = [.. _cells.Select(_ => new HashSet<int>())];
        for (int first = 0; first < _cells.Count; first++)
        {
            for (int second = first + 1; second < _cells.Count; second++)
            {
                BJF_Link link = new(_cells[first], _cells[second]);
                if (link.E_link_glo.Count == 0)
                    continue;
                links.Add(link);
                neighbors[first].Add(second);
                neighbors[second].Add(first);
            }
        }
        _cellNeighbors = [.. neighbors.Select(neighbor => neighbor.OrderBy(index => index).ToArray())];
        _linkCount = links.Count;
        Dictionary<BJF_Cell, IProblemSolver<BarJointFrame>> solvers = _cells.Select((cell, index) => (cell, _solvers[index])).ToDictionary(pair => pair.cell, pair => pair.Item2);
        _coordinator = new ConsensusAdmmCoordinator(_cells, links, solvers, _options);
        // A new coordinator needs Initialize again, and its first sweep sets a new ratio baseline.
        _preheated = false;
        _initialResidualMaximum = double.NaN;
        _triggerState = "bound";
        UpdateStatus(SolverRunState.Ready, message);
    }

    private void Preheat()
    {
        ConsensusAdmmCoordinator coordinator = RequireCoordinator();
        // Initialize runs once per coordinator; a repeated Preheat only reasserts the status.
        // Publishing and committing make the working model reflect the initialized state.
        if (!_preheated)
        {
            coordinator.Initialize();
            coordinator.PublishCurrent();
            RequireWorkingModel().CommitCellProblemChange();
            _preheated = true;
        }

        _runEnabled = false;
        _triggerState = "triggered";
        UpdateStatus(SolverRunState.Preheated, "Preheat complete; Cell solver caches are ready.");
    }

    private void RunOneSweep()
    {
        ConsensusAdmmCoordinator coordinator = RequireCoordinator();
        ConsensusAdmmResidual? last = coordinator.LastResidual;
        // No sweep runs once the last residual converged or reached MaxSweeps. For example, with
        // MaxSweeps 50 and last.Sweep 50, Run reports Completed instead of running a 51st sweep.
        if (last?.Converged == true || last?.Sweep >= coordinator.Options.MaxSweeps)
        {
            _runEnabled = false;
            _triggerState = last!.Converged ? "converged" : "limit";
            UpdateStatus(SolverRunState.Completed, CompletionMessage(last));
            return;
        }

        ConsensusAdmmResidual residual = coordinator.Sweep();
        // Each sweep publishes into the working model and commits, so output 0 shows the current
        // consensus state.
        coordinator.PublishCurrent();
        RequireWorkingModel().CommitCellProblemChange();
        // After a sweep, a later Preheat must not call Initialize over progressed state.
        _preheated = true;
        double currentMaximum = MaximumResidual(residual);
        // The first finite maximum becomes the baseline for the reduction ratio.
        if (!double.IsFinite(_initialResidualMaximum))
            _initialResidualMaximum = currentMaximum;
        bool complete = residual.Converged ||
            residual.Sweep >= coordinator.Options.MaxSweeps;
        _runEnabled = !complete;
        _triggerState = residual.Converged ? "converged" : complete ? "limit" : "run";
        UpdateStatus(
            complete ? SolverRunState.Completed : SolverRunState.Running,
            complete ? CompletionMessage(residual) : "One consensus Sweep completed; scheduling the next Sweep.");
    }

    private void Pause()
    {
        _runEnabled = false;
        // Without a coordinator there is nothing to preserve, so the state is Idle rather than
        // Paused.
        _triggerState = _coordinator is null ? "bound" : "wait";
        UpdateStatus(
            _coordinator is null ? SolverRunState.Idle : SolverRunState.Paused,
            _coordinator is null ? "Paused; waiting for valid inputs." : "Paused; ADMM variables, Cell state, and solver caches are preserved.");
    }

    /// <summary>
    /// Returns true when a rebuild is needed. The same instance is skipped, and a different
    /// instance has its options copied into the existing solver, keeping its bindings and caches. A
    /// count change or an Incompatible result forces a rebuild; optionsUpdated becomes true if any
    /// copy reported Updated.
    /// </summary>
    private bool ReconcileSolvers(IReadOnlyList<IProblemSolver<BarJointFrame>> incoming, out bool optionsUpdated)
    {
        optionsUpdated = false;
        if (incoming.Count != _solvers.Count)
            return true;
        for (int index = 0; index < incoming.Count; index++)
        {
            if (ReferenceEquals(_solvers[index], incoming[index]))
                continue;
            SolverOptionUpdateResult result = _solvers[index].TryUpdateOptionsFrom(incoming[index]);
            if (result == SolverOptionUpdateResult.Incompatible)
                return true;
            optionsUpdated |= result == SolverOptionUpdateResult.Updated;
        }
        return false;
    }

    private void RequestCommand(SolverCommand command, bool enableRun)
    {
        _runEnabled = enableRun;
        _pendingCommand = command;
        // Recompute starts a new solution, in which SolveInstance consumes the pending command.
        ExpireSolution(recompute: true);
    }

    /// <summary>
    /// Grasshopper runs the callback just before the scheduled solution, and ExpireSolution(false)
    /// only marks this component expired so that solution recomputes it. The callback checks the
    /// document again in case the component moved or stopped meanwhile.
    /// </summary>
    private void ScheduleNextSweep()
    {
        GH_Document? document = OnPingDocument();
        if (document is null || _solutionScheduled)
            return;
        _solutionScheduled = true;
        document.ScheduleSolution(RunScheduleDelayMilliseconds, scheduledDocument =>
        {
            _solutionScheduled = false;
            if (_runEnabled && ReferenceEquals(OnPingDocument(), scheduledDocument))
                ExpireSolution(recompute: false);
        });
    }

    private void StopWithError(string message, bool reportRuntimeMessage)
    {
        _runEnabled = false;
        // Clearing the pending command keeps a faulted component from replaying it on the next
        // solve.
        _pendingCommand = SolverCommand.None;
        if (reportRuntimeMessage)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, message);
        UpdateStatus(SolverRunState.Faulted, message);
    }

    private void ClearContext()
    {
        // Detaching first matters because it needs _cells and _solvers to still hold matching
        // pairs.
        DetachSolvers();
        _runEnabled = false;
        _sourceModel = null;
        _sourceCell = null;
        _sourceRevision = 0;
        _baselineModel = null;
        _workingModel = null;
        _coordinator = null;
        _options = null;
        _partitions.Clear();
        _solvers.Clear();
        _cells.Clear();
        _cellNeighbors.Clear();
        _linkCount = 0;
        _preheated = false;
        _initialResidualMaximum = double.NaN;
        _triggerState = "bound";
    }

    private void DetachSolvers()
    {
        // Only indices present in both lists are unbound, pairing solver i with cell i.
        int count = Math.Min(_cells.Count, _solvers.Count);
        for (int index = 0; index < count; index++)
            _solvers[index].Unbind(_cells[index]);
    }

    private ConsensusAdmmCoordinator RequireCoordinator() => _coordinator ?? throw new InvalidOperationException("Valid inputs are required before this operation.");
    private FAF_kernel.Model RequireWorkingModel() => _workingModel ?? throw new InvalidOperationException("Valid inputs are required before this operation.");

    /// <summary>
    /// Rebuilds the status snapshot from the coordinator's last residual. Layout is invalidated
    /// only when the number of SolverTriggers changes, so ordinary updates only redraw text.
    /// </summary>
    private void UpdateStatus(SolverRunState state, string message)
    {
        int previousTriggerCount = Status.SolverTriggers.Count;
        ConsensusAdmmResidual? residual = _coordinator?.LastResidual;
        SolverIterState residualState = ToStatusResidual(residual);
        string primal = residual is null
            ? "primal x/n -- / --"
            : $"primal x/n {residual.PositionPrimal:G4} / {residual.ForcePrimal:G4}";
        string dual = residual is null
            ? "dual x/n -- / --"
            : $"dual x/n {residual.PositionDual:G4} / {residual.ForceDual:G4}";
        string equilibrium = residual is null
            ? "equilibrium --"
            : $"equilibrium {residual.Equilibrium:G4}";
        // The ratio shows -- until a first sweep has set a finite baseline.
        string ratio = residual is null || !double.IsFinite(_initialResidualMaximum)
            ? "--"
            : residualState.R_reductionRate.ToString("G4");
        // For example: cells 3   links 2   sweep 4/50   ratio 0.01.
        string statistics = $"cells {_cells.Count}   links {_linkCount}   sweep {residual?.Sweep ?? 0}/{_options?.MaxSweeps ?? 0}   ratio {ratio}";
        Status = new SolverStatusSnapshot(
            state, residual?.Sweep ?? 0, 0, _solvers.Count, residualState, DescribeSolvers(), message,
            primal, dual, equilibrium, statistics);
        if (Status.SolverTriggers.Count != previousTriggerCount &&
            m_attributes is SolverAttributes attributes)
            attributes.InvalidateStatusLayout();
    }

    /// <summary>
    /// Aggregates the five residuals into a maximum, a root mean square over five, a plain sum and
    /// a reduction of current maximum over baseline maximum. For example, 0.3, 0.1, 0.2, 0.05 and
    /// 0.15 give a maximum of 0.3 and a sum of 0.8; with a baseline of 3.0 the reduction is 0.1.
    /// </summary>
    private SolverIterState ToStatusResidual(ConsensusAdmmResidual? residual)
    {
        if (residual is null)
            return SolverIterState.Empty;
        double maximum = MaximumResidual(residual);
        double sum = residual.PositionPrimal + residual.ForcePrimal + residual.PositionDual + residual.ForceDual + residual.Equilibrium;
        double squareSum = residual.PositionPrimal * residual.PositionPrimal + residual.ForcePrimal * residual.ForcePrimal +
            residual.PositionDual * residual.PositionDual + residual.ForceDual * residual.ForceDual + residual.Equilibrium * residual.Equilibrium;
        double rootMeanSquare = Math.Sqrt(squareSum / 5.0);
        // A zero or NaN baseline fails the test, so the reduction becomes infinity if the current
        // maximum is positive and 0 otherwise.
        double reduction = _initialResidualMaximum > 0.0
            ? maximum / _initialResidualMaximum
            : maximum > 0.0 ? double.PositiveInfinity : 0.0;
        return new SolverIterState(residual.Sweep, maximum, rootMeanSquare, sum, reduction);
    }

    /// <summary>
    /// Lazily yields one line per solver with 1-based labels, such as "C2  Step  [run]  TypeName  |
    /// links C1,C3"; cells without links show "none".
    /// </summary>
    private IEnumerable<string> DescribeSolvers()
    {
        for (int index = 0; index < _solvers.Count; index++)
        {
            string neighbors = index < _cellNeighbors.Count && _cellNeighbors[index].Length > 0
                ? string.Join(",", _cellNeighbors[index].Select(neighbor => $"C{neighbor + 1}"))
                : "none";
            yield return $"C{index + 1}  Step  [{_triggerState}]  {_solvers[index].GetType().Name}  | links {neighbors}";
        }
    }

    private void WriteOutputs(IGH_DataAccess DA)
    {
        // Written on every path, so after an error the model may be null and the history empty.
        DA.SetData(0, _workingModel);
        DA.SetData(1, Status.ToString());
        DA.SetDataList(2, _coordinator?.History ?? []);
    }

    /// <summary>
    /// Order-sensitive in both cell order and vertex order, so [1,2] versus [2,1] counts as changed
    /// and forces a rebuild.
    /// </summary>
    private static bool SamePartitions(IReadOnlyList<int[]> left, IReadOnlyList<int[]> right)
        => left.Count == right.Count && left.Select((partition, index) =>
            partition.SequenceEqual(right[index])).All(equal => equal);

    /// <summary>
    /// Largest of the five normalized residuals; it drives the ratio baseline and the reduction.
    /// </summary>
    private static double MaximumResidual(ConsensusAdmmResidual residual)
        => Math.Max(Math.Max(residual.PositionPrimal, residual.ForcePrimal),
            Math.Max(Math.Max(residual.PositionDual, residual.ForceDual), residual.Equilibrium));

    private static string CompletionMessage(ConsensusAdmmResidual residual)
        => residual.Converged ? "Consensus ADMM converged." : "Maximum Sweeps reached without convergence; Reset or adjust solver settings.";

    public override Guid ComponentGuid => new("2AD7DD24-C126-442B-A00B-72E542D63F69");
    protected override Bitmap Icon => FAFIcons.Get(8);
    public override GH_Exposure Exposure => GH_Exposure.secondary;
}
