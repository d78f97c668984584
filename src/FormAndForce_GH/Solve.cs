/*
 * Drives a Grasshopper component that solves a private clone of an input FAF Model step by step
 * with two solver lists: Initial solvers run once on Preheat, and Iterative solvers are stepped on
 * each Run iteration. Each SolveInstance first matches incoming solver objects to the ones already
 * held. It rebuilds from a cloned baseline when the source Model, Cell or revision changes. It
 * then executes one pending command (Reset, Preheat, Run or Pause) queued through
 * ISolverController. While Run stays enabled and the state is Running, the component schedules
 * another document solution, so iterations advance one per solution. Index-aligned trigger-state
 * lists, the iteration count and a residual log are shared across these calls and copied into an
 * immutable SolverStatusSnapshot for display and output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EigenCore;
using FAF.DataStructure;
using FAF_kernel;
using Grasshopper.Kernel;
using QuotientGraph;

namespace FormAndForce_GH
{
    /// <summary>
    /// Keeps the solve state between Grasshopper solutions, so Run can continue one iteration per
    /// solution without starting again from the input.
    /// </summary>
    public sealed class Solve : GH_Component, ISolverController
    {
        /// <summary>
        /// Delay in milliseconds passed to ScheduleSolution when the next Run iteration is queued.
        /// </summary>
        private const int RunScheduleDelayMilliseconds = 1;

        /// <summary>
        /// Identity of the last accepted input. ModelChanged compares the Model reference, its Cell
        /// reference and its Revision together to decide whether to rebuild.
        /// </summary>
        private Model _sourceModel;
        private Cell<BarJointFrame> _sourceCell;
        private long _sourceRevision;
        /// <summary>
        /// Clone of the input that is never solved on. Every Reset or rebuild clones it again, so
        /// the solvers write only into the working clone.
        /// </summary>
        private Model _baselineModel;
        /// <summary>
        /// Clone the solvers mutate. Its Cell carries the current mechanics, and it is what the
        /// Model output returns.
        /// </summary>
        private Model _workingModel;
        /// <summary>
        /// One-shot command set by a request and read and cleared at the command step of the next
        /// SolveInstance.
        /// </summary>
        private SolverCommand _pendingCommand;
        /// <summary>
        /// True while Run should keep iterating. Both the default command branch and the scheduled
        /// callback check it.
        /// </summary>
        private bool _runEnabled;
        /// <summary>
        /// Stops more than one scheduled solution being queued at a time. It is cleared when the
        /// callback fires or when the component is removed.
        /// </summary>
        private bool _solutionScheduled;
        private int _iteration;
        /// <summary>
        /// Each solver list is index-aligned with its trigger-state list. DescribeSolverTriggers,
        /// Preheat and RunOneIteration index both with the same i, so the two must keep the same
        /// length.
        /// </summary>
        private readonly List<IProblemSolver<BarJointFrame>> _initialSolvers = new();
        private readonly List<IProblemSolver<BarJointFrame>> _iterativeSolvers = new();
        private readonly List<string> _initialTriggerStates = new();
        private readonly List<string> _iterativeTriggerStates = new();
        /// <summary>
        /// Residual sum recorded by the last ResetIterState, or NaN when no Model is held.
        /// RefreshIterState passes it as the reference for later iterations.
        /// </summary>
        private double _initialResidualSum = double.NaN;
        /// <summary>
        /// Values for the Residual Log output. The first entry is the baseline, and one entry is
        /// appended per iteration that stepped at least one solver.
        /// </summary>
        private readonly List<double> _residualLog = new();

        /// <summary>
        /// Replaced by a new snapshot on every UpdateStatus call. The attributes read it through
        /// ISolverController, and it is written to the Status output.
        /// </summary>
        internal SolverStatusSnapshot Status { get; private set; }

        public Solve()
            : base("Solver", "Solve", "Update the analysis Cell owned by a FAF Model using Initial and Iterative solvers.", "FAF", Sys.CategoryName(Sys.Category.Solver))
        {
            // Starts Idle with no trigger lines, so the attributes have something to draw before
            // the first solution.
            Status = SolverStatusSnapshot.Empty;
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Only the Model is required; a missing or invalid one clears all held state.
            pManager.AddGenericParameter("Model", "M", "Validated FAF Model containing the initial geometry and mechanical state.", GH_ParamAccess.item);
            pManager.AddGenericParameter("Initial", "I", "Optional IProblemSolver<BarJointFrame> list called by Preheat via Initialize().", GH_ParamAccess.list);
            pManager.AddGenericParameter(
                "Iterative",
                "S",
                "Optional IProblemSolver<BarJointFrame> list. Each solver evaluates activation from one shared residual snapshot, then active solvers run Step() in order.",
                GH_ParamAccess.list);
            // Indexes 1 and 2 are the Initial and Iterative lists registered above. Empty lists
            // are accepted, but Run then stops with a warning when no Iterative solver exists.
            pManager[1].Optional = true;
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Outputs are written on every path, including errors. Downstream components get the
            // working Model (null after ClearContext), the status text and the residual log.
            pManager.AddGenericParameter("Model", "M", "Updated FAF Model. Current mechanics are stored only in Model.Cell.CellProblem.", GH_ParamAccess.item);
            pManager.AddTextParameter("Status", "Info", "Current controller state, iteration count, and free-node residual summary.", GH_ParamAccess.item);
            pManager.AddNumberParameter(
                "Residual Log",
                "Rlog",
                "Free-node residual force sum history initialized by Reset/Preheat and appended after each iteration.",
                GH_ParamAccess.list);
        }

        public override void CreateAttributes()
        {
            // The attributes receive this component, which also implements ISolverController
            // through the explicit members below. That is how button presses reach the four
            // request methods.
            m_attributes = new SolverAttributes(this, this);
        }

        /// <summary>
        /// These explicit interface members forward to the internal methods, so the controller
        /// surface is only the status and the four requests.
        /// </summary>
        SolverStatusSnapshot ISolverController.Status => Status;
        void ISolverController.RequestReset() => RequestReset();
        void ISolverController.RequestPreheat() => RequestPreheat();
        void ISolverController.RequestRun() => RequestRun();
        void ISolverController.RequestPause() => RequestPause();

        /// <summary>
        /// Runs once per solution in this order: validate the input, reconcile the solvers, rebuild
        /// or patch state, run at most one command or one Run iteration, write the outputs, then
        /// possibly schedule the next solution.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Model inputModel = null;
            if (!DA.GetData(0, ref inputModel) || inputModel == null)
            {
                // All held state is dropped first, so a later valid Model counts as new and the
                // solvers bound to the old Cell are unbound.
                ClearContext();
                StopWithError("A FAF Model input is required.", reportRuntimeMessage: false);
                WriteOutputs(DA);
                return;
            }

            // A Model is usable only when it reports valid and has both a Cell and a Frame. Its
            // own errors are forwarded to the component before the Faulted status is set.
            if (!(inputModel.IsValid && inputModel.Cell is not null) || inputModel.Frame == null)
            {
                ClearContext();
                inputModel.ReportErrorsTo(this);
                StopWithError("The input Model is not valid.", reportRuntimeMessage: false);
                WriteOutputs(DA);
                return;
            }

            var initial = new List<IProblemSolver<BarJointFrame>>();
            var iterative = new List<IProblemSolver<BarJointFrame>>();
            // The GetDataList results are ignored; since both inputs are optional, a missing list
            // leaves these empty.
            DA.GetDataList(1, initial);
            DA.GetDataList(2, iterative);

            try
            {
                // If validation throws, the catch below faults the component before any held
                // solver list is changed.
                SolverLifecycle.ValidateSolvers(initial, "Initial");
                SolverLifecycle.ValidateSolvers(iterative, "Iterative");

                // One list serves both groups. A new object already matched to a held solver in
                // the Initial list then resolves to that same held solver if it also appears in
                // the Iterative list.
                var allOptionUpdates = new List<KeyValuePair<IProblemSolver<BarJointFrame>, IProblemSolver<BarJointFrame>>>();
                var allStructuralSolvers = new List<IProblemSolver<BarJointFrame>>();
                bool initialOptionsUpdated;
                bool initialStructureChanged;
                // Reconciliation rewrites initial and iterative in place with the retained
                // instances. CaptureInputsAndBuild then copies these rewritten lists, so reused
                // solvers survive even a Model change.
                ReconcileSolverGroup(
                    _initialSolvers,
                    initial,
                    _initialTriggerStates,
                    allOptionUpdates,
                    allStructuralSolvers,
                    out initialOptionsUpdated,
                    out initialStructureChanged);
                bool iterativeOptionsUpdated;
                bool iterativeStructureChanged;
                ReconcileSolverGroup(
                    _iterativeSolvers,
                    iterative,
                    _iterativeTriggerStates,
                    allOptionUpdates,
                    allStructuralSolvers,
                    out iterativeOptionsUpdated,
                    out iterativeStructureChanged);

                bool modelChanged = SolverLifecycle.ModelChanged(
                    _sourceModel, _sourceCell, _sourceRevision, inputModel, inputModel.Cell);

                if (modelChanged)
                {
                    // Solvers are unbound from the old working Cell before it is replaced by a
                    // fresh clone.
                    DetachAllSolvers(_workingModel?.Cell);
                    CaptureInputsAndBuild(inputModel, initial, iterative);
                }
                else if (initialStructureChanged || iterativeStructureChanged)
                {
                    // Only the solvers recorded as new during reconciliation go in the second
                    // argument. RebuildFromBaseline, by contrast, passes every solver for both
                    // arguments.
                    SolverLifecycle.SynchronizeAndCache(RequireCell(), _initialSolvers.Concat(_iterativeSolvers), allStructuralSolvers);
                    HandleSolverChanges(
                        initialOptionsUpdated,
                        iterativeOptionsUpdated,
                        initialStructureChanged,
                        iterativeStructureChanged);
                }
                else if (initialOptionsUpdated || iterativeOptionsUpdated)
                {
                    // An options-only change keeps the current Cell and its bindings.
                    // HandleSolverChanges then resets Iterative trigger states only if that group
                    // changed, and updates the message.
                    HandleSolverChanges(
                        initialOptionsUpdated,
                        iterativeOptionsUpdated,
                        initialStructureChanged: false,
                        iterativeStructureChanged: false);
                }

                // The command is read and cleared before it runs, so a command that throws is not
                // repeated on the next solution.
                SolverCommand command = _pendingCommand;
                _pendingCommand = SolverCommand.None;

                switch (command)
                {
                    case SolverCommand.Reset:
                        RebuildFromBaseline("Reset complete; solvers rebound and caches rebuilt.");
                        break;
                    case SolverCommand.Preheat:
                        Preheat();
                        break;
                    case SolverCommand.Run:
                        RunOneIteration();
                        break;
                    case SolverCommand.Pause:
                        Pause();
                        break;
                    default:
                        // With no command pending, an enabled Run advances one iteration per
                        // solution; this branch is how scheduled solutions continue the loop.
                        if (_runEnabled)
                            RunOneIteration();
                        break;
                }
            }
            catch (Exception exception)
            {
                // Any exception, including from validation or the Require helpers, sets Faulted
                // and stops Run. The outputs are still written below.
                StopWithError(exception.Message, reportRuntimeMessage: true);
            }

            WriteOutputs(DA);

            // In Completed, Paused, Faulted or Ready states no further solution is scheduled,
            // which ends the loop.
            if (_runEnabled && Status.State == SolverRunState.Running)
                ScheduleNextIteration();
        }


        /// <summary>
        /// Only Run leaves _runEnabled set. The other requests stop iterating at once, before their
        /// command is processed.
        /// </summary>
        internal void RequestReset() => RequestCommand(SolverCommand.Reset, enableRun: false);
        internal void RequestPreheat() => RequestCommand(SolverCommand.Preheat, enableRun: false);
        internal void RequestRun() => RequestCommand(SolverCommand.Run, enableRun: true);
        internal void RequestPause() => RequestCommand(SolverCommand.Pause, enableRun: false);

        /// <summary>
        /// Stops the loop, clears the schedule guard and unbinds the solvers from the working Cell
        /// when the component leaves the document.
        /// </summary>
        public override void RemovedFromDocument(GH_Document document)
        {
            _runEnabled = false;
            _solutionScheduled = false;
            DetachAllSolvers(_workingModel?.Cell);
            base.RemovedFromDocument(document);
        }

        private void CaptureInputsAndBuild(
            Model model,
            IList<IProblemSolver<BarJointFrame>> initial,
            IList<IProblemSolver<BarJointFrame>> iterative)
        {
            // A new input stops any run and records the identity that ModelChanged checks next
            // time.
            _runEnabled = false;
            _sourceModel = model;
            _sourceCell = model.Cell;
            _sourceRevision = model.Revision;

            _initialSolvers.Clear();
            _initialSolvers.AddRange(initial);
            _iterativeSolvers.Clear();
            _iterativeSolvers.AddRange(iterative);

            // The baseline is cloned once here, so every later Reset restores the state captured
            // at this point rather than the working clone.
            _baselineModel = model.CloneForSolve();
            RebuildFromBaseline("Inputs bound; solver caches ready.");
        }

        /// <summary>
        ///     Rebuild duplicates the original Model and restores the original FAF initial state.
        /// </summary>
        private void RebuildFromBaseline(string message)
        {
            // With no baseline this throws, and SolveInstance turns the exception into a Faulted
            // status.
            if (_baselineModel == null)
                throw new InvalidOperationException("Cannot reset before a valid Model has been supplied.");

            _workingModel = _baselineModel.CloneForSolve();
            Cell<BarJointFrame> cell = RequireCell();
            IEnumerable<IProblemSolver<BarJointFrame>> allSolvers = _initialSolvers.Concat(_iterativeSolvers);
            // Every solver is both synchronized and cached here, because the Cell is a new clone.
            SolverLifecycle.SynchronizeAndCache(cell, allSolvers, allSolvers);
            ResetTriggerStates();
            _iteration = 0;
            // The iteration count is zeroed first, so the baseline state computed here is tagged
            // as iteration 0.
            ResetIterState(cell);
            _runEnabled = false;
            UpdateStatus(SolverRunState.Ready, message);
        }

        /// <summary>
        /// Handles solver changes when the Model itself is unchanged. Only Iterative changes reset
        /// trigger states; Initial changes only alter the message.
        /// </summary>
        private void HandleSolverChanges(
            bool initialOptionsUpdated,
            bool iterativeOptionsUpdated,
            bool initialStructureChanged,
            bool iterativeStructureChanged)
        {
            bool iterativeConfigurationChanged = iterativeOptionsUpdated || iterativeStructureChanged;

            if (iterativeConfigurationChanged)
                ResetIterativeStates();

            // Changing the Iterative solvers invalidates a Completed solve, so Run is re-enabled.
            // If no other command is pending, the same SolveInstance steps it in the default
            // branch.
            if (iterativeConfigurationChanged && Status.State == SolverRunState.Completed)
            {
                _runEnabled = true;
                UpdateStatus(SolverRunState.Running, "Iterative solver configuration changed; convergence was invalidated.");
                return;
            }

            bool omniInitialChanged = initialOptionsUpdated || initialStructureChanged;
            // Example, when the state is not Completed: Initial options updated plus an Iterative
            // structure change yields "Initial and Iterative solver sequence synchronized; only
            // new solvers were cached."
            string changedGroup = omniInitialChanged && iterativeConfigurationChanged
                ? "Initial and Iterative"
                : omniInitialChanged ? "Initial" : "Iterative";
            string mutationKind =
                (initialStructureChanged || iterativeStructureChanged)
                    ? "solver sequence synchronized; only new solvers were cached."
                    : "options updated in place; Cell binding and topology cache were preserved.";
            // The run state is kept; only the message changes.
            UpdateStatus(Status.State, $"{changedGroup} {mutationKind}");
        }

        /// <summary>
        /// Maps each incoming solver onto a held one where it can, rewrites incoming in place with
        /// the kept instances, and replaces existing and triggerStates with the result. The out
        /// flags separate option changes from changes in order or membership.
        /// </summary>
        private static void ReconcileSolverGroup(
            IList<IProblemSolver<BarJointFrame>> existing,
            IList<IProblemSolver<BarJointFrame>> incoming,
            IList<string> triggerStates,
            IList<KeyValuePair<IProblemSolver<BarJointFrame>, IProblemSolver<BarJointFrame>>> optionUpdates,
            IList<IProblemSolver<BarJointFrame>> solversToCache,
            out bool optionsUpdated,
            out bool structureChanged)
        {
            var previousSolvers = existing.ToList();
            var previousTriggerStates = triggerStates.ToList();
            var nextTriggerStates = new List<string>(incoming.Count);
            optionsUpdated = false;
            // A different count alone marks the structure as changed.
            structureChanged = previousSolvers.Count != incoming.Count;

            for (int i = 0; i < incoming.Count; i++)
            {
                IProblemSolver<BarJointFrame> candidate = incoming[i];
                // First case: the same object is already held, found by reference anywhere in the
                // previous list.
                IProblemSolver<BarJointFrame> previousSolver = previousSolvers.FirstOrDefault(solver => ReferenceEquals(solver, candidate));

                if (previousSolver != null)
                {
                    // Reusing an object at a different position counts as a structure change. For
                    // example, previous [A, B] and incoming [B, A] give true at index 0, because
                    // that slot held A.
                    structureChanged = structureChanged || i >= previousSolvers.Count || !ReferenceEquals(previousSolvers[i], previousSolver);
                    incoming[i] = previousSolver;
                    // The trigger state carries over only when the object stays in its slot; a
                    // moved solver restarts as "bound".
                    nextTriggerStates.Add(i < previousSolvers.Count && ReferenceEquals(previousSolvers[i], previousSolver) ? previousTriggerStates[i] : "bound");
                    continue;
                }

                // Second case: earlier in this SolveInstance the candidate was already mapped to a
                // held solver, possibly by the other group.
                KeyValuePair<IProblemSolver<BarJointFrame>, IProblemSolver<BarJointFrame>> pending =
                    optionUpdates.FirstOrDefault(pair => ReferenceEquals(pair.Key, candidate));
                if (pending.Key != null)
                {
                    previousSolver = pending.Value;
                    incoming[i] = previousSolver;
                    structureChanged = structureChanged || i >= previousSolvers.Count || !ReferenceEquals(previousSolvers[i], previousSolver);
                    optionsUpdated = true;
                    nextTriggerStates.Add("option updated");
                    continue;
                }

                // Third case: a different object arrives at an occupied slot. The held solver
                // tries to take its options, and any result except Incompatible keeps the held
                // instance and its bindings.
                if (i < previousSolvers.Count)
                {
                    var updateResult = previousSolvers[i].TryUpdateOptionsFrom(candidate);
                    if (updateResult != SolverOptionUpdateResult.Incompatible)
                    {
                        previousSolver = previousSolvers[i];
                        incoming[i] = previousSolver;
                        if (updateResult == SolverOptionUpdateResult.Updated)
                        {
                            // Example: held [A] and incoming [A2] with new options. A takes A2's
                            // options, incoming becomes [A], and the pair (A2, A) is stored for
                            // the second case.
                            optionUpdates.Add(new KeyValuePair<IProblemSolver<BarJointFrame>, IProblemSolver<BarJointFrame>>(candidate, previousSolver));
                            optionsUpdated = true;
                            // A solver already run by Preheat stays "triggered", so the display
                            // still shows that it ran.
                            nextTriggerStates.Add(previousTriggerStates[i] == "triggered" ? "triggered" : "option updated");
                        }
                        else
                        {
                            // Any other result that is not Incompatible leaves the previous state
                            // as it was.
                            nextTriggerStates.Add(previousTriggerStates[i]);
                        }
                        continue;
                    }
                }

                // Fourth case: nothing matched, so the candidate is new and the caller must bind
                // and cache it.
                structureChanged = true;
                solversToCache.Add(candidate);
                nextTriggerStates.Add("bound");
            }

            // The lists are replaced element by element because the caller passes its readonly
            // field lists.
            existing.Clear();
            foreach (IProblemSolver<BarJointFrame> solver in incoming) existing.Add(solver);
            triggerStates.Clear();
            foreach (string state in nextTriggerStates) triggerStates.Add(state);
        }

        private void Preheat()
        {
            Cell<BarJointFrame> cell = RequireCell();

            // Each Initial solver runs once, in input order, on the working CellProblem, and its
            // trigger state is overwritten whatever it was before.
            for (int i = 0; i < _initialSolvers.Count; i++)
            {
                _initialSolvers[i].Initialize(cell.CellProblem);
                _initialTriggerStates[i] = "triggered";
            }
            // The Model is committed once after all Initial solvers. The preheated state then
            // becomes the new residual baseline, and the log is cleared.
            RequireWorkingModel().CommitCellProblemChange();

            ResetIterState(cell);
            _runEnabled = false;
            UpdateStatus(
                SolverRunState.Preheated,
                _initialSolvers.Count == 0 ? "Preheat complete; no Initial solvers were supplied." : "Preheat complete.");
        }

        private void RunOneIteration()
        {
            Cell<BarJointFrame> cell = RequireCell();
            // With no Iterative solvers, Run stops as Paused with a warning instead of completing.
            if (_iterativeSolvers.Count == 0)
            {
                _runEnabled = false;
                UpdateStatus(SolverRunState.Paused, "Run stopped; no Iterative solvers were supplied.");
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Run requires at least one Iterative solver.");
                return;
            }
            SolverIterState iterState = cell.IterState;
            // Every waiting solver is checked against the same IterState, taken before any Step in
            // this iteration. Stepping an earlier solver therefore cannot change a later solver's
            // activation.
            for (int i = 0; i < _iterativeSolvers.Count; i++)
                if (_iterativeTriggerStates[i] == "wait" && _iterativeSolvers[i].IsActivated(iterState))
                    _iterativeTriggerStates[i] = "run";

            // If nothing is running or newly active, the first waiting solver in input order is
            // forced to run. Example: with S1 and S2 both waiting and neither activated, S1 runs;
            // after S1 converges, the next iteration forces S2.
            if (!_iterativeTriggerStates.Any(state => state == "run"))
            {
                int firstWaiting = _iterativeTriggerStates.FindIndex(state => state == "wait");
                if (firstWaiting >= 0) _iterativeTriggerStates[firstWaiting] = "run";
            }
            _runEnabled = true;
            bool stepped = false;
            bool suspended = false;
            // Running solvers step in input order on the shared CellProblem. A Step returning true
            // latches the solver in "run"; false moves it to "converge", which only a reset of the
            // states undoes.
            for (int i = 0; i < _iterativeSolvers.Count; i++)
            {
                if (_iterativeTriggerStates[i] != "run")
                    continue;

                stepped = true;
                bool requestsContinuation = _iterativeSolvers[i].Step(cell.CellProblem);
                _iterativeTriggerStates[i] = requestsContinuation ? "run" : "converge";
                suspended |= requestsContinuation;
            }

            // The commit, iteration count, IterState refresh and log entry happen only when some
            // solver stepped.
            if (stepped)
            {
                RequireWorkingModel().CommitCellProblemChange();
                _iteration++;
                RefreshIterState(cell);
                _residualLog.Add(cell.IterState.SumResidual);
            }

            // Completion needs every Iterative state to be "converge". The run flag is then
            // cleared, so no further solution is scheduled.
            if (_iterativeTriggerStates.All(state => state == "converge"))
            {
                _runEnabled = false;
                UpdateStatus(SolverRunState.Completed, "Every Iterative solver reached Converge.");
            }
            else
            {
                UpdateStatus(SolverRunState.Running, suspended ? "Run solvers remain latched until their Step reports convergence." : "Advancing to the next waiting solver by input priority.");
            }
        }

        private void Pause()
        {
            _runEnabled = false;
            // Without a working Cell the state falls back to Idle. Otherwise the Cell and solver
            // caches are left as they are, so Run can resume.
            UpdateStatus(
                _workingModel?.Cell == null ? SolverRunState.Idle : SolverRunState.Paused,
                _workingModel?.Cell == null ? "Paused; waiting for valid inputs." : "Paused; Model.Cell state and solver caches are preserved.");
        }

        /// <summary>
        /// Throws InvalidOperationException, which SolveInstance catches, when no working Model or
        /// Cell exists.
        /// </summary>
        private Cell<BarJointFrame> RequireCell()
        {
            Model model = RequireWorkingModel();
            if (model.Cell == null) throw new InvalidOperationException("A valid Cell has not been built yet.");
            return model.Cell;
        }

        private Model RequireWorkingModel()
        {
            if (_workingModel == null)
                throw new InvalidOperationException("A valid working Model has not been built yet.");
            return _workingModel;
        }

        private void RefreshIterState(Cell<BarJointFrame> cell)
        {
            // Passes the baseline sum recorded by ResetIterState, so the new state is measured
            // against it; ResetIterState itself passes null.
            cell.UpdateIterState(SolverLifecycle.CalculateIterState(cell.CellProblem, _iteration, _initialResidualSum));
        }

        /// <summary>
        ///     A baseline residual is stored only on Preheat or a rebuild, never during
        ///     ordinary iteration. Later iterations append the latest Cell residual.
        /// </summary>
        private void ResetIterState(Cell<BarJointFrame> cell)
        {
            // This state is computed with no initial residual. Its sum becomes both the stored
            // baseline and the only entry in the log.
            SolverIterState state = SolverLifecycle.CalculateIterState(cell.CellProblem, _iteration, initialResidual: null);
            _initialResidualSum = state.SumResidual;
            cell.UpdateIterState(state);
            _residualLog.Clear();
            _residualLog.Add(state.SumResidual);
        }


        private void RequestCommand(SolverCommand command, bool enableRun)
        {
            // The run flag changes at request time, so a scheduled callback firing before the
            // command is processed already sees Pause, Reset or Preheat as stopped.
            _runEnabled = enableRun;
            _pendingCommand = command;

            // Expire the current solution even while Run remains active so a freshly requested
            // Reset/Pause can acquire control instead of waiting only in the delayed Run queue.
            ExpireSolution(true);
        }

        private void ScheduleNextIteration()
        {
            GH_Document document = OnPingDocument();
            // Returns when the component is in no document or a solution is already queued, so
            // each solution queues at most one follow-up.
            if (document is null || _solutionScheduled)
                return;

            _solutionScheduled = true;
            document.ScheduleSolution(RunScheduleDelayMilliseconds, scheduledDocument =>
            {
                // The guard is cleared first. The component is then expired only if Run is still
                // enabled and it still belongs to the same document, and ExpireSolution(false)
                // marks it without starting another solution itself.
                _solutionScheduled = false;
                if (_runEnabled && ReferenceEquals(OnPingDocument(), scheduledDocument))
                    ExpireSolution(false);
            });
        }

        private void StopWithError(string message, bool reportRuntimeMessage)
        {
            // Clearing the pending command too means a request made before the failure does not
            // run on the next solution.
            _runEnabled = false;
            _pendingCommand = SolverCommand.None;

            // The input checks pass false and the exception handler passes true. Either way the
            // message reaches Status.
            if (reportRuntimeMessage)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, message);

            UpdateStatus(SolverRunState.Faulted, message);
        }

        private void ClearContext()
        {
            // Detaching comes first because it needs the working Cell that is set to null below.
            DetachAllSolvers(_workingModel?.Cell);
            _runEnabled = false;
            _sourceModel = null;
            _sourceCell = null;
            _sourceRevision = 0;
            _baselineModel = null;
            _workingModel = null;
            _initialSolvers.Clear();
            _iterativeSolvers.Clear();
            _initialTriggerStates.Clear();
            _iterativeTriggerStates.Clear();
            _iteration = 0;
            _initialResidualSum = double.NaN;
            _residualLog.Clear();
        }

        private static void DetachAllSolvers(Cell<BarJointFrame> cell)
        {
            if (cell == null) return;
            // Loops over a copy of cell.Solvers, so Unbind can change that collection during the
            // loop.
            foreach (IProblemSolver<BarJointFrame> solver in cell.Solvers.ToArray()) solver.Unbind(cell);
        }

        private void ResetTriggerStates()
        {
            _initialTriggerStates.Clear();
            // Initial solvers start as "bound" and Iterative ones as "wait", the only state from
            // which RunOneIteration activates a solver.
            _initialTriggerStates.AddRange(_initialSolvers.Select(_ => "bound"));
            ResetIterativeStates();
        }
        private void ResetIterativeStates()
        {
            _iterativeTriggerStates.Clear();
            _iterativeTriggerStates.AddRange(_iterativeSolvers.Select(_ => "wait"));
        }

        /// <summary>
        /// Lazy iterator whose lines are produced when SolverStatusSnapshot copies them. For
        /// example, the second Iterative solver in state run reads "S2  Run  [run]  " followed by
        /// its type name.
        /// </summary>
        private IEnumerable<string> DescribeSolverTriggers()
        {
            for (int i = 0; i < _initialSolvers.Count; i++)
                yield return string.Format(CultureInfo.InvariantCulture, "I{0}  Preheat  [{1}]  {2}", i + 1, _initialTriggerStates[i], _initialSolvers[i].GetType().Name);
            for (int i = 0; i < _iterativeSolvers.Count; i++)
                yield return string.Format(CultureInfo.InvariantCulture, "S{0}  Run  [{1}]  {2}", i + 1, _iterativeTriggerStates[i], _iterativeSolvers[i].GetType().Name);
        }

        private void UpdateStatus(SolverRunState state, string message)
        {
            // The trigger line count before and after is compared, so the attributes recompute
            // their status layout only when the number of lines changes.
            int previousTriggerCount = Status.SolverTriggers.Count;
            // Without a working Cell, the residual part shows SolverIterState.Empty.
            SolverIterState residual = _workingModel?.Cell == null ? SolverIterState.Empty : _workingModel.Cell.IterState;
            Status = new SolverStatusSnapshot(
                state,
                _iteration,
                _initialSolvers.Count,
                _iterativeSolvers.Count,
                residual,
                DescribeSolverTriggers(),
                message);

            if (Status.SolverTriggers.Count != previousTriggerCount && m_attributes is SolverAttributes solverAttributes)
            {
                solverAttributes.InvalidateStatusLayout();
            }
        }

        private void WriteOutputs(IGH_DataAccess DA)
        {
            // This is null after ClearContext, so the Model output is then empty.
            DA.SetData(0, _workingModel);
            DA.SetData(1, Status.ToString());
            DA.SetDataList(2, _residualLog);
        }

        protected override System.Drawing.Bitmap Icon { get => FAFIcons.Get(FAFIcons.Id.Solver); }
        public override GH_Exposure Exposure => GH_Exposure.primary;
        public override Guid ComponentGuid => new("943DD5A4-E3AA-41EE-82FC-D476C95DAE08");
    }

    /// <summary>
    /// Immutable copy of the controller state at one moment. The attributes and the Status output
    /// read it, so UpdateStatus replaces it instead of changing it.
    /// </summary>
    internal sealed class SolverStatusSnapshot
    {
        /// <summary>
        /// Snapshot used before the first solution, set by the component constructor.
        /// </summary>
        public static readonly SolverStatusSnapshot Empty = new(
            SolverRunState.Idle,
            iteration: 0,
            initialSolverCount: 0,
            iterativeSolverCount: 0,
            residual: SolverIterState.Empty,
            solverTriggers: Array.Empty<string>(),
            message: "Waiting for inputs.");

        public SolverStatusSnapshot(
            SolverRunState state,
            int iteration,
            int initialSolverCount,
            int iterativeSolverCount,
            SolverIterState residual,
            IEnumerable<string> solverTriggers,
            string message,
            string detailLine1 = null,
            string detailLine2 = null,
            string detailLine3 = null,
            string detailLine4 = null)
        {
            State = state;
            Iteration = iteration;
            InitialSolverCount = initialSolverCount;
            IterativeSolverCount = iterativeSolverCount;
            Residual = residual;
            // ToArray evaluates the lazy DescribeSolverTriggers sequence now, so later trigger
            // changes do not alter this snapshot; null gives no triggers.
            SolverTriggers = (solverTriggers ?? Array.Empty<string>()).ToArray();
            Message = message ?? string.Empty;
            DetailLine1 = detailLine1;
            DetailLine2 = detailLine2;
            DetailLine3 = detailLine3;
            DetailLine4 = detailLine4;
        }

        public SolverRunState State { get; }
        public int Iteration { get; }
        public int InitialSolverCount { get; }
        public int IterativeSolverCount { get; }
        public SolverIterState Residual { get; }
        public IReadOnlyList<string> SolverTriggers { get; }
        public string Message { get; }
        public string DetailLine1 { get; }
        public string DetailLine2 { get; }
        public string DetailLine3 { get; }
        public string DetailLine4 { get; }

        public override string ToString()
        {
            // The detail form is used only when the first three detail lines are all set. It
            // replaces the solver-count and residual lines, and the fourth line is inserted only
            // when present.
            if (DetailLine1 != null && DetailLine2 != null && DetailLine3 != null)
            {
                return DetailLine4 == null
                    ? string.Format(CultureInfo.InvariantCulture,
                        "State: {0}\nIteration: {1}\n{2}\n{3}\n{4}\nTrigger order:\n{5}\n{6}",
                        State, Iteration, DetailLine1, DetailLine2, DetailLine3,
                        SolverTriggers.Count == 0 ? "(none)" : string.Join("\n", SolverTriggers), Message)
                    : string.Format(CultureInfo.InvariantCulture,
                        "State: {0}\nIteration: {1}\n{2}\n{3}\n{4}\n{5}\nTrigger order:\n{6}\n{7}",
                        State, Iteration, DetailLine1, DetailLine2, DetailLine3, DetailLine4,
                        SolverTriggers.Count == 0 ? "(none)" : string.Join("\n", SolverTriggers), Message);
            }

            // Residuals use scientific notation with up to three decimals, so 0.00042 prints as
            // 4.2E-4. An empty trigger list prints "(none)".
            return string.Format(
        CultureInfo.InvariantCulture,
        "State: {0}\nIteration: {1}\nSolvers: Initial {2}, Iterative {3}\nFree residual: sum {4:0.###E+0}, max {5:0.###E+0}, rms {6:0.###E+0}, ratio {7:0.###E+0}\nTrigger order:\n{8}\n{9}",
        State,
        Iteration,
        InitialSolverCount,
        IterativeSolverCount,
        Residual.SumResidual,
        Residual.MaxResidual,
        Residual.RmsResidual,
        Residual.R_reductionRate,
        SolverTriggers.Count == 0 ? "(none)" : string.Join("\n", SolverTriggers),
        Message);

        }
    }

}
