/*
 * Finds member forces and free-vertex positions for a case by alternating two stages until the
 * equilibrium residual is small. Solve prepares a SolverState from the case, then Start, Advance
 * and Finish share one IfdtRun. Start rescales the state in place to unit-sized lengths and
 * forces. Advance runs up to a given number of iterations, each a harmonization stage that
 * replaces the forces and then, unless skipped, a transformation stage on the same state,
 * recording residuals in real units. Finish scales the result back. RunHarmonization and
 * RunTransformation run one stage each on a freshly prepared and normalized state, and Eta shifts
 * effort between the two stages.
 */
using DALBENEX_Alg_Constraints;
using DALBENEX_Alg_Geometry;
using DALBENEX_Alg_Math;
using NorraVan;
using DALBENEX_Alg_Preparation;
using VelvoTor;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace DALBENEX_Alg
{
    public sealed class DalbenexIfdtSolver
    {
        public SolverResult Solve(DalbenexCase dalbenexCase, SolverOptions? options = null)
        {
            options ??= new SolverOptions();
            ValidateOptions(options);
            // SolvePreparer builds a new state each call, so the normalization that follows never
            // touches the caller's case.
            SolverState state = SolvePreparer.Create(dalbenexCase, options);
            return SolvePrepared(state, options);
        }
        /// <summary>
        /// The state is normalized in place by Start, so a state passed here should not be reused
        /// as if still in real units.
        /// </summary>
        internal SolverResult SolvePrepared(SolverState state, SolverOptions options)
        {
            IfdtRun run = Start(state, options);
            Advance(run, options, options.MaxIterations);
            return Finish(run, options);
        }
        internal IfdtRun Start(SolverState state, SolverOptions options)
        {
            ValidateOptions(options);
            // Copies are taken before ApplyNormalization rescales these arrays in place; Finish
            // returns them as the untouched inputs.
            Vector3d[] originalVertices = state.Vertices.ToArray(), originalLoads = state.Loads.ToArray();
            double[] originalForces = state.Forces.ToArray();
            var (lengthScale, forceScale) = NormalizationScales(state);
            state.LengthScale = lengthScale; state.ForceScale = forceScale; state.Normalized = options.Normalize;
            if (options.Normalize) ApplyNormalization(state, lengthScale, forceScale);
            DesignTermEvaluator.AttachScales(state);
            var (hScale, tScale, htolFactor, gammaFactor) = EtaScales(options.Eta);
            var run = new IfdtRun { State = state, VerticesOriginal = originalVertices, LoadsOriginal = originalLoads,
                Supports = Enumerable.Range(state.FreeCount, state.Vertices.Length - state.FreeCount).ToArray(),
                LengthScale = lengthScale, ForceScale = forceScale,
                ResidualScale = ResidualScaleReference(originalLoads, originalForces),
                MinForce = MinForceFromBounds(options.TensionForceBounds, options.CompressionForceBounds, forceScale, options.Normalize),
                HScale = hScale, TScale = tScale, HTolFactor = htolFactor, GammaTFactor = gammaFactor };
            if (options.StoreHistory) run.History.Add(Snapshot(state, lengthScale, forceScale, options.Normalize));
            // This puts the starting residual first in EpsHistory before any iteration runs.
            UpdateResidual(run, GeometryKernels.ResidualNorm(state), options.Normalize);
            run.Converged = false;
            return run;
        }
        /// <summary>
        /// Advance may be called repeatedly on one run; Iteration and ElapsedMilliseconds keep
        /// accumulating, and once Converged is set the loop runs no further. A count of zero only
        /// adds timing.
        /// </summary>
        internal void Advance(IfdtRun run, SolverOptions options, int count)
        {
            ValidateOptions(options);
            if (count < 0) throw new ArgumentOutOfRangeException(nameof(count));
            var totalRunStopwatch = Stopwatch.StartNew();
            SolverState state = run.State;
            for (int step = 0; step < count && !run.Converged; step++)
            {
                run.Iteration++;
                var harmonizationStopwatch = Stopwatch.StartNew();
                // These copies feed MaxChange; only free vertices are kept because supports are
                // not compared.
                double[] before = state.Forces.ToArray();
                Vector3d[] beforeVertices = state.Vertices.Take(state.FreeCount).ToArray();
                // HTolFactor is never below 0.001, so Eta near 1 tightens the harmonization
                // tolerance by up to a thousandfold.
                state.Forces = HarmonizationSolver.Solve(state, options.HarmonizationTolerance * run.HTolFactor,
                    run.MinForce, options.Normalize);
                // With Eta above 0.5 the new forces are only partly applied; for Eta 0.75, HScale
                // is 0.5 and each force moves halfway from its previous value. Hard harmonization
                // constraints always get the full result.
                if (run.HScale < 1.0 && !state.HasHardHarmonizationConstraints)
                    BlendAndProject(state.Forces, before, state.ForceSigns, run.MinForce, run.HScale);
                harmonizationStopwatch.Stop();
                double residualAfterHarmonization = GeometryKernels.ResidualNorm(state);
                // EpsHistory gains an entry here and another after transformation, so it holds two
                // values per full iteration while EpsByIteration holds one.
                UpdateResidual(run, residualAfterHarmonization, options.Normalize);
                // The early exit skips transformation only when there are no transformation terms;
                // it adds to EpsByIteration but adds no Metrics entry.
                if (run.EpsNorm < options.EndTolerance && !state.HasTransformationTerms && DesignTermEvaluator.HardViolation(state) <= options.PointTolerance)
                {
                    run.Converged = true; run.EpsByIteration.Add(run.EpsTrue); break;
                }
                var transformationStopwatch = Stopwatch.StartNew();
                // When TScale is zero (Eta 0) and no hard transformation constraints exist, the
                // stage is skipped and the harmonization residual is carried over with zero solves
                // and backtracks.
                TransformationStats transformation = run.TScale <= 0.0 && !state.HasHardTransformationConstraints
                ? new TransformationStats(residualAfterHarmonization, 0, 0)
                : TransformationSolver.Solve(state, options.TransformationMode, options.Gamma / run.GammaTFactor,
                    residualAfterHarmonization, state.HasHardTransformationConstraints ? 1.0 : run.TScale);
                transformationStopwatch.Stop();
                run.LinearSolves += transformation.LinearSolves; run.Backtracks += transformation.Backtracks;
                UpdateResidual(run, transformation.Residual, options.Normalize);
                run.EpsByIteration.Add(run.EpsTrue);
                run.Metrics.Add(new IterationMetrics(run.Iteration, options.TransformationMode, run.EpsTrue,
                    run.EpsNorm, harmonizationStopwatch.Elapsed.TotalMilliseconds, transformationStopwatch.Elapsed.TotalMilliseconds,
                    transformation.LinearSolves, transformation.Backtracks));
                if (options.StoreHistory) run.History.Add(Snapshot(state, run.LengthScale, run.ForceScale, options.Normalize));
                // With normalization on, this change is measured in normalized units, and force
                // and position changes are compared against the same tolerance.
                double maxStep = MaxChange(before, state.Forces, beforeVertices, state.Vertices, state.FreeCount);
                // The step-size test applies only with transformation terms, since without them
                // vertices are not expected to move toward design targets.
                run.Converged = run.EpsNorm < options.EndTolerance && (!state.HasTransformationTerms || maxStep < options.EndTolerance) &&
                    DesignTermEvaluator.HardViolation(state) <= options.PointTolerance;
            }
            totalRunStopwatch.Stop();
            // Time is added rather than assigned so repeated Advance calls sum their durations.
            run.ElapsedMilliseconds += totalRunStopwatch.Elapsed.TotalMilliseconds;
        }

        internal SolverResult Finish(IfdtRun run, SolverOptions options)
        {
            SolverState state = run.State;
            // The working state stays normalized; only the returned copies are multiplied back to
            // real units.
            Vector3d[] visibleVertices = options.Normalize ? ArrayMath.Scale(state.Vertices, run.LengthScale) : state.Vertices.ToArray();
            double[] visibleForces = options.Normalize ? state.Forces.Select(value => value * run.ForceScale).ToArray() : state.Forces.ToArray();
            bool visibleNormalized = options.Normalize;
            // The log is built only when IfLog is set; otherwise the result carries an empty
            // string.
            return new SolverResult(run.VerticesOriginal.ToArray(), visibleVertices, run.Supports.ToArray(), run.LoadsOriginal.ToArray(),
             RebuildEdgeLines(visibleVertices, state.Edges), visibleForces, run.EpsHistory.ToArray(), run.History.ToArray(),
             options.IfLog ? BuildLog(run, visibleNormalized) : string.Empty, run.Metrics.ToArray(), run.Converged);
        }
        public SolverStepResult RunHarmonization(DalbenexCase dalbenexCase, SolverOptions? options = null)
        {
            options ??= new SolverOptions();
            ValidateOptions(options);
            SolverState state = SolvePreparer.Create(dalbenexCase, options);
            return RunPreparedHarmonization(state, options);
        }
        /// <summary>
        /// A single harmonization pass with the Eta tolerance factor but no HScale blending; the
        /// residual returned is in real units.
        /// </summary>
        internal SolverStepResult RunPreparedHarmonization(SolverState state, SolverOptions options)
        {
            ValidateOptions(options);
            var (lengthScale, forceScale) = NormalizationScales(state);
            state.LengthScale = lengthScale; state.ForceScale = forceScale; state.Normalized = options.Normalize;
            if (options.Normalize) ApplyNormalization(state, lengthScale, forceScale);
            DesignTermEvaluator.AttachScales(state);
            double minForce = MinForceFromBounds(options.TensionForceBounds, options.CompressionForceBounds, forceScale, options.Normalize);
            state.Forces = HarmonizationSolver.Solve(state,
                options.HarmonizationTolerance * EtaScales(options.Eta).TolFactor, minForce, options.Normalize);
            return StepResult(state, lengthScale, forceScale, options.Normalize,
             GeometryKernels.ResidualNorm(state) * (options.Normalize ? forceScale : 1.0));
        }
        public SolverStepResult RunTransformation(DalbenexCase dalbenexCase, SolverOptions? options = null, double? residualBefore = null)
        {
            options ??= new SolverOptions();
            ValidateOptions(options);
            SolverState state = SolvePreparer.Create(dalbenexCase, options);
            return RunPreparedTransformation(state, options, residualBefore);
        }
        /// <summary>
        /// residualBefore is taken in real units, while TransformationSolver works in normalized
        /// ones.
        /// </summary>
        internal SolverStepResult RunPreparedTransformation(SolverState state, SolverOptions options, double? residualBefore = null)
        {
            ValidateOptions(options);
            var (lengthScale, forceScale) = NormalizationScales(state);
            state.LengthScale = lengthScale; state.ForceScale = forceScale; state.Normalized = options.Normalize;
            if (options.Normalize) ApplyNormalization(state, lengthScale, forceScale);
            DesignTermEvaluator.AttachScales(state);
            double residual = residualBefore ?? (GeometryKernels.ResidualNorm(state));
            // A supplied residual is divided by forceScale when normalizing; 50 with forceScale 10
            // becomes 5. Without one, the state's own residual is used unchanged.
            residual = residualBefore is null ? residual : residualBefore.Value / (options.Normalize ? forceScale : 1.0);
            var (_, tScale, _, gammaFactor) = EtaScales(options.Eta);
            TransformationStats stats = TransformationSolver.Solve(state, options.TransformationMode,
                options.Gamma / gammaFactor, residual, state.HasHardTransformationConstraints ? 1.0 : tScale);
            return StepResult(state, lengthScale, forceScale, options.Normalize,
             stats.Residual * (options.Normalize ? forceScale : 1.0), stats.LinearSolves, stats.Backtracks);
        }
        /// <summary>
        /// Options are not validated here and no normalization is applied, so the residual is in
        /// the case's own units.
        /// </summary>
        public double EquilibriumResidualNorm(DalbenexCase dalbenexCase, SolverOptions? options = null)
        {
            options ??= new SolverOptions();
            SolverState state = SolvePreparer.Create(dalbenexCase, options);
            return PreparedEquilibriumResidualNorm(state);
        }
        internal double PreparedEquilibriumResidualNorm(SolverState state) => GeometryKernels.ResidualNorm(state);
        /// <summary>
        /// For a normalized residual 0.02 with ForceScale 100, EpsTrue is 2; with ResidualScale 40,
        /// EpsNorm is 0.05.
        /// </summary>
        private static void UpdateResidual(IfdtRun run, double residual, bool normalized)
        {
            run.EpsTrue = residual * (normalized ? run.ForceScale : 1.0);
            run.EpsNorm = run.EpsTrue / run.ResidualScale;
            run.EpsHistory.Add(run.EpsTrue);
        }
        /// <summary>
        /// Blends each force toward its new value, then forces it onto its sign with magnitude at
        /// least minForce; a zero sign sets the force to 0. For before 2, new 6, scale 0.5 the
        /// blend is 4; with sign -1 and a blended 0.05 the result is min(0.05, -minForce).
        /// </summary>
        private static void BlendAndProject(IList<double> forces, IReadOnlyList<double> before,
            IReadOnlyList<double> signs, double minForce, double scale)
        {
            for (int i = 0; i < forces.Count; i++)
            {
                forces[i] = before[i] + scale * (forces[i] - before[i]);
                forces[i] = signs[i] > 0.0 ? Math.Max(forces[i], minForce) : signs[i] < 0.0 ? Math.Min(forces[i], -minForce) : 0.0;
            }
        }
        /// <summary>
        /// Each scale is the largest absolute component, never below 1 or the configured floors;
        /// vertices reaching 250 give a length scale of 250, while coordinates all within 1 leave
        /// lengths unscaled. The force scale also counts current member forces, not only loads.
        /// </summary>
        private static (double Length, double Force) NormalizationScales(SolverState state)
        {
            double length = Math.Max(1.0, state.Vertices.SelectMany(v => new[] { Math.Abs(v.X), Math.Abs(v.Y), Math.Abs(v.Z) }).DefaultIfEmpty(0.0).Max());
            double force = Math.Max(1.0, Math.Max(state.FullLoads.SelectMany(v => new[] { Math.Abs(v.X), Math.Abs(v.Y), Math.Abs(v.Z) }).DefaultIfEmpty(0.0).Max(), state.Forces.Select(Math.Abs).DefaultIfEmpty(0.0).Max()));
            return (Math.Max(length, Constants.LengthScaleFloor), Math.Max(force, Constants.ForceScaleFloor));
        }
        private static void ApplyNormalization(SolverState state, double lengthScale, double forceScale)
        {
            for (int i = 0; i < state.Vertices.Length; i++) state.Vertices[i] = state.Vertices[i].Scale(1.0 / lengthScale);
            for (int i = 0; i < state.FixedVertices.Length; i++) state.FixedVertices[i] = state.FixedVertices[i].Scale(1.0 / lengthScale);
            for (int i = 0; i < state.Loads.Length; i++) state.Loads[i] = state.Loads[i].Scale(1.0 / forceScale);
            for (int i = 0; i < state.FullLoads.Length; i++) state.FullLoads[i] = state.FullLoads[i].Scale(1.0 / forceScale);
            for (int i = 0; i < state.Forces.Length; i++) state.Forces[i] /= forceScale;
            // Keys are copied first so entries can be reassigned while looping.
            foreach (int id in state.PositionProximalTargets.Keys.ToArray()) state.PositionProximalTargets[id] = state.PositionProximalTargets[id].Scale(1.0 / lengthScale);
            foreach (int id in state.ForceProximalTargets.Keys.ToArray()) state.ForceProximalTargets[id] /= forceScale;
            // For lengthScale 10 and forceScale 100, PositionRho is multiplied by 100 / 10000 =
            // 0.01.
            state.PositionRho *= lengthScale * lengthScale / (forceScale * forceScale);
        }
        /// <summary>
        /// Uses real-unit values; the result is at least 1 and at least ResidualScaleFloor, so
        /// EpsNorm never divides by a tiny number.
        /// </summary>
        private static double ResidualScaleReference(IReadOnlyList<Vector3d> loads, IReadOnlyList<double> forces)
        {
            double loadScale = loads.SelectMany(v => new[] { Math.Abs(v.X), Math.Abs(v.Y), Math.Abs(v.Z) }).DefaultIfEmpty(0.0).Max();
            return Math.Max(Constants.ResidualScaleFloor, Math.Max(1.0, Math.Max(loadScale, forces.Select(Math.Abs).DefaultIfEmpty(0.0).Max())));
        }
        /// <summary>
        /// Takes the smaller of the tension minimum and the magnitude of the compression maximum,
        /// defaulting to Constants.MinimumForce; tension (0.5, 10) and compression (-20, -2) give
        /// 0.5, or 0.005 when normalized with forceScale 100.
        /// </summary>
        private static double MinForceFromBounds((double Minimum, double Maximum)? tension, (double Minimum, double Maximum)? compression, double forceScale, bool normalize)
        {
            double minimum = Math.Min(tension?.Minimum ?? Constants.MinimumForce, Math.Abs(compression?.Maximum ?? -Constants.MinimumForce));
            return normalize ? minimum / Math.Max(forceScale, Constants.ForceScaleFloor) : minimum;
        }
        /// <summary>
        /// Null Eta means full strength for both stages. Otherwise Eta 0.5 gives H = T = 1, Eta 0
        /// gives H 1 and T 0, and Eta 1 gives H 0 and T 1; the factors are floored at 0.001 to keep
        /// divisions and tolerances finite.
        /// </summary>
        private static (double H, double T, double TolFactor, double GammaFactor) EtaScales(double? eta)
        {
            if (eta is null) return (1.0, 1.0, 1.0, 1.0);
            double h = Math.Min(1.0, 2.0 * (1.0 - eta.Value)), t = Math.Min(1.0, 2.0 * eta.Value);
            return (h, t, Math.Max(h, 0.001), Math.Max(t, 0.001));
        }
        /// <summary>
        /// Snapshots are stored in real units so history can be read without knowing the scales.
        /// </summary>
        private static SolverSnapshot Snapshot(SolverState state, double lengthScale, double forceScale, bool scaled)
        {
            Vector3d[] vertices = scaled ? ArrayMath.Scale(state.Vertices, lengthScale) : state.Vertices.ToArray();
            double[] forces = scaled ? state.Forces.Select(value => value * forceScale).ToArray() : state.Forces.ToArray();
            Vector3d[] loads = scaled ? ArrayMath.Scale(state.Loads, forceScale) : state.Loads.ToArray();
            return new SolverSnapshot(vertices, RebuildEdgeLines(vertices, state.Edges), forces, loads);
        }
        private static SolverStepResult StepResult(SolverState state, double lengthScale, double forceScale,
            bool scaled, double residual, int linearSolves = 0, int backtracks = 0)
        {
            Vector3d[] vertices = scaled ? ArrayMath.Scale(state.Vertices, lengthScale) : state.Vertices.ToArray();
            double[] forces = scaled ? state.Forces.Select(value => value * forceScale).ToArray() : state.Forces.ToArray();
            Vector3d[] loads = scaled ? ArrayMath.Scale(state.Loads, forceScale) : state.Loads.ToArray();
            // Support indices follow the same free-first ordering as Start.
            return new SolverStepResult(vertices, Enumerable.Range(state.FreeCount, state.Vertices.Length - state.FreeCount).ToArray(),
                loads, RebuildEdgeLines(vertices, state.Edges), forces, residual, linearSolves, backtracks);
        }
        /// <summary>
        /// Each line takes its endpoints from the given vertex array, so passing rescaled vertices
        /// gives lines in real units.
        /// </summary>
        private static EdgeLine[] RebuildEdgeLines(IReadOnlyList<Vector3d> vertices,
         IReadOnlyList<(int Start, int End)> edges) =>
         edges.Select(edge => new EdgeLine(vertices[edge.Start], vertices[edge.End])).ToArray();
        private static string BuildLog(IfdtRun run, bool normalized)
        {
            var builder = new StringBuilder();
            builder.AppendLine($"Converged: {run.Converged}"); builder.AppendLine($"Iterations: {run.Iteration}");
            // G17 prints doubles with enough digits to round-trip.
            builder.AppendLine($"FinalEpsTrue: {run.EpsTrue:G17}"); builder.AppendLine($"FinalEpsNorm: {run.EpsNorm:G17}");
            builder.AppendLine($"ElapsedMs: {run.ElapsedMilliseconds:G17}"); builder.AppendLine($"LinearSolves: {run.LinearSolves}");
            builder.AppendLine($"Backtracks: {run.Backtracks}"); builder.AppendLine($"ResidualScale: {run.ResidualScale:G17}");
            builder.AppendLine($"LengthScale: {run.LengthScale:G17}"); builder.AppendLine($"ForceScale: {run.ForceScale:G17}");
            builder.AppendLine($"Normalized: {normalized}");
            return builder.ToString();
        }
        private static void ValidateOptions(SolverOptions options)
        {
            // A null Eta does not match the pattern and passes.
            if (options.Eta is < 0.0 or > 1.0)
                throw new ArgumentOutOfRangeException(nameof(options.Eta), "Eta must be in [0, 1] or null.");
            if (options.MaxIterations < 1)
                throw new ArgumentOutOfRangeException(nameof(options.MaxIterations), "MaxIterations must be positive.");
            // Losses and constraints are checked together, each needing a non-null term, a valid
            // weight and at least one stage.
            foreach (IDesignTerm term in options.DesignLosses.Cast<IDesignTerm>().Concat(options.DesignConstraints))
            {
                if (term is null) throw new ArgumentException("Design term lists cannot contain null values.");
                ValidateWeight(term.Weight, term.Name);
                if (term.Stages == DesignStage.None) throw new ArgumentException("Design term '" + term.Name + "' has no solver stage.");
            }
        }
        private static void ValidateWeight(double weight, string name)
        {
            // The finiteness check also rejects NaN, which would pass the negative test alone.
            if (!double.IsFinite(weight) || weight < 0.0)
            {
                throw new ArgumentOutOfRangeException(name, "Design weights must be finite and non-negative.");
            }
        }
        /// <summary>
        /// Returns the largest absolute force change or free-vertex displacement, mixing both into
        /// one number; both force lists are read by the length of beforeForces.
        /// </summary>
        private static double MaxChange(IReadOnlyList<double> beforeForces, IReadOnlyList<double> afterForces,
            IReadOnlyList<Vector3d> beforeVertices, IReadOnlyList<Vector3d> afterVertices, int freeCount)
        {
            double change = 0.0;
            for (int i = 0; i < beforeForces.Count; i++) change = Math.Max(change, Math.Abs(afterForces[i] - beforeForces[i]));
            for (int i = 0; i < freeCount; i++) change = Math.Max(change, (afterVertices[i] - beforeVertices[i]).Norm());
            return change;
        }
    }
}
