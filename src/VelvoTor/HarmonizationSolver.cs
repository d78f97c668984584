/*
 * Computes new member forces by minimizing a quadratic model. The model is the squared residual of
 * Jf times the forces minus the stacked loads, plus the harmonization design terms expanded around
 * the current forces. It is bounded by the force signs and the design bounds, and may carry linear
 * hard equalities. BuildSystem forms the model once. Solve then calls SolveActiveSet repeatedly
 * with a rising proximal weight toward the current forces until the step is small enough. Each
 * candidate is rated by ScoreGradient against the unexpanded design terms, which it does by
 * swapping state.Forces for the duration of the call.
 */
using DALBENEX_Alg_Constraints;
using DALBENEX_Alg_Geometry;
using DALBENEX_Alg_Math;
using NorraVan;

namespace VelvoTor;

internal static class HarmonizationSolver
{
    /// <summary>
    /// The weight runs 0, muInit, then doubles up to muMax. In normalized mode with scale s, that
    /// is 0, then 1e-4 s doubling to 0.8192 s, then capped at s, so there are at most 16 active-set
    /// solves. The first candidate within the step cap is returned, or else the one solved at
    /// muMax.
    /// </summary>
    public static double[] Solve(
        SolverState state,
        double tolerance,
        double minForce,
        bool normalizedMode)
    {
        var system = BuildSystem(state);
        var baseCenter = state.Forces.ToArray();
        // The proximal weights are multiples of the median absolute Hessian diagonal, so they
        // scale with the curvature of the system.
        var diagonalScale = Math.Max(DenseLinearAlgebra.MedianAbsDiagonal(system.Hessian), Constants.HessianDiagonalScaleFloor);
        var muInit = ProxMuInitRatio * diagonalScale;
        var muMax = Math.Max(muInit, (normalizedMode ? ProxMuMaxRatio : ProxMuMaxRatioNoNormalize) * diagonalScale);
        var (score, _) = ScoreGradient(state, system, baseCenter);
        // epsPrev is computed once, at the starting forces, and every pass compares against it.
        var epsPrev = Math.Sqrt(2d * score);
        var proxMu = 0d;

        while (true)
        {
            var candidate = SolveActiveSet(state, system, baseCenter, minForce, tolerance, proxMu);
            var movement = 0d;
            // Each change is divided by max(1, |base|), so small forces are compared absolutely:
            // 0.2 to 0.5 and 10 to 13 both count as 0.3.
            for (var i = 0; i < candidate.Length; i++)
                movement = Math.Max(
                    movement,
                    Math.Abs(candidate[i] - baseCenter[i]) /
                    Math.Max(1d, Math.Abs(baseCenter[i])));
            var (candidateScore, _) = ScoreGradient(state, system, candidate);
            var epsNorm = Math.Sqrt(2d * candidateScore);
            var limit = normalizedMode
                ? StepCap(epsPrev, epsNorm)
                : ProxRelStepCapNoNormalize;
            if (movement <= limit || proxMu >= muMax)
                return candidate;
            proxMu = proxMu == 0d
                ? muInit
                : Math.Min(ProxMuGrowth * proxMu, muMax);
        }
    }

    /// <summary>
    /// Maps the relative drop in eps linearly onto the range 0.1 to 0.8. For example, epsPrev 2 and
    /// eps 1 give progress 0.5 and a cap of 0.1 + 0.7 × 0.5 = 0.45. A worse eps gives 0.1 and eps 0
    /// gives 0.8.
    /// </summary>
    private static double StepCap(double epsPrev, double eps)
    {
        var progress = (epsPrev - eps) / Math.Max(epsPrev, 1e-12);
        var raw = ProxRelStepCapMin +
            (ProxRelStepCapMax - ProxRelStepCapMin) * Math.Max(progress, 0d);
        return Math.Clamp(raw, ProxRelStepCapMin, ProxRelStepCapMax);
    }

