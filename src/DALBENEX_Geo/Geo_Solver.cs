/*
 * Runs an iterative equilibrium solve on the BarJointFrame held by one bound cell. A caller binds
 * a cell and calls Cache on its problem, which builds vertex and edge adjacency, per-neighbour
 * direction and length rows, residual rows and the Kangaroo goals. Initialize, Step, Solve,
 * Harmonize and Transform then each check that the cache still matches the problem's identity,
 * topology stamp, counts and tolerance. Each main iteration first updates edge forces and then may
 * move vertices, and both updates pass through a halving line search on a merit that adds proximal
 * force and position penalties. Iteration counts, eps history and an optional text log are kept
 * for reporting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FAF.DataStructure;
using static DALBENEX_Geo.Physical;
using QuotientGraph;
using QGraph_Instance;
using Rhino.Geometry;

namespace DALBENEX_Geo
{
    /// <summary>
    /// Works on at most one cell at a time, and every problem-taking operation requires the
    /// argument to be that cell's CellProblem by reference.
    /// </summary>
    public sealed class Geo_Solver : IProblemSolver<BarJointFrame>
    {
        /// <summary>
        /// Applied by Process. IdentityProcess is used when no function is given.
        /// </summary>
        private readonly Func<BarJointFrame, BarJointFrame> _process;

        public Cell<BarJointFrame> Target_Cell { get; private set; }

        public Geo_TopologyCache TopologyCache => _topologyCache;
        public IReadOnlyList<List<int>> v_adj_v => V_Adj_V;
        public IReadOnlyList<List<int>> v_adj_e => V_Adj_E;
        public int[,,] E_adj_ij => E_Adj_Ij;

        /// <summary>
        /// These read through whatever _topologyCache currently holds, so they change as soon as
        /// Cache or InvalidateCache replaces it.
        /// </summary>
        private List<List<int>> V_Adj_V => _topologyCache.V_Adj_V;
        private List<List<int>> V_Adj_E => _topologyCache.V_Adj_E;
        private int[,,] E_Adj_Ij => _topologyCache.E_Adj_Ij;

        /// <summary>
        /// Cache replaces this. ValidateCache rejects use while its Problem is null or is a
        /// different object from the given problem.
        /// </summary>
        private Geo_TopologyCache _topologyCache = Geo_TopologyCache.Empty;
        /// <summary>
        /// Created from the cached V_all by InitializeKangaroo and fed target positions in
        /// ApplyKangarooProjection.
        /// </summary>
        private Physical.Nodes? _nodeGoal;
        private K2 _physics = new K2();
        private List<KangarooSolver.IGoal> _goals = new List<KangarooSolver.IGoal>();
        private const double DefaultParticleTolerance = 1e-3;
        /// <summary>
        /// Each list has one row per vertex and one entry per neighbour, in V_Adj_V order. D and L
        /// come from Build_DirMatrix and W, r and R from Cal_ResMatrix_, so they go stale when
        /// positions or forces change until those builders run again.
        /// </summary>
        private List<List<Vector3d>> V_Adj_D = new List<List<Vector3d>>(); private List<List<double>> V_Adj_L = new List<List<double>>(); private List<List<double>> V_Adj_W = new List<List<double>>(); private List<List<Vector3d>> V_Adj_r = new List<List<Vector3d>>(); private List<List<Vector3d>> V_Adj_R = new List<List<Vector3d>>();
        /// <summary>
        /// Eps history used by Step. It persists across Step calls and is cleared by ResetReport
        /// and InvalidateCache, unlike the local window in Solve.
        /// </summary>
        private List<double> _stepEpsWindow = new List<double>();
        /// <summary>
        /// Position and force targets with their weights. It is reset to Empty whenever the solver
        /// leaves a cell.
        /// </summary>
        private SolverProximalInput _proximalInput = SolverProximalInput.Empty;

        public int Iteration { get; private set; }
        /// <summary>
        /// double.MaxValue here and in the next two properties means no value has been recorded
        /// since the last reset.
        /// </summary>
        public double LastEps { get; private set; } = double.MaxValue;
        public double LastEpsDelta { get; private set; } = double.MaxValue;
        public double LastHarmonizeEpsDelta { get; private set; } = double.MaxValue;
        public string Log { get; private set; } = "";
        public List<double> EpsReport { get; } = new List<double>();

        public IReadOnlyList<List<Vector3d>> v_adj_d => V_Adj_D;
        public IReadOnlyList<List<double>> v_adj_l => V_Adj_L;
        public IReadOnlyList<List<double>> v_adj_w => V_Adj_W;
        public IReadOnlyList<List<Vector3d>> v_adj_r => V_Adj_r;
        public IReadOnlyList<List<Vector3d>> v_adj_R => V_Adj_R;
        private readonly List<KangarooSolver.IGoal> _extraGoals = new List<KangarooSolver.IGoal>();

        /// <summary>
        /// These setters replace Option with a `with` copy, so each change produces a new option
        /// value rather than mutating the old one.
        /// </summary>
        public int MaxIter_Main { get => Option.MaxIter_Main; set => Option = Option with { MaxIter_Main = value }; }
        public int MaxIter_Harmonize { get => Option.MaxIter_Harmonize; set => Option = Option with { MaxIter_Harmonize = value }; }
        public int MaxIter_InitHarmonize { get => Option.MaxIter_InitHarmonize; set => Option = Option with { MaxIter_InitHarmonize = value }; }
        /// <summary>
        /// Held on the solver rather than in Option, so ApplyOption leaves it unchanged and
        /// TryUpdateOptionsFrom does not copy it.
        /// </summary>
        public int MaxIter_Transform { get; set; } = 1;
        public int MaxIter_Kangaroo { get => Option.MaxIter_Kangaroo; set => Option = Option with { MaxIter_Kangaroo = value }; }
        public int Window_Main { get => Option.Window_Main; set => Option = Option with { Window_Main = value }; }
        public int Window_Harmonize { get => Option.Window_Harmonize; set => Option = Option with { Window_Harmonize = value }; }
        public double Ratio { get => Option.Ratio; set => Option = Option with { Ratio = value }; }
        public double StopTol_Harmonize { get => Option.StopTol_Harmonize; set => Option = Option with { StopTol_Harmonize = value }; }
        public double StopTol_Main { get => Option.StopTol_Main; set => Option = Option with { StopTol_Main = value }; }
        /// <summary>
        /// ApplyKangarooProjection overwrites this on every call, based on whether any extra goals
        /// exist.
        /// </summary>
        public bool UseKangarooProjection { get; set; } = false;
        public bool RebuildEdgesAfterSolve { get; set; } = true;
        public bool LogEnabled { get; set; }
        public Geo_Solver_Option Option { get; private set; } = Geo_Solver_Option.Default;

        #region Construction

        /// <summary>
        /// InitializeKangaroo, reached through ApplyOption, does nothing here because no cache
        /// exists yet.
        /// </summary>
        public Geo_Solver(Geo_Solver_Option? option = null, Func<BarJointFrame, BarJointFrame>? process = null) { _process = process ?? IdentityProcess; ApplyOption(option); }
        public Geo_Solver(Cell<BarJointFrame> cell, Geo_Solver_Option option, Func<BarJointFrame, BarJointFrame>? process = null) : this(option, process) { Bind(cell); }
        /// <summary>
        /// A null option falls back to Default. The option's extra goals are copied in and the
        /// Kangaroo setup is rebuilt when a cache exists.
        /// </summary>
        public void ApplyOption(Geo_Solver_Option? option) { Option = option ?? Geo_Solver_Option.Default; SetExtraGoals(Option.ExtraGoals); }
        public void UpdateOption(Geo_Solver_Option option, bool rebuildEdgesAfterSolve, bool logEnabled) { ApplyOption(option); RebuildEdgesAfterSolve = rebuildEdgesAfterSolve; LogEnabled = logEnabled; ResetReport(); }
        /// <summary>
        /// Returns Incompatible for any other solver type and Unchanged when Option,
        /// RebuildEdgesAfterSolve and LogEnabled all match. Otherwise it copies those three
        /// settings and resets the report.
        /// </summary>
        public SolverOptionUpdateResult TryUpdateOptionsFrom(IProblemSolver<BarJointFrame> source) { if (source is not Geo_Solver peer) return SolverOptionUpdateResult.Incompatible; if (Equals(Option,peer.Option) && RebuildEdgesAfterSolve==peer.RebuildEdgesAfterSolve && LogEnabled==peer.LogEnabled) return SolverOptionUpdateResult.Unchanged; UpdateOption(peer.Option,peer.RebuildEdgesAfterSolve,peer.LogEnabled); return SolverOptionUpdateResult.Updated; }
        /// <summary>
        /// A null sequence just clears the list, and null items are skipped.
        /// </summary>
        public void SetExtraGoals(IEnumerable<KangarooSolver.IGoal>? extraGoals) { _extraGoals.Clear(); if (extraGoals != null) foreach (var item in extraGoals) if (item != null) _extraGoals.Add(item); InitializeKangaroo(); }
        /// <summary>
        /// Drops the cache only when HasSameParticipants rejects the new input, so Cache must then
        /// run again before solving. The report is reset in every case.
        /// </summary>
        public void SetProximalInput(SolverProximalInput input) { ArgumentNullException.ThrowIfNull(input); if (!_proximalInput.HasSameParticipants(input)) InvalidateCache(); _proximalInput=input; ResetReport(); }
        public void Bind(Cell<BarJointFrame> cell)
        {
            ArgumentNullException.ThrowIfNull(cell);
            // Rebinding the same cell skips the cleanup and only registers again. Moving to a
            // different cell detaches from the old one and discards its cache, report and proximal
            // input.
            if (Target_Cell != null && !ReferenceEquals(Target_Cell, cell))
            {
                Target_Cell.UnregisterSolver(this);
                InvalidateCache();
                ResetReport();
                _proximalInput=SolverProximalInput.Empty;
            }
            Target_Cell = cell;
            cell.RegisterSolver(this);
        }

        public void Unbind(Cell<BarJointFrame> cell)
        {
            ArgumentNullException.ThrowIfNull(cell);
            // A cell that is not the current target is ignored.
            if (!ReferenceEquals(Target_Cell, cell)) return;
            cell.UnregisterSolver(this);
            Target_Cell = null;
            InvalidateCache();
            ResetReport();
            _proximalInput=SolverProximalInput.Empty;
        }

        #endregion

        #region Pipeline

        public void Cache(BarJointFrame problem)
        {
            if (problem == null) throw new ArgumentNullException(nameof(problem));
            ValidateTargetProblem(problem);
            // Invalidated first so a failure part way through cannot leave the old cache alongside
            // new data.
            InvalidateCache();

            try
            {
                // Order matters: Build_DirMatrix needs V_Adj_V, and RefreshResidual calls
                // ValidateCache, which needs _topologyCache.Problem set. InitializeKangaroo also
                // returns early without that cache.
                _topologyCache = BuildTopologyCache(problem);
                Build.Build_DirMatrix(problem.V_all, V_Adj_V, out V_Adj_D, out V_Adj_L);
                RefreshResidual(problem);
                InitializeKangaroo();
            }
            catch
            {
                InvalidateCache();
                throw;
            }
        }

        public bool HasCache()
        {
            var problem = _topologyCache.Problem;
            // Unlike ValidateCache this never throws, and it returns false when no cell is bound.
            return problem is not null &&
                   ReferenceEquals(Target_Cell?.CellProblem, problem) &&
                   !NeedsTopologyRebuild(problem);
        }

        public bool IsActivated(SolverIterState state)
        {
            // Invalid options throw here, before the reduction rate is compared with Activate_Tol.
            ValidateOptions();
            return state.R_reductionRate < Option.Activate_Tol;
        }

        /// <summary>
        /// Force-only warm-up. It runs the same harmonize loop as Harmonize but without proximal
        /// blending or line search, and without counting iterations.
        /// </summary>
        public void Initialize(BarJointFrame problem)
        {
            if (problem == null) throw new ArgumentNullException(nameof(problem));
            ValidateCache(problem);
            double eps = double.MaxValue;
            double deltaEps = double.MaxValue;
            var epsList = new List<double>();
            int countInit = 0;

            // Ends after MaxIter_InitHarmonize passes or once the windowed eps change is at most
            // StopTol_Harmonize. With a zero limit the loop is skipped and eps stays
            // double.MaxValue in the log.
            while (countInit < MaxIter_InitHarmonize && deltaEps > StopTol_Harmonize)
            {
                // Eps is measured before the forces change, so the last logged eps does not
                // reflect the final harmonize pass.
                eps = RefreshResidual(problem);
                Main.Cal_Harmonize(V_Adj_D, V_Adj_E, E_Adj_Ij, V_Adj_r, ref problem.EdgeFs, out var _, problem.IsSelfStress);
                countInit++;
                deltaEps = Evaluate.delta_epsilon(eps, ref epsList, Window_Harmonize);
            }

            if (LogEnabled)
                Log += $"Initialize: count={countInit}, eps={eps}, " +
                       $"epsDelta={deltaEps}\n";
        }

        /// <summary>
        /// Runs up to Option.StepSize main iterations and returns true while the solve should
        /// continue. It returns false once the windowed eps change falls below StopTol_Main.
        /// </summary>
        public bool Step(BarJointFrame problem)
        {
            if (problem == null) throw new ArgumentNullException(nameof(problem));
            ValidateOptions();
            ValidateCache(problem);
            bool activated = false;
            for (int cycle = 0; cycle < Option.StepSize; cycle++)
            {
                double eps = StepCore(problem);
                RecordIteration(eps);
                LastEpsDelta = Evaluate.delta_epsilon(eps, ref _stepEpsWindow, Window_Main);
                // A StopTol_Main of zero or less disables this test, so all cycles run and Step
                // returns true.
                activated = StopTol_Main > 0 && LastEpsDelta < StopTol_Main;
                if (activated)
                {
                    break;
                }
            }

            // Edge lines are rebuilt whether or not the solve converged.
            if (RebuildEdgesAfterSolve) RebuildEdges(problem);
            return !activated;
        }

        public void Solve(BarJointFrame problem)
        {
            if (problem == null) throw new ArgumentNullException(nameof(problem));
            ValidateOptions();
            ValidateCache(problem);

            // A fresh window on each call, so Solve's stopping test ignores earlier Step history.
            // Iteration and EpsReport still accumulate until ResetReport.
            var epsWindow = new List<double>();
            LastEpsDelta = double.MaxValue;
            for (int countMain = 0; countMain < MaxIter_Main; countMain++)
            {
                double eps = StepCore(problem);
                RecordIteration(eps);
                LastEpsDelta = Evaluate.delta_epsilon(eps, ref epsWindow, Window_Main);
                if (StopTol_Main > 0 && LastEpsDelta < StopTol_Main)
                {
                    break;
                }
            }

            if (RebuildEdgesAfterSolve) RebuildEdges(problem);

            if (LogEnabled)
                Log += $"Solve: iteration={Iteration}, eps={LastEps}, " +
                       $"epsDelta={LastEpsDelta}\n";
        }

        public BarJointFrame Process(BarJointFrame problem)
        {
            if (problem == null) throw new ArgumentNullException(nameof(problem));
            ValidateTargetProblem(problem);
            // A null result from the process function throws instead of being passed on. No cache
            // is required here.
            return _process(problem) ?? throw new InvalidOperationException("The process returned null.");
        }

        private double StepCore(BarJointFrame problem)
        {
            // Its returned delta is not used, and the eps of a main iteration comes from the
            // transform or refresh below.
            Harmonize(problem);
            if (_proximalInput.PositionTargets.Count > 0 && MaxIter_Transform == 0) throw new InvalidOperationException("Position proximal input requires at least one transform iteration.");
            // Parsed as (Ratio <= 0 and no position targets) or MaxIter_Transform == 0, in which
            // case only the residual is refreshed. Otherwise Aggregate discards its accumulator
            // and returns the eps of the last TransformCore; for example, MaxIter_Transform = 3
            // gives three transforms and returns the third eps.
            return Ratio <= 0 && _proximalInput.PositionTargets.Count==0 || MaxIter_Transform == 0 ? RefreshResidual(problem) : Enumerable.Range(0,MaxIter_Transform).Aggregate(double.MaxValue,(_,_)=>TransformCore(problem));
        }

        /// <summary>
        /// Public force update. Each pass harmonizes the forces, pulls targeted edges toward their
        /// proximal forces and keeps the result only through the line search.
        /// </summary>
        public double Harmonize(BarJointFrame problem)
        {
            if (problem == null) throw new ArgumentNullException(nameof(problem));
            ValidateCache(problem);
            double eps = double.MaxValue;
            double deltaEps = double.MaxValue;
            var epsList = new List<double>();
            int count = 0;
            while (count < MaxIter_Harmonize && deltaEps > StopTol_Harmonize)
            {
                eps = RefreshResidual(problem);
                // Snapshot before Cal_Harmonize so AcceptForceCandidate can blend or roll back; the
                // merit is taken before the forces change for the same reason.
                var before=new List<double>(problem.EdgeFs);
                double meritBefore = AugmentedMerit(problem);
                Main.Cal_Harmonize(V_Adj_D, V_Adj_E, E_Adj_Ij, V_Adj_r, ref problem.EdgeFs, out var _, problem.IsSelfStress);
                foreach (var (edge,fd) in _proximalInput.ForceTargets)
                {
                    double rho = _proximalInput.RhoForce;
                    // The new force is a weighted average of the harmonized force and the target.
                    // For example, rho = 1, force 4 and target 2 give 3, while rho = 0 keeps the
                    // harmonized value.
                    problem.EdgeFs[edge] = (problem.EdgeFs[edge] + rho * fd) / (1+rho);
                }
                AcceptForceCandidate(problem,before,meritBefore);
                count++;
                deltaEps = Evaluate.delta_epsilon(eps, ref epsList, Window_Harmonize);
            }
            LastHarmonizeEpsDelta = deltaEps;

            if (LogEnabled)
                Log += $"Harmonize: count={count}, eps={eps}, " +
                       $"epsDelta={deltaEps}\n";
            return deltaEps;
        }

        /// <summary>
        /// A single position update without a harmonize pass. It still counts as one recorded
        /// iteration.
        /// </summary>
        public double Transform(BarJointFrame problem)
        {
            if (problem == null) throw new ArgumentNullException(nameof(problem));
            ValidateOptions();
            ValidateCache(problem);
            double eps = TransformCore(problem);
            RecordIteration(eps);
            return eps;
        }

        private double TransformCore(BarJointFrame problem)
        {
            ValidateCache(problem);
            // Alg_VMove_New reads V_Adj_R, so the residual rows must first match the current
            // forces.
            RefreshResidual(problem);
            var vectorsMov = Customized.Alg_VMove_New(
                problem.V_all, problem.EdgeFs, Ratio,
                V_Adj_V, V_Adj_E, V_Adj_D, V_Adj_R);
            // Starts from a copy of the current points so that, with Ratio non-positive, only
            // position targets move nodes.
            var targetVertices = CopyPoints(problem.V_all);
            if (Ratio > 0)
            {
                switch (Option.UpdateMethod)
                {
                    case FormDiagramUpdateMethod.Ising:
                        Main.Update_FormDiagram_Ising(problem.V_all, vectorsMov,
                            V_Adj_V, V_Adj_E, problem.EdgeFs, problem.LoadVecs,
                            PhysicalSupports(), out targetVertices);
                        break;
                    case FormDiagramUpdateMethod.Geo:
                        Main.Update_FormDiagram_Geo(problem.V_all, vectorsMov,
                            V_Adj_V, V_Adj_E, problem.EdgeFs, problem.LoadVecs,
                            PhysicalSupports(), out targetVertices);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(Option.UpdateMethod), Option.UpdateMethod, "Unsupported form-diagram update method.");
                }
            }
            foreach (var (node,p) in _proximalInput.PositionTargets)
            {
                if (IsPhysicalSupport(node)) continue;
                // The pull factor is capped at 1, and Ratio is floored at 1e-3. For example, Ratio
                // 0.2 and RhoPosition 2 give 0.4, adding 40% of the gap from the current position
                // to the target onto any form-diagram move.
                double rho=Math.Min(1,Math.Max(Ratio,DefaultParticleTolerance)*_proximalInput.RhoPosition);
                targetVertices[node]+=rho*(p-problem.V_all[node]);
            }
            AcceptVertexCandidate(problem,targetVertices);
            // Needed after a rollback, because AcceptVertexCandidate restores positions but leaves
            // D and L from its last trial.
            Build.Build_DirMatrix(problem.V_all, V_Adj_V, out V_Adj_D, out V_Adj_L);
            return RefreshResidual(problem);
        }

        #endregion

        public double RefreshResidual(BarJointFrame problem)
        {
            if (problem == null) throw new ArgumentNullException(nameof(problem));
            ValidateCache(problem);
            // Replaces W, r and R, and returns the eps that the loops compare and record.
            return Main.Cal_ResMatrix_(V_Adj_V, V_Adj_D, V_Adj_L, V_Adj_E,
                problem.EdgeFs, problem.LoadVecs, problem.Sp,
                out V_Adj_W, out V_Adj_r, out V_Adj_R);
        }

        public void RebuildEdges(BarJointFrame problem)
        {
            if (problem == null) throw new ArgumentNullException(nameof(problem));
            ValidateCache(problem);
            // Rebuilds edge lines from current vertex positions using the cached edge endpoints.
            problem.EdgeLns = Utilize.ReBuild_E(problem.V_all, E_Adj_Ij, V_Adj_V);
        }

        /// <summary>
        /// Clears only reporting state and the Step window. The cache and proximal input stay.
        /// </summary>
        public void ResetReport()
        {
            Iteration = 0;
            LastEps = double.MaxValue;
            LastEpsDelta = double.MaxValue;
            LastHarmonizeEpsDelta = double.MaxValue;
            EpsReport.Clear();
            Log = "";
            _stepEpsWindow.Clear();
        }

        #region Validation helpers

        private void RecordIteration(double eps)
        {
            Iteration++;
            LastEps = eps;
            EpsReport.Add(eps);
        }
        /// <summary>
        /// For a BJF_Cell, it keeps each local index whose global index in V_glo is a key of the
        /// target's S_fixed. Other cells use the problem's Sp, and an unbound solver gets an empty
        /// list. It is recomputed on every call.
        /// </summary>
        private List<int> PhysicalSupports() => Target_Cell is BJF_Cell cell ? cell.V_glo.Select((@global,local)=>(@global,local)).Where(pair=>cell.Target.S_fixed.ContainsKey(pair.@global)).Select(pair=>pair.local).ToList() : Target_Cell?.CellProblem.Sp.ToList() ?? new List<int>();
        private bool IsPhysicalSupport(int localIndex) => PhysicalSupports().Contains(localIndex);
        /// <summary>
        /// Merit used by both line searches. It is half the squared net force at each of the first
        /// V_free.Count vertex rows, using V_Adj_D, plus 0.5·RhoPosition·squared distance per
        /// position target and 0.5·RhoForce·(f − target)² per force target. For example, RhoForce 2
        /// with force 5 and target 3 adds 4.
        /// </summary>
        private double AugmentedMerit(BarJointFrame problem)
        {
            double r=0;
            for (int i=0;i<problem.V_free.Count;i++){var f=Vector3d.Zero;for(int e=0;e<V_Adj_E[i].Count;e++)f+=V_Adj_D[i][e]*problem.EdgeFs[V_Adj_E[i][e]];foreach(var load in problem.LoadVecs[i])f+=load;r+=0.5*f.SquareLength;}
            foreach(var (n,p) in _proximalInput.PositionTargets)r+=0.5*_proximalInput.RhoPosition*problem.V_all[n].DistanceToSquared(p);
            foreach(var (e,fd) in _proximalInput.ForceTargets){double d=problem.EdgeFs[e]-fd;r+=0.5*_proximalInput.RhoForce*d*d;}return r;
        }
        private void AcceptForceCandidate(BarJointFrame problem,IReadOnlyList<double> before,double meritBefore)
        {
            var target=problem.EdgeFs.ToArray();
            // Tries the full step, then halves it down to 1/64, which is seven trials. The first
            // trial whose merit does not exceed the starting merit is kept.
            for(double scale=1;scale>=1.0/64;scale*=.5)
            {
                for(int i=0;i<target.Length;i++)problem.EdgeFs[i]=before[i]+scale*(target[i]-before[i]);
                if(AugmentedMerit(problem)<=meritBefore)return;
            }
            // If no trial is accepted, the saved copy restores the forces exactly.
            problem.EdgeFs=before.ToList();
        }
        /// <summary>
        /// This is the position counterpart of AcceptForceCandidate. Each trial is projected
        /// through Kangaroo when extra goals exist, so the merit judges projected points rather
        /// than the raw blend.
        /// </summary>
        private void AcceptVertexCandidate(BarJointFrame problem,IReadOnlyList<Point3d> candidate)
        {
            var before=CopyPoints(problem.V_all);double meritBefore=AugmentedMerit(problem);
            for(double scale=1;scale>=1.0/64;scale*=.5)
            {
                var blend=before.Select((point,index)=>point+scale*(candidate[index]-point)).ToList();
                ApplyKangarooProjection(problem,blend);
                // AugmentedMerit reads V_Adj_D, so directions must match the trial positions
                // before it is evaluated.
                Build.Build_DirMatrix(problem.V_all,V_Adj_V,out V_Adj_D,out V_Adj_L);
                if(AugmentedMerit(problem)<=meritBefore)return;
            }
            // Restores both V_all and the free and fixed split. D and L are left for the caller to
            // rebuild.
            problem.V_all=before;problem.UpdateFreeFixedFromVall();
        }

        private static BarJointFrame IdentityProcess(BarJointFrame problem) => problem;

        private void ValidateCache(BarJointFrame problem)
        {
            ValidateTargetProblem(problem);

            // The bound-cell check runs first, then the cache is checked for existence, identity
            // and unchanged topology.
            if (_topologyCache.Problem == null)
                throw new InvalidOperationException(
                    "The solver cache has not been initialized. Call Cache(problem) first.");
            if (!ReferenceEquals(_topologyCache.Problem, problem))
                throw new InvalidOperationException(
                    "The solver cache belongs to a different problem. Call Cache(problem) first.");
            if (NeedsTopologyRebuild(problem))
                throw new InvalidOperationException(
                    "The problem topology changed after caching. Call Cache(problem) again.");
        }

        private void ValidateTargetProblem(BarJointFrame problem)
        {
            if (Target_Cell == null)
                throw new InvalidOperationException("Call Bind(cell) before this operation.");
            if (!ReferenceEquals(Target_Cell.CellProblem, problem))
                throw new InvalidOperationException("The solver can only operate on Target_Cell.CellProblem.");
        }

        /// <summary>
        /// Assigns new lists rather than clearing the old ones, so lists a caller obtained through
        /// the v_adj properties keep their old contents. The extra goals survive.
        /// </summary>
        private void InvalidateCache()
        {
            _topologyCache = Geo_TopologyCache.Empty;
            V_Adj_D = new List<List<Vector3d>>();
            V_Adj_L = new List<List<double>>();
            V_Adj_W = new List<List<double>>();
            V_Adj_r = new List<List<Vector3d>>();
            V_Adj_R = new List<List<Vector3d>>();
            _nodeGoal = null;
            _goals = new List<KangarooSolver.IGoal>();
            _physics = new K2();
            _stepEpsWindow = new List<double>();
        }

        private bool NeedsTopologyRebuild(BarJointFrame problem)
        {
            // Any of these differences means the adjacency no longer describes the problem.
            // Tolerance counts as different when either value is NaN.
            return !ReferenceEquals(_topologyCache.Problem, problem)
                || _topologyCache.TopologyStamp != problem.TopologyStamp
                || _topologyCache.VertexCount != problem.V_all.Count
                || _topologyCache.EdgeCount != problem.EdgeFs.Count
                || !SameTolerance(_topologyCache.Tolerance, problem.Tolerance);
        }

        private Geo_TopologyCache BuildTopologyCache(BarJointFrame problem)
        {
            // Uses the explicit edge map when it fully describes every force index, and otherwise
            // matches edge lines to vertices geometrically within the problem tolerance.
            if (CanBuildFromGraph(problem))
                return BuildAdjacencyFromGraph(problem);

            Build.Build_Adj(problem.V_all, problem.EdgeLns, problem.Tolerance,
                out var vAdjV, out var vAdjE, out var eAdjIj);
            return CreateTopologyCache(problem, vAdjV, vAdjE, eAdjIj);
        }

        private static bool CanBuildFromGraph(BarJointFrame problem)
        {
            // Every force index 0..EdgeFs.Count-1 needs an edge with two distinct in-range
            // endpoints. For example, three forces with edge keys {0,1,3} pass the count check but
            // fail on key 2.
            if (problem.Edges.Count < problem.EdgeFs.Count) return false;
            for (int i = 0; i < problem.EdgeFs.Count; i++)
            {
                if (!problem.Edges.TryGetValue(i, out var edge)) return false;
                if (edge.A < 0 || edge.B < 0 ||
                    edge.A >= problem.V_all.Count || edge.B >= problem.V_all.Count ||
                    edge.A == edge.B)
                    return false;
            }
            return true;
        }

        private Geo_TopologyCache BuildAdjacencyFromGraph(BarJointFrame problem)
        {
            var vAdjV = Enumerable.Range(0, problem.V_all.Count)
                .Select(_ => new List<int>()).ToList();
            var vAdjE = Enumerable.Range(0, problem.V_all.Count)
                .Select(_ => new List<int>()).ToList();
            var eAdjIj = new int[problem.EdgeFs.Count, 2, 2];

            // Edges are added in id order, so each vertex's neighbour order follows edge ids.
            for (int idx = 0; idx < problem.EdgeFs.Count; idx++)
            {
                var edge = problem.Edges[idx];
                AddAdjacency(vAdjV, vAdjE, eAdjIj, edge.A, edge.B, idx);
            }

            return CreateTopologyCache(problem, vAdjV, vAdjE, eAdjIj);
        }

        private static Geo_TopologyCache CreateTopologyCache(BarJointFrame problem,
            List<List<int>> vAdjV, List<List<int>> vAdjE, int[,,] eAdjIj)
        {
            return new Geo_TopologyCache(
                problem,
                problem.TopologyStamp,
                problem.V_all.Count,
                problem.EdgeFs.Count,
                problem.Tolerance,
                vAdjV, vAdjE, eAdjIj);
        }

        private static void AddAdjacency(List<List<int>> vAdjV, List<List<int>> vAdjE,
            int[,,] eAdjIj, int u, int v, int edgeId)
        {
            vAdjV[u].Add(v);
            vAdjE[u].Add(edgeId);
            // Records where the new neighbour landed, so an edge can be found from either end. For
            // example, edge 5 joining vertex 2 (with one prior neighbour) and vertex 7 (with none)
            // stores (2,1) and (7,0).
            int iu = vAdjV[u].Count - 1;

            vAdjV[v].Add(u);
            vAdjE[v].Add(edgeId);
            int iv = vAdjV[v].Count - 1;

            eAdjIj[edgeId, 0, 0] = u;
            eAdjIj[edgeId, 0, 1] = iu;
            eAdjIj[edgeId, 1, 0] = v;
            eAdjIj[edgeId, 1, 1] = iv;
        }

        private void InitializeKangaroo()
        {
            if (_topologyCache.Problem == null)
                return;

            // The node goal comes first in _goals, with extra goals after it. It is built from the
            // vertex positions at the time of this call.
            _nodeGoal = new Physical.Nodes(_topologyCache.Problem.V_all);
            _goals = new List<KangarooSolver.IGoal> { _nodeGoal };
            _goals.AddRange(_extraGoals);
            _physics = new K2();
            _physics.Setup_Pindex(_goals, DefaultParticleTolerance);
        }

        private void ApplyKangarooProjection(BarJointFrame problem, List<Point3d> targetVertices)
        {
            // Without extra goals the blended targets are adopted directly and Kangaroo is
            // skipped.
            UseKangarooProjection = _extraGoals.Count > 0;
            if (!UseKangarooProjection)
            {
                problem.V_all = targetVertices;
                problem.UpdateFreeFixedFromVall();
                return;
            }

            if (_nodeGoal == null)
                InitializeKangaroo();
            if (_nodeGoal == null)
                throw new InvalidOperationException("Kangaroo node goal is not initialized.");

            _nodeGoal.Update(targetVertices);
            // The first output must be the vertex list. Any other result throws instead of leaving
            // the positions partly updated.
            var result = _physics.Run(false, _goals, MaxIter_Kangaroo);
            if (result.Count == 0 || result[0] is not List<Point3d> points)
                throw new InvalidOperationException("Kangaroo solver did not return vertex positions.");

            problem.V_all = points;
            problem.UpdateFreeFixedFromVall();
        }

        private static bool SameTolerance(double a, double b)
        {
            if (double.IsNaN(a) || double.IsNaN(b)) return false;
            // An absolute tolerance of 1e-12, so NaN never matches, not even itself.
            return Math.Abs(a - b) <= 1e-12;
        }

        private static List<Point3d> CopyPoints(IEnumerable<Point3d> points)
        {
            // A new list, so later replacement or editing of the problem's points cannot change a
            // saved snapshot.
            return points.Select(p => new Point3d(p)).ToList();
        }

        private void ValidateOptions()
        {
            if (!Enum.IsDefined(typeof(FormDiagramUpdateMethod), Option.UpdateMethod))
                throw new ArgumentOutOfRangeException(nameof(Option.UpdateMethod));
            if (MaxIter_Main < 0) throw new ArgumentOutOfRangeException(nameof(MaxIter_Main));
            if (MaxIter_Harmonize < 0) throw new ArgumentOutOfRangeException(nameof(MaxIter_Harmonize));
            if (MaxIter_Transform < 0) throw new ArgumentOutOfRangeException(nameof(MaxIter_Transform));
            if (MaxIter_InitHarmonize < 0) throw new ArgumentOutOfRangeException(nameof(MaxIter_InitHarmonize));
            // Kangaroo needs at least one iteration, StepSize and both windows need at least 1,
            // the loop limits may be zero, and Activate_Tol must be finite and non-negative.
            if (MaxIter_Kangaroo < 1) throw new ArgumentOutOfRangeException(nameof(MaxIter_Kangaroo));
            if (Option.StepSize < 1) throw new ArgumentOutOfRangeException(nameof(Option.StepSize));
            if (double.IsNaN(Option.Activate_Tol) || double.IsInfinity(Option.Activate_Tol) || Option.Activate_Tol < 0)
                throw new ArgumentOutOfRangeException(nameof(Option.Activate_Tol));
            if (Window_Main < 1) throw new ArgumentOutOfRangeException(nameof(Window_Main));
            if (Window_Harmonize < 1) throw new ArgumentOutOfRangeException(nameof(Window_Harmonize));
        }

        #endregion
    }
}