    /// <summary>
    /// Sets the model gradient to zero: (JfᵀJf + Ht) q = JfᵀL + Ht q0 − g. Here Ht and g are the
    /// design-term Hessian and gradient at the current forces q0.
    /// </summary>
    private static HarmonizeSystem BuildSystem(SolverState state)
    {
        var jf = GeometryKernels.JacF(state);
        var hessian = DenseLinearAlgebra.MultiplyTranspose(jf, jf);
        var rhs = DenseLinearAlgebra.MultiplyTransposeVector(
            jf,
            ArrayMath.StackXyz(state.Loads));
        var terms = DesignTermEvaluator.Assemble(state, DesignStage.Harmonization);
        AddInPlace(hessian, terms.Hessian);
        var gq = DenseLinearAlgebra.Multiply(terms.Hessian, state.Forces);
        for (var i = 0; i < rhs.Length; i++)
            rhs[i] += gq[i] - terms.Gradient[i];
        // Hard constraints arrive as HardA (q − q0) = HardBDelta. Adding HardA q0 rewrites them in
        // absolute forces as HardA q = HardB.
        var hardRhs = terms.HardBDelta.ToArray();
        var hardForceContribution = DenseLinearAlgebra.Multiply(
            terms.HardA,
            state.Forces);
        for (var i = 0; i < hardRhs.Length; i++)
            hardRhs[i] += hardForceContribution[i];
        return new HarmonizeSystem(
            hessian,
            rhs,
            jf,
            terms.HardA,
            hardRhs,
            terms.LowerBounds,
            terms.UpperBounds);
    }

    /// <summary>
    /// Minimizes the model plus proxMu/2 times the squared distance to center, within the force
    /// bounds. It first tries one full solve clamped to the bounds. If that fails the checks, it
    /// runs up to ActiveSetMax rounds, solving the forces off their bounds with the rest held
    /// fixed.
    /// </summary>
    private static double[] SolveActiveSet(
        SolverState state,
        HarmonizeSystem system,
        IReadOnlyList<double> center,
        double minForce,
        double tolerance,
        double proxMu)
    {
        var count = state.Forces.Length;
        var (lower, upper) = ForceBounds(state.ForceSigns, minForce, system);
        var forces = ProjectForces(center, lower, upper);
        var hardA = system.HardA;
        var hardB = system.HardB;
        var all = Enumerable.Range(0, count).ToArray();
        var initial = SolveSubset(
            system,
            forces,
            center,
            all,
            proxMu,
            proxMu,
            hardA,
            hardB);
        var unclipped = initial.ToArray();
        ProjectForcesInPlace(initial, lower, upper);
        var (_, initialGradient) = ScoreGradient(state, system, initial);
        // The damping pulls toward the centre in the solve, so the optimality test counts it too.
        for (var i = 0; i < count; i++) initialGradient[i] += proxMu * (initial[i] - center[i]);
        // When hard constraints exist and no force was clipped, the equality check alone is enough
        // to accept the result, and the bound multipliers are not checked.
        if (hardA.GetLength(0) > 0 && EqualitySatisfied(initial, hardA, hardB, tolerance) && initial.SequenceEqual(unclipped))
            return initial;
        if (KktOk(
            initial,
            initialGradient,
            state.ForceSigns,
            lower,
            upper,
            tolerance))
            return initial;

        // The rounds start from the clamped center, not from the clamped first solve.
        for (var inner = 0; inner < ActiveSetMax; inner++)
        {
            var free = new List<int>();
            for (var i = 0; i < count; i++)
            {
                var atLower = Math.Abs(forces[i] - lower[i]) < 1e-12;
                var atUpper = Math.Abs(forces[i] - upper[i]) < 1e-12;
                // Forces on a bound and zero-sign forces stay fixed and reach the reduced system
                // only through its right-hand side.
                if (!atLower && !atUpper && !(state.ForceSigns[i] == 0))
                    free.Add(i);
            }
            var candidate = SolveSubset(
                system,
                forces,
                center,
                free,
                proxMu,
                proxMu,
                hardA,
                hardB);
            for (var i = 0; i < free.Count; i++) forces[free[i]] = candidate[i];
            ProjectForcesInPlace(forces, lower, upper);

            var (_, gradient) = ScoreGradient(state, system, forces);
            for (var i = 0; i < count; i++) gradient[i] += proxMu * (forces[i] - center[i]);
            if (KktOk(forces, gradient, state.ForceSigns, lower, upper, tolerance))
                break;
            // Picks at most one lower-bound force with the most negative gradient below
            // −tolerance, and at most one upper-bound force with the largest gradient above
            // tolerance. These are the bound forces that fail KktOk.
            var releaseIndex = -1;
            var release = double.PositiveInfinity;
            var moveIndex = -1;
            var move = double.NegativeInfinity;
            for (var i = 0; i < count; i++)
            {
                // A zero-sign force stays pinned at 0 and is never released.
                if (state.ForceSigns[i] == 0) continue;
                if (Math.Abs(forces[i] - lower[i]) < 1e-12 &&
                    gradient[i] < -tolerance && gradient[i] < release)
                {
                    release = gradient[i];
                    releaseIndex = i;
                }
                if (Math.Abs(forces[i] - upper[i]) < 1e-12 &&
                    gradient[i] > tolerance && gradient[i] > move)
                {
                    move = gradient[i];
                    moveIndex = i;
                }
            }
            if (releaseIndex < 0 && moveIndex < 0)
                break;
            // With a positive minForce, the push of 10 × minForce inside the bound makes the force
            // count as free in the next round.
            if (releaseIndex >= 0)
                forces[releaseIndex] = Math.Max(
                    forces[releaseIndex],
                    lower[releaseIndex] + 10d * minForce);
            if (moveIndex >= 0)
                forces[moveIndex] = Math.Min(
                    forces[moveIndex],
                    upper[moveIndex] - 10d * minForce);
        }

        // If the gradient without the proximal term is still above tolerance, a full solve is
        // tried with an extra ridge of 1e-10 × max(1, largest |Rhs|). It is kept only if its score
        // is no worse.
        var projected = ScoreGradient(state, system, forces);
        if (DenseLinearAlgebra.InfinityNorm(projected.gradient) > tolerance)
        {
            var scale = 1e-10 * Math.Max(
                1d,
                system.Rhs.DefaultIfEmpty(0d).Select(Math.Abs).Max());
            var refined = SolveSubset(
                system,
                forces,
                center,
                all,
                proxMu,
                scale + proxMu,
                hardA,
                hardB);
            ProjectForcesInPlace(refined, lower, upper);
            if (ScoreGradient(state, system, refined).score <= projected.score)
                forces = refined;
        }
        return forces;
    }

    /// <summary>
    /// Returns only the free forces, in the order of free; an empty free list gives an empty array.
    /// With rhsProxMu and diagonalRidge both μ, the solve minimizes the model plus μ/2 ||q −
    /// center||². With hard rows present, the ridge goes to SolveEqualityKkt instead.
    /// </summary>
    private static double[] SolveSubset(
        HarmonizeSystem system,
        IReadOnlyList<double> forces,
        IReadOnlyList<double> center,
        IReadOnlyList<int> free,
        double rhsProxMu,
        double diagonalRidge,
        double[,] aHard,
        double[] bHard)
    {
        if (free.Count == 0)
            return [];
        var (h, rhs, reducedAHard, reducedBHard) = ReducedSystem(
            system.Hessian,
            system.Rhs,
            forces,
            center,
            free,
            rhsProxMu,
            aHard,
            bHard);
        if (aHard.GetLength(0) > 0)
            return DenseLinearAlgebra.SolveEqualityKkt(
                h,
                rhs,
                reducedAHard,
                reducedBHard,
                diagonalRidge);
        if (diagonalRidge > 0d)
            DenseLinearAlgebra.AddDiagonalInPlace(h, diagonalRidge);
        return DenseLinearAlgebra.Solve(h, rhs);
    }

    /// <summary>
    /// Fixes every non-free force and moves its share to the right-hand side. For example, with
    /// three forces and free = {0, 2}, the first right-hand entry is rhs[0] + μ center[0] − H[0,1]
    /// forces[1]. The hard rows are cut the same way.
    /// </summary>
    private static (double[,] hessian, double[] rhs, double[,] aHard, double[] bHard)
        ReducedSystem(
            double[,] hessian,
            double[] rhs,
            IReadOnlyList<double> forces,
            IReadOnlyList<double> center,
            IReadOnlyList<int> free,
            double rhsProxMu,
            double[,] aHard,
            double[] bHard)
    {
        var count = free.Count;
        var reduced = new double[count, count];
        var reducedRhs = new double[count];
        var isFree = new bool[forces.Count];
        foreach (var index in free) isFree[index] = true;
        for (var a = 0; a < count; a++)
        {
            var row = free[a];
            reducedRhs[a] = rhs[row] + rhsProxMu * center[row];
            for (var c = 0; c < forces.Count; c++)
                if (!isFree[c])
                    reducedRhs[a] -= hessian[row, c] * forces[c];
            for (var b = 0; b < count; b++)
                reduced[a, b] = hessian[row, free[b]];
        }
        return (reduced, reducedRhs, ReduceColumns(aHard, free),
            ReduceEqualityRhs(aHard, bHard, forces, isFree));
    }

    /// <summary>
    /// Scores forces with the actual design terms rather than the quadratic model: 0.5 ||Jf q −
    /// L||² plus the terms' value, with the matching gradient. No proximal term is included, so
    /// callers add it themselves.
    /// </summary>
    private static (double score, double[] gradient) ScoreGradient(
        SolverState state,
        HarmonizeSystem system,
        IReadOnlyList<double> forces)
    {
        var vector = forces.ToArray();
        var residual = ArrayMath.Subtract(
            DenseLinearAlgebra.Multiply(system.Jf, vector),
            ArrayMath.StackXyz(state.Loads));
        var gradient = DenseLinearAlgebra.MultiplyTransposeVector(
            system.Jf,
            residual);
        var score = 0.5 * ArrayMath.Dot(residual, residual);
        var originalForces = state.Forces;
        // Assemble reads forces from state, so the trial vector is swapped in. The finally block
        // restores the caller's array even if Assemble throws.
        state.Forces = vector;
        try
        {
            var terms = DesignTermEvaluator.Assemble(
                state,
                DesignStage.Harmonization);
            for (var i = 0; i < gradient.Length; i++)
                gradient[i] += terms.Gradient[i];
            return (score + terms.Value, gradient);
        }
        finally
        {
            state.Forces = originalForces;
        }
    }

    private static double[,] ReduceColumns(
        double[,] matrix,
        IReadOnlyList<int> columns)
    {
        var rows = matrix.GetLength(0);
        var reduced = new double[rows, columns.Count];
        for (var row = 0; row < rows; row++)
        {
            for (var i = 0; i < columns.Count; i++)
                reduced[row, i] = matrix[row, columns[i]];
        }
        return reduced;
    }

    /// <summary>
    /// Subtracts the fixed forces' share from each hard target, so the reduced rows constrain only
    /// the free forces.
    /// </summary>
    private static double[] ReduceEqualityRhs(
        double[,] matrix,
        IReadOnlyList<double> rhs,
        IReadOnlyList<double> values,
        IReadOnlyList<bool> isFree)
    {
        var reduced = rhs.ToArray();
        for (var row = 0; row < matrix.GetLength(0); row++)
            for (var column = 0; column < values.Count; column++)
                if (!isFree[column])
                    reduced[row] -= matrix[row, column] * values[column];
        return reduced;
    }

    /// <summary>
    /// Checks first-order optimality within tolerance. A force on its lower bound needs gradient ≥
    /// −tolerance, one on its upper bound needs ≤ tolerance, and an interior one needs |gradient| ≤
    /// tolerance. Coinciding bounds use the lower test.
    /// </summary>
    private static bool KktOk(
        IReadOnlyList<double> forces,
        IReadOnlyList<double> gradient,
        IReadOnlyList<double> signs,
        IReadOnlyList<double> lower,
        IReadOnlyList<double> upper,
        double tolerance)
    {
        for (var i = 0; i < forces.Count; i++)
        {
            // A zero-sign force is pinned at 0, so its gradient has no sign to meet.
            if (signs[i] == 0d)
                continue;
            if (Math.Abs(forces[i] - lower[i]) < 1e-12)
            {
                if (gradient[i] < -tolerance)
                    return false;
            }
            else if (Math.Abs(forces[i] - upper[i]) < 1e-12)
            {
                if (gradient[i] > tolerance)
                    return false;
            }
            else if (Math.Abs(gradient[i]) > tolerance)
                return false;
        }
        return true;
    }

    /// <summary>
    /// For example, sign +1, minForce 0.01 and design bounds [−5, 3] give [0.01, 3]. Sign 0 with a
    /// design lower bound of 1 gives lower 1 above upper 0 and throws.
    /// </summary>
    private static (double[] lower, double[] upper) ForceBounds(
        IReadOnlyList<double> signs,
        double minForce,
        HarmonizeSystem system)
    {
        var lower = new double[signs.Count];
        var upper = new double[signs.Count];
        for (var i = 0; i < signs.Count; i++)
        {
            lower[i] = signs[i] > 0d ? minForce : double.NegativeInfinity;
            upper[i] = signs[i] < 0d ? -minForce : double.PositiveInfinity;
            if (signs[i] == 0d)
                lower[i] = upper[i] = 0d;
            lower[i] = Math.Max(lower[i], system.LowerBounds[i]);
            upper[i] = Math.Min(upper[i], system.UpperBounds[i]);
            if (lower[i] > upper[i])
                throw new InvalidOperationException(
                    $"Force {i} has incompatible sign and design bounds.");
        }
        return (lower, upper);
    }

    private static double[] ProjectForces(
        IReadOnlyList<double> forces,
        IReadOnlyList<double> lower,
        IReadOnlyList<double> upper)
    {
        var projected = forces.ToArray();
        ProjectForcesInPlace(projected, lower, upper);
        return projected;
    }

    /// <summary>
    /// Infinite bounds leave that side open, and ForceBounds guarantees lower ≤ upper, which
    /// Math.Clamp requires.
    /// </summary>
    private static void ProjectForcesInPlace(
        IList<double> forces,
        IReadOnlyList<double> lower,
        IReadOnlyList<double> upper)
    {
        for (var i = 0; i < forces.Count; i++)
            forces[i] = Math.Clamp(forces[i], lower[i], upper[i]);
    }

    private static void AddInPlace(double[,] target, double[,] source)
    {
        for (var row = 0; row < target.GetLength(0); row++)
        {
            for (var column = 0; column < target.GetLength(1); column++)
                target[row, column] += source[row, column];
        }
    }

    /// <summary>
    /// The limit never drops below 1e-8, so a tolerance of 1e-12 still allows 1e-8 per row.
    /// </summary>
    private static bool EqualitySatisfied(
        IReadOnlyList<double> values,
        double[,] matrix,
        IReadOnlyList<double> rhs,
        double tolerance)
    {
        for (var row = 0; row < matrix.GetLength(0); row++)
        {
            var value = 0d;
            for (var column = 0; column < values.Count; column++)
                value += matrix[row, column] * values[column];
            if (Math.Abs(value - rhs[row]) >
                Math.Max(tolerance, 1e-8))
                return false;
        }
        return true;
    }

    private const int ActiveSetMax = 32;
    private const double ProxRelStepCapMin = 0.1d;
    private const double ProxRelStepCapMax = 0.8d;
    private const double ProxMuInitRatio = 1e-4d;
    private const double ProxMuMaxRatio = 1d;
    private const double ProxMuGrowth = 2d;
    private const double ProxRelStepCapNoNormalize = 0.5d;
    private const double ProxMuMaxRatioNoNormalize = 100d;
}

/// <summary>
/// Rhs and HardB already hold the shift to absolute forces, so they belong to the forces the system
/// was built at.
/// </summary>
internal sealed record HarmonizeSystem(
    double[,] Hessian,
    double[] Rhs,
    double[,] Jf,
    double[,] HardA,
    double[] HardB,
    double[] LowerBounds,
    double[] UpperBounds);
